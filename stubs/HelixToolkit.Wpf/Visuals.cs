// Stand-in for HelixToolkit.Wpf (not served by any registry): its mesh visuals. A renderer's part, so
// these are plain ModelVisual3D holders of the properties the vehicle editor sets; they build no mesh.
using System.Windows.Media.Media3D;

namespace HelixToolkit.Wpf
{
    /// <summary>
    ///     A visual drawn with one material.
    /// </summary>
    public abstract class MeshElement3D : ModelVisual3D
    {
        public Material Material { get; set; }
    }

    /// <summary>
    ///     A tube from Point1 to Point2.
    /// </summary>
    public class PipeVisual3D : MeshElement3D
    {
        public double Diameter { get; set; }
        public Point3D Point1 { get; set; }
        public Point3D Point2 { get; set; }
    }

    /// <summary>
    ///     An arrow from Point1 to its head at Point2.
    /// </summary>
    public class ArrowVisual3D : MeshElement3D
    {
        public double Diameter { get; set; }
        public double HeadLength { get; set; }
        public Point3D Point1 { get; set; }
        public Point3D Point2 { get; set; }
    }
}
