using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HtfExpanded
{
    // <summary>
    // Dresses a charm stand in a model you actually gave it.
    //
    // The stand is a clone of a store building, and its collider and the
    // blocker above it are built to match that building's measured size - which
    // is how the game decides how much room a building needs. So this only ever
    // swaps what you LOOK at, and leaves the physical part alone: turning it off
    // gives back the stand exactly as it was.
    // </summary>
    public static class StandModel
    {
        /// <summary>
        /// Looked up once per run; a null result is kept too, so a missing shader is not searched
        /// for again.
        /// </summary>
        private static UnityEngine.Shader _plainShader;
        private static bool _plainShaderTried;

        /// <summary>
        /// Holds null for names with no file as well, so a missing model is only looked for once
        /// and later calls stay cheap.
        /// </summary>
        private static readonly Dictionary<string, ModelData> _cache = new Dictionary<string, ModelData>();
        private static ModelData Get(string name)
        {
            ModelData data;
            if (_cache.TryGetValue(name, out data)) return data;
            data = ObjMesh.Load(name + ".obj");  // null when there's no such file
            _cache[name] = data;
            return data;
        }

        /// <summary>
        /// Loads and caches the model as a side effect the first time it is asked about, even when
        /// the setting is off only the setting is checked.
        /// </summary>
        public static bool Available(string name) { return Cfg.EnableCustomStandModels && Get(name) != null; }

        // The height of the top of the model's mesh, in the mesh's own units.
        // Used to lay other bits of the stand out in the same terms as the
        // model rather than the stall it was cloned from.
        public static float ModelTop(string name)
        {
            ModelData m = Get(name);
            if (m == null || m.Mesh == null) return 0f;
            // Bounds are in mesh space, so this ignores the scale, height and yaw the config
            // applies to the shown model.
            try { return m.Mesh.bounds.max.y; }
            catch { return 0f; }
        }

        // The model's mesh, for anything that wants to show it somewhere else.
        public static Mesh MeshFor(string name)
        {
            ModelData m = Get(name);
            return m == null ? null : m.Mesh;
        }

        // Put the model onto `stand`. Returns what it made, or null when there's
        // nothing to show - the caller then leaves the stall's own look alone.
        public static GameObject[] Apply(GameObject stand, string name, Collider keepCollider)
        {
            if (!Cfg.EnableCustomStandModels) return null;
            return ApplyRaw(stand, name, keepCollider);
        }

        // The same, ignoring the setting.
        public static GameObject[] ApplyRaw(GameObject stand, string name, Collider keepCollider)
        {
            // Any failure here leaves the stall as it was found, apart from renderers already
            // hidden before the failure.
            try
            {
                ModelData model = Get(name);
                if (model == null) return null;

                // Looked up before anything is hidden, so a stall with nothing to copy keeps its
                // look untouched.
                Material template = FindTemplate(stand);
                if (template == null)
                {
                    Report(name, "no material to copy from the stall it replaced, so it kept the stall's look");
                    return null;
                }
                LogTemplate(template);

                // HIDE the stall, rather than destroying it, so its materials
                // stay around as the template the model's materials copy.
                List<Renderer> hidden = new List<Renderer>();
                foreach (Renderer r in stand.GetComponentsInChildren<Renderer>(true))
                {
                    // Renderers already off are skipped so they are not counted or later treated
                    // as part of what this hid.
                    if (!r.enabled) continue;
                    r.enabled = false;
                    hidden.Add(r);
                }

                GameObject visual = new GameObject("HTFX_Model_" + name);
                // Parented without keeping world position, so the config height, yaw and scale are
                // relative to the stand itself.
                visual.transform.SetParent(stand.transform, false);
                visual.transform.localPosition = new Vector3(0f, Cfg.StandModelHeight, 0f);
                visual.transform.localRotation = Quaternion.Euler(0f, Cfg.StandModelYaw, 0f);
                // Clamped so a zero or negative scale in the config still leaves a visible,
                // non-inverted model.
                visual.transform.localScale = Vector3.one * Mathf.Max(0.001f, Cfg.StandModelScale);

                MeshFilter f = visual.AddComponent<MeshFilter>();
                f.sharedMesh = model.Mesh;

                MeshRenderer r2 = visual.AddComponent<MeshRenderer>();
                r2.sharedMaterials = BuildMaterials(model, template);
                r2.shadowCastingMode = ShadowCastingMode.On;
                r2.receiveShadows = true;

                // Reported once per model name, so repeat stands of the same kind do not flood the
                // log.
                Report(name, "showing " + model.MaterialNames.Length + " material(s) on " + hidden.Count + " hidden original renderer(s)");
                return new GameObject[] { visual };
            }
            catch (Exception ex) { Log.Ex("StandModel.Apply(" + name + ")", ex); return null; }
        }

        // Whichever material on the stall uses a plain shader. Failing that, a
        // new material in a plain shader found by name; failing that too, the
        // first material on the stall.
        private static Material FindTemplate(GameObject stand)
        {
            Material fallback = null;
            // The first material seen is kept as the last resort, but a plain shader anywhere
            // later still wins over it.
            foreach (Renderer r in stand.GetComponentsInChildren<Renderer>(true))
            {
                Material m = r.sharedMaterial;
                if (m == null) continue;
                if (fallback == null) fallback = m;
                if (IsPlainShader(m.shader)) return m;
            }
            // None of what we found is plain either, but a plain shader exists
            // separately - use it rather than copying something fancier.
            UnityEngine.Shader plain = PlainShader();
            if (plain != null)
            {
                Log.Info("custom stand model: the stall's shader is not a plain lit shader, using '" + plain.name + "' instead");
                // A fresh material on the found shader, so it carries none of the stall's surface
                // settings.
                return new Material(plain);
            }
            return fallback;
        }

        // A guaranteed plain lit shader, for a model cloned from a stall that
        // somehow has no usable one. Found by name rather than referenced, since
        // which pipeline the game runs decides which it exists under.
        private static UnityEngine.Shader PlainShader()
        {
            if (_plainShaderTried) return _plainShader;
            _plainShaderTried = true;
            // Tried in this order, so the pipeline's lit shader is preferred and an unlit one is
            // used only when no lit one exists.
            _plainShader = UnityEngine.Shader.Find("Universal Render Pipeline/Lit")
                        ?? UnityEngine.Shader.Find("Standard")
                        ?? UnityEngine.Shader.Find("Universal Render Pipeline/Unlit")
                        ?? UnityEngine.Shader.Find("Legacy Shaders/Diffuse");
            return _plainShader;
        }

        // Logs the template's shader and the surface settings that copying
        // carries over, since the stall is a clone of whichever stall the store
        // sells.
        private static void LogTemplate(Material m)
        {
            try
            {
                if (m == null || m.shader == null) { Log.Info("custom stand model: no template material"); return; }
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("custom stand model: template shader '").Append(m.shader.name).Append("'");
                if (m.HasProperty("_Metallic")) sb.Append(", metallic ").Append(m.GetFloat("_Metallic").ToString("0.##"));
                if (m.HasProperty("_Smoothness")) sb.Append(", smoothness ").Append(m.GetFloat("_Smoothness").ToString("0.##"));
                if (m.HasProperty("_Glossiness")) sb.Append(", glossiness ").Append(m.GetFloat("_Glossiness").ToString("0.##"));
                if (m.HasProperty("_BumpMap") && m.GetTexture("_BumpMap") != null) sb.Append(", bump map");
                if (m.HasProperty("_NormalMap") && m.GetTexture("_NormalMap") != null) sb.Append(", normal map");
                if (m.HasProperty("_MetallicGlossMap") && m.GetTexture("_MetallicGlossMap") != null) sb.Append(", metallic map");
                if (m.HasProperty("_SpecGlossMap") && m.GetTexture("_SpecGlossMap") != null) sb.Append(", specular map");
                if (m.IsKeywordEnabled("_EMISSION")) sb.Append(", emission ON");
                Log.Info(sb.ToString());
            }
            catch (Exception ex) { Log.Ex("StandModel.LogTemplate", ex); }
        }

        /// <summary>
        /// Only these exact names count; any other shader, even a lit variant under another name,
        /// is treated as not plain.
        /// </summary>
        private static bool IsPlainShader(Shader s)
        {
            if (s == null) return false;
            string n = s.name;
            return n == "Universal Render Pipeline/Lit"
                || n == "Universal Render Pipeline/Simple Lit"
                || n == "Universal Render Pipeline/Baked Lit"
                || n == "Universal Render Pipeline/Unlit"
                || n == "Standard"
                || n == "Legacy Shaders/Diffuse";
        }

        // One material per MTL, each copying the stall's and changed only in
        // what it looks at - so the stall's shader, render queue and whatever
        // else the pipeline needs all carry over untouched.
        private static Material[] BuildMaterials(ModelData model, Material template)
        {
            // One material per submesh slot, indexed the same as MaterialNames, Textures, Colors
            // and Cutout.
            Material[] mats = new Material[model.MaterialNames.Length];
            for (int i = 0; i < mats.Length; i++)
            {
                Material m = new Material(template);
                m.name = "HTFX_" + model.MaterialNames[i];

                // Calmed before the texture and colour are set, so those writes are not undone by
                // the clearing.
                if (Cfg.StandModelPlainMaterial) Calm(m);

                if (model.Textures[i] != null)
                {
                    SetTexture(m, model.Textures[i]);
                    // White tint so the texture shows in its own colours rather than multiplied by
                    // the stall's tint.
                    SetColor(m, Color.white);
                    if (model.Cutout[i]) EnableCutout(m);
                }
                else
                {
                    // The white texture stops the stall's own texture showing through, leaving the
                    // MTL colour as the only look.
                    SetTexture(m, Texture2D.whiteTexture);
                    SetColor(m, model.Colors[i]);
                }

                mats[i] = m;
                Texture t = model.Textures[i];
                Log.Info("  material " + (i + 1) + "/" + mats.Length + " '" + model.MaterialNames[i] + "': "
                    + (t != null ? "texture " + t.name + " " + t.width + "x" + t.height : "NO TEXTURE - drawn flat in " + ColorHex(model.Colors[i]))
                    + (model.Cutout[i] ? "  (cutout)" : ""));
            }
            return mats;
        }

        private static void SetTexture(Material m, Texture tex)
        {
            if (m.HasProperty("_BaseMap")) m.SetTexture("_BaseMap", tex);
            if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", tex);
            // Also set through mainTexture so shaders that name their main texture differently
            // still get it.
            m.mainTexture = tex;
        }

        private static string ColorHex(Color c)
        {
            // Alpha is left out; for example (1, 0.5, 0) gives #FF8000.
            return "#" + Mathf.RoundToInt(c.r * 255f).ToString("X2") + Mathf.RoundToInt(c.g * 255f).ToString("X2") + Mathf.RoundToInt(c.b * 255f).ToString("X2");
        }

        private static void SetColor(Material m, Color c)
        {
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            if (m.HasProperty("_Color"))     m.SetColor("_Color", c);
        }

        // Clear every shortcut the stall's material may carry back to its own
        // look - emission, texture offsets, metallic and gloss, and its surface
        // detail maps - so only the model's own texture or colour shows.
        private static void Calm(Material m)
        {
            try
            {
                m.DisableKeyword("_EMISSION");
                if (m.HasProperty("_EmissionColor")) m.SetColor("_EmissionColor", Color.black);
                if (m.HasProperty("_EmissionMap")) m.SetTexture("_EmissionMap", null);

                // Without this the copied material could still feed emitted light into baked
                // lighting after emission is off.
                m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.EmissiveIsBlack;

                if (m.HasProperty("_MainTex")) m.SetTextureOffset("_MainTex", Vector2.zero);
                if (m.HasProperty("_BaseMap")) m.SetTextureOffset("_BaseMap", Vector2.zero);

                if (m.HasProperty("_Metallic"))   m.SetFloat("_Metallic", 0f);
                // Set low rather than zero, which keeps a little highlight instead of a fully dead
                // surface.
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", 0.1f);
                if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.1f);

                if (m.HasProperty("_BumpMap")) m.SetTexture("_BumpMap", null);
                if (m.HasProperty("_NormalMap")) m.SetTexture("_NormalMap", null);
                if (m.HasProperty("_MetallicGlossMap")) m.SetTexture("_MetallicGlossMap", null);
                if (m.HasProperty("_SpecGlossMap")) m.SetTexture("_SpecGlossMap", null);
                if (m.HasProperty("_ParallaxMap")) m.SetTexture("_ParallaxMap", null);
                if (m.HasProperty("_OcclusionMap")) m.SetTexture("_OcclusionMap", null);
                if (m.HasProperty("_DetailAlbedoMap")) m.SetTexture("_DetailAlbedoMap", null);
                if (m.HasProperty("_DetailNormalMap")) m.SetTexture("_DetailNormalMap", null);
                if (m.HasProperty("_DetailMask")) m.SetTexture("_DetailMask", null);
            }
            catch (Exception ex) { Log.Ex("StandModel.Calm", ex); }
        }

        // For textures with a transparent background, which as plain quads
        // would otherwise show their surround as a flat square.
        private static void EnableCutout(Material m)
        {
            try
            {
                m.EnableKeyword("_ALPHATEST_ON");
                if (m.HasProperty("_Cutoff")) m.SetFloat("_Cutoff", 0.5f);
                if (m.HasProperty("_AlphaClip")) m.SetFloat("_AlphaClip", 1f);

                // Only the Lit shader has a transparent mode at all; Unlit and
                // Standard don't carry these properties, so this stays safe
                // whichever of them the stall uses.
                if (m.HasProperty("_Surface")) m.SetFloat("_Surface", 0f);
                // Moved to the alpha-test queue so clipped pixels draw in the order cut-out
                // materials expect.
                m.renderQueue = (int)RenderQueue.AlphaTest;
            }
            catch (Exception ex) { Log.Ex("StandModel.EnableCutout", ex); }
        }

        private static readonly List<string> _reported = new List<string>();
        private static void Report(string name, string detail)
        {
            // Keyed by model name only, so a later, different outcome for the same name is not
            // logged.
            if (_reported.Contains(name)) return;
            _reported.Add(name);
            Log.Info("custom stand model '" + name + "': " + detail);
        }

        public static void LogStatus()
        {
            try
            {
                if (!Cfg.EnableCustomStandModels)
                {
                    Log.Info("custom stand models are switched off; the stands will look like the stalls they replace.");
                    return;
                }
                // Ensures the model folder exists before the messages below point the player to
                // it.
                Assets.EnsureDir();
                ReportSource("Lucky Charm", Cfg.LuckStandModel);
                ReportSource("Ascension", Cfg.AscensionStandModel);
            }
            catch (Exception ex) { Log.Ex("StandModel.LogStatus", ex); }
        }

        private static void ReportSource(string label, string name)
        {
            ModelData m = Get(name);
            if (m != null)
                Log.Info("the " + label + " stand will use '" + name + ".obj' from " + Assets.LastSource + " (" + m.MaterialNames.Length + " material(s)).");
            else if (Assets.IsEmbedded(name + ".obj"))
                // The mod's own file failed to load, so this no longer means "add
                // a model", it means something here is broken. Say so.
                Log.Warn("the " + label + " stand's model is inside the mod but would not load, so the stand will look exactly like the stall it was cloned from. This is a fault - please report it.");
            else
                Log.Info("no '" + name + ".obj' anywhere, so the " + label + " stand keeps the look of the stall it was cloned from. Drop one into " + Assets.ModelDir + " to change that.");
        }
    }
}
