/*
 * Stores an RGBA color as floats that default to 1, with byte views for only r, g and b.
 */
using YamlDotNet.Serialization;

namespace ObvoTia.VehicleEditor
{
    public class SerializableColor
    {
        public float r = 1f;
        public float g = 1f;
        public float b = 1f;
        public float a = 1f;

        [YamlIgnore]
        public byte R => (byte)System.Math.Floor(r * 255f);

        [YamlIgnore]
        public byte G => (byte)System.Math.Floor(g * 255f);

        [YamlIgnore]
        public byte B => (byte)System.Math.Floor(b * 255f);
    }
}
