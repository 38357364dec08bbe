// Stand-in for the Dummiesman OBJ loader's material reader (not served by any registry): reads a
// Wavefront .MTL file into Unity materials by name: newmtl, Kd (diffuse colour), d or Tr (opacity)
// and map_Kd (diffuse texture, looked up as written, then beside the MTL file).
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Dummiesman {
    internal static class MTLLoader {
        /// <summary>
        /// Reads only newmtl, Kd, d, Tr and map_Kd; other keywords such as Ks, Ns or map_Bump are
        /// skipped, whereas the Dummiesman loader also reads those.
        /// </summary>
        public static Dictionary<string, Material> Load(string mtlPath) {
            var materials = new Dictionary<string, Material>();
            Material current = null;
            foreach (string rawLine in File.ReadAllLines(mtlPath)) {
                string line = rawLine.Trim();
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0) {
                    continue;
                }
                if (parts[0] == "newmtl") {
                    current = new Material(Shader.Find("Standard"));
                    current.name = parts.Length > 1 ? parts[1] : "default";
                    materials[current.name] = current;
                    continue;
                }
                if (current == null) {
                    continue;
                }
                switch (parts[0]) {
                    case "Kd":
                        current.color = new Color(OBJLoader.Parse(parts, 1), OBJLoader.Parse(parts, 2), OBJLoader.Parse(parts, 3), current.color.a);
                        break;
                    case "d":
                        // Only the alpha changes here; the Dummiesman loader also switches the
                        // material to transparent rendering when opacity is below 1, so such
                        // materials still draw opaque in this stub.
                        current.color = new Color(current.color.r, current.color.g, current.color.b, OBJLoader.Parse(parts, 1));
                        break;
                    case "Tr":
                        current.color = new Color(current.color.r, current.color.g, current.color.b, 1f - OBJLoader.Parse(parts, 1));
                        break;
                    case "map_Kd":
                        string texturePath = FindTexture(line.Substring(parts[0].Length).Trim(), mtlPath);
                        if (texturePath != null) {
                            var texture = new Texture2D(2, 2);
                            texture.LoadImage(File.ReadAllBytes(texturePath));
                            texture.name = Path.GetFileNameWithoutExtension(texturePath);
                            current.mainTexture = texture;
                        }
                        break;
                }
            }
            return materials;
        }

        private static string FindTexture(string path, string mtlPath) {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            string folder = Path.GetDirectoryName(Path.GetFullPath(mtlPath));
            foreach (string candidate in new[] { path, Path.Combine(folder, path), Path.Combine(folder, Path.GetFileName(path)) }) {
                if (File.Exists(candidate)) {
                    return candidate;
                }
            }
            return null;
        }
    }
}
