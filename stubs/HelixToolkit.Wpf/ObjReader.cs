// Stand-in for HelixToolkit.Wpf (not served by any registry): its Wavefront OBJ reader. Reads the
// vertices (v), texture coordinates (vt) and faces (f) of a model into WPF meshes; each object or
// group (o, g) becomes one mesh. Every mesh is painted with DefaultMaterial.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media.Media3D;
using System.Windows.Threading;

namespace HelixToolkit.Wpf
{
    /// <summary>
    ///     Reads an OBJ file into a <see cref="Model3DGroup"/>.
    /// </summary>
    public class ObjReader
    {
        public ObjReader(Dispatcher dispatcher = null)
        {
            Dispatcher = dispatcher;
        }

        /// <summary>
        ///     The thread the models are made for; reading runs on the caller's thread.
        /// </summary>
        public Dispatcher Dispatcher { get; }

        /// <summary>
        ///     Material of every mesh read.
        /// </summary>
        public Material DefaultMaterial { get; set; }

        public Model3DGroup Read(Stream s)
        {
            var positions = new List<Point3D>();
            var textureCoordinates = new List<Point>();
            var group = new Model3DGroup();
            MeshGeometry3D mesh = null;

            using (var reader = new StreamReader(s))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    var parts = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length == 0)
                        continue;

                    switch (parts[0])
                    {
                        case "v":
                            positions.Add(new Point3D(Number(parts, 1), Number(parts, 2), Number(parts, 3)));
                            break;
                        case "vt":
                            // OBJ counts v upwards from the bottom of the image, WPF downwards from the top.
                            textureCoordinates.Add(new Point(Number(parts, 1), 1 - Number(parts, 2)));
                            break;
                        case "o":
                        case "g":
                            mesh = null;
                            break;
                        case "f":
                            if (mesh == null)
                            {
                                mesh = new MeshGeometry3D();
                                group.Children.Add(new GeometryModel3D(mesh, DefaultMaterial));
                            }
                            AddFace(mesh, parts, positions, textureCoordinates);
                            break;
                    }
                }
            }

            return group;
        }

        /// <summary>
        ///     Adds a polygon "f a/at/an b/bt/bn c ..." as a fan of triangles.
        /// </summary>
        static void AddFace(MeshGeometry3D mesh, string[] parts, List<Point3D> positions, List<Point> textureCoordinates)
        {
            int first = mesh.Positions.Count;
            for (int i = 1; i < parts.Length; i++)
            {
                var indices = parts[i].Split('/');
                mesh.Positions.Add(positions[Index(indices[0], positions.Count)]);
                if (indices.Length > 1 && indices[1].Length > 0)
                    mesh.TextureCoordinates.Add(textureCoordinates[Index(indices[1], textureCoordinates.Count)]);
                else
                    mesh.TextureCoordinates.Add(new Point());
            }

            for (int i = first + 2; i < mesh.Positions.Count; i++)
            {
                mesh.TriangleIndices.Add(first);
                mesh.TriangleIndices.Add(i - 1);
                mesh.TriangleIndices.Add(i);
            }
        }

        /// <summary>
        ///     OBJ indices start at 1; negative ones count back from the last element read.
        /// </summary>
        static int Index(string text, int count)
        {
            int index = int.Parse(text, CultureInfo.InvariantCulture);
            return index < 0 ? count + index : index - 1;
        }

        static double Number(string[] parts, int i)
        {
            return i < parts.Length ? double.Parse(parts[i], CultureInfo.InvariantCulture) : 0;
        }
    }
}
