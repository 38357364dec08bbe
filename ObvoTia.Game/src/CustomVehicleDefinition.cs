/*
 * Holds a custom vehicle's settings as plain data, with a default for every field: model and tire
 * paths, color count, engine sound, handling and suspension values, tire and hover point
 * placement, and headlights. VehicleSheet keeps one of these through SetCustomVehicleDefinition to
 * mark a vehicle as custom.
 */
using System.Runtime.CompilerServices;
using System.Xml.Serialization;
using Broadcast.Shared;
using UnityEngine;
using YamlDotNet.Serialization;

[System.Serializable]
public class CustomVehicleDefinition
{
    public string Id;
    public string ModelPath;
    /// <summary>
    /// Only the front tire path is checked. An empty path, which is the default, or none means the
    /// stock tires are used.
    /// </summary>
    public bool HasCustomTires => !string.IsNullOrEmpty(FrontTiresModelPath);
    /// <summary>
    /// True only when custom tires are set and the back path differs from the front. For example, a
    /// front path with the default empty back path counts as different, while two equal paths do
    /// not.
    /// </summary>
    public bool HasDifferentFrontAndRearTires => HasCustomTires && FrontTiresModelPath != BackTiresModelPath;
    
    public int ColorCount = 2;
    public float PitchMultiplier = 1.0f;
    /// <summary>
    /// Uses the same engine enum that VehicleSheet declares.
    /// </summary>
    public VehicleSheet.EEngine EngineType = VehicleSheet.EEngine.MEDIUM;

    public float Weight = 2f;

    public float Acceleration = 0.75f;
    public float MaxSpeed = 25f;
    public float TurnSpeed = 3f;
    public float MaxTurn = 4f;
    public float ForwardFriction = 2f;
    public float TurnFriction = 5f;
    public float TurnSpeedReduction = 0.1f;
    public float Inertia = 0.7f;
    public float SpinForceWhenTurning = 0.4f;
    public float BackpedalSpeedAmount = 0.6f;
    public float GroundRepulsion = 6f;
    public float GroundCheckLength = 0.6f;
    public float AirControlAmount = 0.15f;

    public float FrontTiresPosition = 1.25f;
    public float RearTiresPosition = -1.9f;
    public float TiresHeight = -0.05f;
    public float TiresSpacing = 1.5f;
    public string FrontTiresModelPath = string.Empty;
    public string BackTiresModelPath = string.Empty;

    public SerializableColor HeadlightsColor = SerializableColor.From(Color.white);
    public float HeadlightsHeight = 0.332f;

    public float FrontHoverPointsPosition = 1.25f;
    public float RearHoverPointsPosition = -1.9f;
    public float HoverPointsHeight = 0.1f;
    public float HoverPointsSpacing = 1.5f;
}
