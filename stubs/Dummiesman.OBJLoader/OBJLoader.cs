// Stand-in for the Dummiesman OBJ loader (a Unity package reading Wavefront .OBJ/.MTL files; not
// served by any registry). Load reads the OBJ file (v, vt, vn, f with polygons split into
// triangles, o/g groups, usemtl) and builds a GameObject named after the file with one child per
// group (per group and material when a group uses several), each with a MeshFilter holding its
// mesh and a MeshRenderer with its material.
// The MTL file, when given, supplies the materials (newmtl, Kd colour, d/Tr opacity, map_Kd texture).
// Positions and normals get their x negated and the triangles reversed, as Unity's own OBJ import does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Dummiesman {
    /// <summary>
    /// Load reads the OBJ lines into per-instance position, uv and normal lists, and sorts each
    /// face's fan triangles into its group by the current material, keeping the order in which
    /// materials first appear. It then builds one child per group and material; each distinct
    /// position/uv/normal index triple becomes one mesh vertex. Normals are recalculated when any
    /// corner of that mesh lacks one. A material name not supplied by the MTL file gets a new
    /// Standard-shader material, cached so later meshes share it.
    /// </summary>
    public class OBJLoader {
        private class Group {
            public string name;
            public readonly List<string> materialOrder = new List<string>();
            public readonly Dictionary<string, List<int[]>> facesByMaterial = new Dictionary<string, List<int[]>>();
        }

        private readonly List<Vector3> positions = new List<Vector3>();
        private readonly List<Vector2> uvs = new List<Vector2>();
        private readonly List<Vector3> normals = new List<Vector3>();
        private Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public GameObject Load(string objPath) {
            return Load(objPath, null);
        }

        public GameObject Load(string objPath, string mtlPath) {
            if (mtlPath != null && File.Exists(mtlPath)) {
                materials = MTLLoader.Load(mtlPath);
            }
            var groups = new List<Group>();
            Group current = null;
            string material = "default";

            foreach (string rawLine in File.ReadAllLines(objPath)) {
                string[] parts = rawLine.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) {
                    continue;
                }
                switch (parts[0]) {
                    case "v":
                        positions.Add(new Vector3(-Parse(parts, 1), Parse(parts, 2), Parse(parts, 3)));
                        break;
                    case "vt":
                        uvs.Add(new Vector2(Parse(parts, 1), Parse(parts, 2)));
                        break;
                    case "vn":
                        normals.Add(new Vector3(-Parse(parts, 1), Parse(parts, 2), Parse(parts, 3)));
                        break;
                    case "o":
                    case "g":
                        current = new Group { name = parts.Length > 1 ? string.Join(" ", parts, 1, parts.Length - 1) : "default" };
                        groups.Add(current);
                        break;
                    case "usemtl":
                        material = parts.Length > 1 ? parts[1] : "default";
                        break;
                    case "f":
                        if (current == null) {
                            current = new Group { name = "default" };
                            groups.Add(current);
                        }
                        if (!current.facesByMaterial.TryGetValue(material, out var faces)) {
                            faces = new List<int[]>();
                            current.facesByMaterial[material] = faces;
                            current.materialOrder.Add(material);
                        }
                        // A polygon of n corners becomes a fan of n - 2 triangles.
                        var corners = new List<int[]>();
                        for (int i = 1; i < parts.Length; i++) {
                            corners.Add(ParseCorner(parts[i]));
                        }
                        for (int i = 1; i + 1 < corners.Count; i++) {
                            faces.Add(corners[0]);
                            faces.Add(corners[i + 1]);
                            faces.Add(corners[i]);
                        }
                        break;
                }
            }

            var root = new GameObject(Path.GetFileNameWithoutExtension(objPath));
            foreach (var group in groups) {
                foreach (string materialName in group.materialOrder) {
                    string name = group.materialOrder.Count == 1 ? group.name : group.name + "_" + materialName;
                    var child = new GameObject(name);
                    child.transform.SetParent(root.transform, false);
                    child.AddComponent<MeshFilter>().sharedMesh = BuildMesh(name, group.facesByMaterial[materialName]);
                    child.AddComponent<MeshRenderer>().sharedMaterial = GetMaterial(materialName);
                }
            }
            return root;
        }

        private Mesh BuildMesh(string name, List<int[]> corners) {
            var vertices = new List<Vector3>();
            var meshUVs = new List<Vector2>();
            var meshNormals = new List<Vector3>();
            var triangles = new List<int>();
            // Each distinct position/uv/normal combination is one vertex of the mesh.
            var vertexIndex = new Dictionary<string, int>();
            bool hasNormals = true;

            foreach (int[] corner in corners) {
                string key = corner[0] + "/" + corner[1] + "/" + corner[2];
                if (!vertexIndex.TryGetValue(key, out int index)) {
                    index = vertices.Count;
                    vertexIndex[key] = index;
                    vertices.Add(positions[corner[0]]);
                    meshUVs.Add(corner[1] >= 0 ? uvs[corner[1]] : Vector2.zero);
                    if (corner[2] >= 0) {
                        meshNormals.Add(normals[corner[2]]);
                    } else {
                        hasNormals = false;
                        meshNormals.Add(Vector3.zero);
                    }
                }
                triangles.Add(index);
            }

            var mesh = new Mesh();
            mesh.name = name;
            mesh.vertices = vertices.ToArray();
            mesh.uv = meshUVs.ToArray();
            mesh.triangles = triangles.ToArray();
            if (hasNormals) {
                mesh.normals = meshNormals.ToArray();
            } else {
                mesh.RecalculateNormals();
            }
            mesh.RecalculateBounds();
            return mesh;
        }

        private Material GetMaterial(string name) {
            if (!materials.TryGetValue(name, out var material)) {
                material = new Material(Shader.Find("Standard"));
                material.name = name;
                materials[name] = material;
            }
            return material;
        }

        // "p", "p/t", "p//n" or "p/t/n", 1-based or negative (counted from the end); -1 means absent.
        private int[] ParseCorner(string corner) {
            string[] fields = corner.Split('/');
            return new[] {
                Index(fields, 0, positions.Count),
                Index(fields, 1, uvs.Count),
                Index(fields, 2, normals.Count)
            };
        }

        private static int Index(string[] fields, int field, int count) {
            if (field >= fields.Length || fields[field].Length == 0) {
                return -1;
            }
            int value = int.Parse(fields[field], CultureInfo.InvariantCulture);
            return value < 0 ? count + value : value - 1;
        }

        internal static float Parse(string[] parts, int index) {
            return index < parts.Length ? float.Parse(parts[index], CultureInfo.InvariantCulture) : 0f;
        }
    }
}
