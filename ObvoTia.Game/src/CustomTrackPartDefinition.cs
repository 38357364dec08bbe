/*
 * Describes a custom track part as plain data. It holds the part's grid footprint, placement flags
 * and ambient sound, plus lists of models and lights whose positions and rotations are stored as
 * serializable vectors. Each model and light can be limited to certain biomes through its
 * BiomeSpecific list.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Schema;
using System.Xml.Serialization;
using Broadcast.Shared;
using UnityEngine;
using YamlDotNet.Serialization;

[Serializable]
public class CustomTrackPartDefinition
{
	public string Id;
	public string AmbientSound = string.Empty;
	public bool CanBePlacedRepeatedly;
	public bool CanBeBuiltUpon;
	public bool IsVeryTall;
	public bool RequiresGroundRemoval;

	public byte LengthOnGrid = 1;
	public byte WidthOnGrid = 1;
	
	public Model[] Models = Array.Empty<Model>();
	public Light[] Lights = Array.Empty<Light>();
	
	public class Model
	{
		public string Path;
		public string MaterialPath;
		
		public SerializableVector3 Position;
		public SerializableVector3 Rotation;
		
		public string TexturePath;

		public ECollisionType Collision;
		/// <summary>
		/// Reading gives true for every collision type except None. Writing true always sets Box,
		/// so a model with Simple or Complex collision that is set to true becomes Box.
		/// </summary>
		public bool HasCollisions
		{
			get => Collision != ECollisionType.None;
			set => Collision = value ? ECollisionType.Box : ECollisionType.None;
		}

		public string[] BiomeSpecific = Array.Empty<string>();
	}

	public class Light
	{
		public SerializableColor Color;
		public SerializableVector3 Position;
		public SerializableVector3 Rotation;
		public bool AffectsCars;
		
		public float Intensity = 1.0f;
		public float Size = 5.0f;
		
		public string[] BiomeSpecific = Array.Empty<string>();
	}

	public enum ECollisionType
	{
		None,
		Box,
		Simple,
		Complex
	}
}
