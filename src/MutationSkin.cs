using System;
using System.Collections.Generic;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// A mutation's look: a colour/material shift on the fish itself through the shared ItemSkin
    /// shader, falling back to a plain tint on renderers without it.
    ///
    /// The skin is re-applied from LateUpdate whenever the mutation changes and otherwise once a
    /// second, so other code recolouring the renderer doesn't leave the fish looking ordinary.
    /// </summary>
    public sealed class SkinSpec
    {
        /// <summary>
        /// Offset handed to the ItemSkin shader; only used on materials that have _Color_Offset.
        /// </summary>
        public Vector2 ColorOffset;
        /// <summary>
        /// Used only on materials without the ItemSkin shader, written to _BaseColor or _Color.
        /// </summary>
        public Color FallbackTint;
        public float Metallic;
        public float MetallicSmoothness;
        public bool Rainbow;

        public SkinSpec(Vector2 offset, Color tint, float metallic, float smoothness, bool rainbow)
        {
            ColorOffset = offset;
            FallbackTint = tint;
            Metallic = metallic;
            MetallicSmoothness = smoothness;
            Rainbow = rainbow;
        }
    }

    /// <summary>
    /// Lives on the creature's GameObject and looks up its mutation every frame, so a luck change
    /// that alters the resolved mutation is redrawn at once.
    /// </summary>
    public sealed class MutationSkin : MonoBehaviour
    {
        // name -> visual spec, keyed by Mutation.Name (matches Mutations.cs's All[] names).
        private static readonly Dictionary<string, SkinSpec> Specs = new Dictionary<string, SkinSpec>
        {
            { "Ironscale",  new SkinSpec(new Vector2(0f,   0.35f), new Color(0.55f, 0.62f, 0.70f), 1f, 0.6f, false) },
            { "Gorged",     new SkinSpec(new Vector2(0.5f, 0.6f),  new Color(0.85f, 0.72f, 0.50f), 0f, 0.2f, false) },
            { "Venomous",   new SkinSpec(new Vector2(2.2f, 1.0f),  new Color(0.40f, 0.78f, 0.35f), 0f, 0.2f, false) },
            { "Smoldering", new SkinSpec(new Vector2(1.2f, 1.1f),  new Color(1.00f, 0.55f, 0.20f), 0f, 0.2f, false) },
            { "Gilded",     new SkinSpec(new Vector2(0.8f, 1.2f),  new Color(1.00f, 0.82f, 0.10f), 1f, 0.7f, false) },
            { "Fortuned",   new SkinSpec(new Vector2(4.9f, 0.9f),  new Color(0.40f, 0.85f, 0.85f), 0f, 0.2f, false) },
            { "Ancient",    new SkinSpec(new Vector2(-2.3f, 0.9f), new Color(0.72f, 0.55f, 0.95f), 0f, 0.2f, false) },
            { "Radiant",    new SkinSpec(new Vector2(-1.1f, 1.2f), new Color(1.00f, 0.45f, 0.80f), 0f, 0.2f, true)  },
            { "Feral",      new SkinSpec(new Vector2(-5.6f, 1.3f), new Color(0.75f, 0.20f, 0.20f), 0f, 0.2f, false) },
            { "Warbound",   new SkinSpec(new Vector2(-5.9f, 1.4f), new Color(0.40f, 0.10f, 0.10f), 0f, 0.2f, false) }
        };

        /// <summary>The visual spec for a mutation, or null for no mutation / an unknown name.</summary>
        public static SkinSpec SpecFor(Mutation m)
        {
            if (m == null) return null;
            SkinSpec spec;
            Specs.TryGetValue(m.Name, out spec);
            return spec;
        }

        private Item _item;
        private Renderer[] _renderers;
        private string _applied;
        private float _nextRefresh;

        /// <summary>
        /// Adds the skin component to a creature. A no-op when mutations are off, the item is
        /// null or already has one, or it isn't a real creature.
        /// </summary>
        public static void Attach(Item item)
        {
            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.EnableMutations || item == null) return;
                // At most one skin per item, so repeated attaches never stack components.
                if (item.GetComponent<MutationSkin>() != null) return;

                Creature c = null;
                try { c = item.Creature; } catch { }
                if (c == null) return;

                MutationSkin skin = item.gameObject.AddComponent<MutationSkin>();
                skin._item = item;
            }
            catch (Exception e) { Log.Ex("MutationSkin.Attach", e); }
        }

        /// <summary>
        /// Re-enables an existing skin and forces it to re-apply on its next LateUpdate, or
        /// attaches one if the item has none yet.
        /// </summary>
        public static void Refresh(Item item)
        {
            try
            {
                if (item == null) return;
                MutationSkin skin = item.GetComponent<MutationSkin>();
                // Clearing _applied makes the next LateUpdate treat it as a changed mutation and
                // apply at once.
                if (skin != null) { skin.enabled = true; skin._applied = null; }
                else Attach(item);
            }
            catch (Exception e) { Log.Ex("MutationSkin.Refresh", e); }
        }

        private void Awake()
        {
            // Includes inactive children so renderers switched on later are still covered.
            _renderers = GetComponentsInChildren<Renderer>(true);
        }

        private void LateUpdate()
        {
            try
            {
                // A destroyed item compares equal to null in Unity; the component then stops
                // updating.
                if (_item == null) { enabled = false; return; }

                Mutation m = Mutations.MutationOf(_item);
                // An unmutated fish is left as it is, and no earlier tint is undone.
                if (m == null) return;

                SkinSpec spec = SpecFor(m);
                if (spec == null) return;

                bool changedMutation = _applied != m.Name;
                bool timeForRefresh = changedMutation || Time.unscaledTime >= _nextRefresh;
                if (timeForRefresh)
                {
                    // Unscaled time keeps the one-second refresh running while the game is paused
                    // or time-scaled.
                    _nextRefresh = Time.unscaledTime + 1f;
                    Apply(spec, m, changedMutation);
                    _applied = m.Name;
                }
            }
            catch (Exception e)
            {
                Log.Ex("MutationSkin.LateUpdate", e);
                // Disabled after the first exception so one broken fish doesn't log every frame.
                enabled = false;
            }
        }

        private void Apply(SkinSpec spec, Mutation m, bool changed)
        {
            if (_renderers == null || _renderers.Length == 0)
                _renderers = GetComponentsInChildren<Renderer>(true);

            // Built once per pass and shared by every renderer.
            ItemSkin skin = BuildItemSkin(spec, m);

            for (int i = 0; i < _renderers.Length; i++)
            {
                Renderer r = _renderers[i];
                if (r == null) continue;
                try
                {
                    // Renderer.material makes a per-renderer instance, so this fish's colour never
                    // changes the shared material.
                    Material mat = r.material;
                    if (mat == null) continue;

                    if (mat.HasProperty("_Color_Offset"))
                    {
                        ShaderManager.ApplyItemSkin(skin, r, false);
                        continue;
                    }

                    // Non-ItemSkin shader (unlikely for a fish, but don't assume): fall back to
                    // whatever plain colour property this renderer actually has.
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", spec.FallbackTint);
                    else if (mat.HasProperty("_Color")) mat.SetColor("_Color", spec.FallbackTint);
                }
                catch (Exception e) { Log.Ex("MutationSkin.Apply(" + r.name + ")", e); }
            }

            if (changed) Log.Info("mutation skin: " + _item.name + " drawn as " + m.Name);
        }

        private static ItemSkin BuildItemSkin(SkinSpec spec, Mutation m)
        {
            // The id is prefixed with htfx_ and built from the mutation name, one per mutation.
            return unchecked(new ItemSkin("htfx_" + m.Name, Rarity.LEGENDARY,
                true,                                      // isCustom
                spec.Rainbow,                              // isRainbow
                SkinNoise.NONE,                            // noise
                SkinAffects.INVENTORY,                     // affected locations
                spec.ColorOffset, Vector2.zero, new Vector2(0.5f, 0.5f),
                0.5f, 0f, -89.44f, Vector2.one,
                spec.Metallic, spec.MetallicSmoothness,
                0f, spec.Metallic > 0f ? 0.3f : 0.2f
            ));
        }
    }
}
