/*
 * Holds one vehicle's settings as public fields with default values, so a YAML definition that
 * omits a field keeps its default; YamlDotNet reads and writes the fields, and the two computed
 * tire flags are left out of YAML.
 */
using System;
using YamlDotNet.Serialization;

namespace ObvoTia.VehicleEditor
{
    [Serializable]
    public class CustomVehicleDefinition
    {
        public string Id;
        public string ModelPath;
        public int ColorCount = 2;
        public float PitchMultiplier = 1;
        public EEngine EngineType = EEngine.MEDIUM;

        public float Weight = 2f;
        public float Acceleration = 0.75f;
        public float MaxSpeed = 25;
        public float TurnSpeed = 3;
        public float MaxTurn = 4;
        public float ForwardFriction = 2;
        public float TurnFriction = 5;
        public float TurnSpeedReduction = 0.1f;
        public float Inertia = 0.7f;
        public float SpinForceWhenTurning = 0.4f;
        public float BackpedalSpeedAmount = 0.6f;

        public float GroundRepulsion = 6;
        public float GroundCheckLength = 0.6f;
        public float AirControlAmount = 0.15f;

        public float FrontTiresPosition = 1.25f;
        public float RearTiresPosition = -1.9f;
        public float TiresHeight = -0.05f;
        public float TiresSpacing = 1.5f;
        public string FrontTiresModelPath = string.Empty;
        public string BackTiresModelPath = string.Empty;
        
        /// <summary>
        /// Custom tires depend on the front path alone, so a back path set while the front path is
        /// empty still counts as no custom tires.
        /// </summary>
        [YamlIgnore]
        public bool HasCustomTires => !string.IsNullOrEmpty(FrontTiresModelPath);
        
        /// <summary>
        /// Uses ordinal string inequality, so a front path with an empty back path, such as "x"
        /// against "", counts as different.
        /// </summary>
        [YamlIgnore]
        public bool HasDifferentFrontAndRearTires => HasCustomTires && (FrontTiresModelPath != BackTiresModelPath);

        public SerializableColor HeadlightsColor = new SerializableColor();
        public float HeadlightsHeight = 0.332f;

        public float FrontHoverPointsPosition = 1.25f;
        public float RearHoverPointsPosition = -1.9f;
        public float HoverPointsHeight = 0.1f;
        public float HoverPointsSpacing = 1.5f;
    }
}
