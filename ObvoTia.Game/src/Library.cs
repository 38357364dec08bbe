/*
 * Gathers the game's shared asset references in one serializable object: vehicle sheets and
 * materials, environment and time-of-day sprites, power-up visuals, effects, track part sheets,
 * base track text assets and helper prefabs. Runtime-only data sits beside them: SoundLoader fills
 * sounds, and customModels maps strings to GameObjects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Object = System.Object;
using Path = System.IO.Path;

[Serializable]
public class Library
{
	/// <summary>
	/// Not serialized, so it starts empty; SoundLoader clears it and adds one Sound per listed
	/// entry.
	/// </summary>
	[NonSerialized]
	public Sounds sounds = new Sounds();

	public GameObject driver;
	public GameObject gameCamera;

    public List<VehicleSheet> sheets = new List<VehicleSheet>();
    [Header("Vehicles")]
    public VehicleBuilderReferences customVehicleTemplate;
    public Material colorableVehicleMaterial;
    public Material ghostVehicleMaterial;

    [Serializable]
    public class EEnvironmentSprite
    {
        public ObvoTia.Shared.TrackInfo.EEnvironmentType type;
        public Sprite sprite;
    }

    public List<EEnvironmentSprite> environmentSprites = new List<EEnvironmentSprite>();

    /// <summary>
    /// Pairs a light setting type with its sprite for the todSprites list.
    /// </summary>
    [Serializable]
    public class ETODSprite
    {
        public ObvoTia.Shared.TrackInfo.ELightSettingType type;
        public Sprite sprite;
    }
    [Serializable]
    public class PowerUpInfo
    {
        public PowerUp.EType type;
        public Color color;
        public GameObject mesh;
    }

    public List<ETODSprite> todSprites = new List<ETODSprite>();
    public List<PowerUpInfo> powerUpInfos = new List<PowerUpInfo>();
    public GameObject pickablePowerUp;
    public Material pickablePowerUpMaterial;

    [Header("FX")]
    public GameObject poofEffect;
    public GameObject destructionEffect;
    public GameObject carHitEffect;
    public byte hornCount;

    [Header("Trackparts")]
    public List<TrackPartSheet> trackParts = new List<TrackPartSheet>();
    public TrackPartSheet startingLineTrackPart;

    public Material cursorMaterial;
    public Material nullMaterial;

    public Mesh piercedBlock;
    public PierceableBlock groundUnit;

    public Material trackPartMaterial;

    [Header("Deployable assets")]
    public TextAsset[] baseTracks;
    public TextAsset pakHelper;

    [Header("Paparazzi")]
    public GameObject screenshotPaparazzi;
    
    /// <summary>
    /// Unity does not serialize Dictionary fields, so this map holds only what code adds at
    /// runtime.
    /// </summary>
    public Dictionary<string, GameObject> customModels = new Dictionary<string, GameObject>();
}
