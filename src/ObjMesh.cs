using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Reads a Wavefront .obj (and the .mtl it names) into a ModelData: one submesh per
    /// material, in the order the materials are first used.
    /// </summary>
    public static class ObjMesh
    {
        /// <summary>
        /// Null when there is no such file, or when it cannot be parsed (then a warning says why).
        /// Found wherever Assets looks: the folders on disk, a .gz, or the copy inside the mod.
        /// </summary>
        public static ModelData Load(string relative)
        {
            Cfg.EnsureLoaded();
            string text = Assets.ReadText(relative);
            if (text == null) return null;
            try { return Parse(text, relative); }
            catch (Exception ex)
            {
                Log.Warn("the model '" + relative + "' could not be read (" + ex.Message + "), so it is not used");
                return null;
            }
        }

        private sealed class Mat { public string Name; public Texture2D Tex; public Color Color = Color.white; public bool Cutout; }

        private static ModelData Parse(string text, string relative)
        {
            string dir = Folder(relative);
            var pos = new List<Vector3>();
            var uvs = new List<Vector2>();
            var nrm = new List<Vector3>();
            var verts = new List<Vector3>();
            var vuv = new List<Vector2>();
            var vn = new List<Vector3>();
            bool allNormals = true;
            var corners = new Dictionary<string, int>();
            var lib = new Dictionary<string, Mat>();
            var used = new List<Mat>();
            var tris = new List<List<int>>();
            int cur = -1;

            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string rest = line.Substring(p[0].Length).Trim();
                switch (p[0])
                {
                    // X is negated (and the winding turned below) because the file is right-handed
                    // and Unity is left-handed; otherwise the model shows mirrored.
                    case "v": pos.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    case "vt": uvs.Add(new Vector2(F(p[1]), p.Length > 2 ? F(p[2]) : 0f)); break;
                    case "vn": nrm.Add(new Vector3(-F(p[1]), F(p[2]), F(p[3]))); break;
                    case "mtllib": ReadMtl(dir + rest.Replace('\\', '/'), lib); break;
                    case "usemtl": cur = Use(rest, lib, used, tris); break;
                    case "f":
                        if (cur < 0) cur = Use("default", lib, used, tris);
                        int[] idx = new int[p.Length - 1];
                        for (int i = 1; i < p.Length; i++)
                        {
                            string[] c = p[i].Split('/');
                            int vi = Index(c[0], pos.Count);
                            int ti = c.Length > 1 && c[1].Length > 0 ? Index(c[1], uvs.Count) : -1;
                            int ni = c.Length > 2 && c[2].Length > 0 ? Index(c[2], nrm.Count) : -1;
                            string key = vi + "/" + ti + "/" + ni;
                            int at;
                            if (!corners.TryGetValue(key, out at))
                            {
                                at = verts.Count;
                                corners[key] = at;
                                verts.Add(pos[vi]);
                                vuv.Add(ti >= 0 ? uvs[ti] : Vector2.zero);
                                vn.Add(ni >= 0 ? nrm[ni] : Vector3.zero);
                                if (ni < 0) allNormals = false;
                            }
                            idx[i - 1] = at;
                        }
                        // Fanned from the first corner, so a quad or n-gon becomes n-2 triangles.
                        for (int k = 1; k + 1 < idx.Length; k++)
                        {
                            tris[cur].Add(idx[0]); tris[cur].Add(idx[k + 1]); tris[cur].Add(idx[k]);
                        }
                        break;
                }
            }
            if (verts.Count == 0 || used.Count == 0) throw new FormatException("no faces");

            Mesh mesh = new Mesh();
            mesh.name = relative;
            mesh.vertices = verts.ToArray();
            mesh.uv = vuv.ToArray();
            mesh.subMeshCount = used.Count;
            for (int i = 0; i < used.Count; i++) mesh.SetTriangles(tris[i].ToArray(), i);
            if (allNormals) mesh.normals = vn.ToArray();
            else mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var data = new ModelData
            {
                Mesh = mesh,
                MaterialNames = new string[used.Count],
                Textures = new Texture2D[used.Count],
                Colors = new Color[used.Count],
                Cutout = new bool[used.Count]
            };
            for (int i = 0; i < used.Count; i++)
            {
                data.MaterialNames[i] = used[i].Name;
                data.Textures[i] = used[i].Tex;
                data.Colors[i] = used[i].Color;
                data.Cutout[i] = used[i].Cutout;
            }
            return data;
        }

        /// <summary>
        /// The submesh for a material name, made on first use. A name the .mtl never defined is
        /// drawn plain white.
        /// </summary>
        private static int Use(string name, Dictionary<string, Mat> lib, List<Mat> used, List<List<int>> tris)
        {
            for (int i = 0; i < used.Count; i++) if (used[i].Name == name) return i;
            Mat m;
            if (!lib.TryGetValue(name, out m)) m = new Mat { Name = name };
            used.Add(m);
            tris.Add(new List<int>());
            return used.Count - 1;
        }

        /// <summary>
        /// A missing .mtl leaves every material plain white. Textures are looked up beside the .mtl.
        /// </summary>
        private static void ReadMtl(string path, Dictionary<string, Mat> lib)
        {
            string text = Assets.ReadText(path);
            if (text == null) { Log.Warn("the material file '" + path + "' was not found, so the model is drawn plain white"); return; }
            string dir = Folder(path);
            Mat m = null;
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                string[] p = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string rest = line.Substring(p[0].Length).Trim();
                if (p[0] == "newmtl") { m = new Mat { Name = rest }; lib[rest] = m; continue; }
                if (m == null) continue;
                switch (p[0])
                {
                    case "Kd": m.Color = new Color(F(p[1]), F(p[2]), F(p[3])); break;
                    case "d": if (F(p[p.Length - 1]) < 1f) m.Cutout = true; break;
                    case "Tr": if (F(p[p.Length - 1]) > 0f) m.Cutout = true; break;
                    case "map_d": m.Cutout = true; break;
                    // Options such as "-s 1 1 1" may come before the file name, which is then the last word.
                    case "map_Kd": m.Tex = Assets.LoadTexture(dir + (rest.StartsWith("-") ? p[p.Length - 1] : rest).Replace('\\', '/')); break;
                }
            }
        }

        /// <summary>"models/a.obj" gives "models/", a bare name gives "".</summary>
        private static string Folder(string path)
        {
            int slash = path.LastIndexOf('/');
            return slash < 0 ? "" : path.Substring(0, slash + 1);
        }

        /// <summary>1-based, or negative to count back from the last one read so far.</summary>
        private static int Index(string s, int count)
        {
            int i = int.Parse(s, CultureInfo.InvariantCulture);
            int at = i < 0 ? count + i : i - 1;
            if (at < 0 || at >= count) throw new FormatException("index " + s + " is out of range");
            return at;
        }

        private static float F(string s) { return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture); }
    }
}
