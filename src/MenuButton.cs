using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;

namespace HtfExpanded
{
    // One button on the title screen that opens the settings menu.
    //
    // It copies an existing main menu button and keeps its look, so it matches
    // the rest. The copy is placed right after the button it was copied from.
    //
    // The copy has the game's own handlers stripped off, so it only opens the
    // settings. If any of this cannot be done, the settings are still editable
    // in the config file. The worst this can do to the title screen is nothing.
    public static class MenuButton
    {
        private const string ButtonName = "HTFX_SettingsButton";
        private static GameObject _button;
        private static FieldInfo _pagesField;
        private static FieldInfo _discordField;
        private static FieldInfo _instanceField;
        private static bool _looked;
        private static bool _warned;

        private static void Look()
        {
            // Reflection runs once. If a field is missing it stays null for the rest of the
            // session and callers check for that.
            if (_looked) return;
            _looked = true;
            var t = typeof(CanvasManager);
            try
            {
                _pagesField = t.GetField("_allMainMenuButtons", BindingFlags.Instance | BindingFlags.NonPublic);
                _discordField = t.GetField("_discordButton", BindingFlags.Instance | BindingFlags.NonPublic);
                _instanceField = t.GetField("_instance", BindingFlags.Static | BindingFlags.NonPublic);
            }
            catch (Exception e) { Log.Ex("MenuButton.Look", e); }
        }

        // The game's CanvasManager: the singleton if set, otherwise any in the scene.
        public static CanvasManager Current()
        {
            try
            {
                Look();
                if (_instanceField != null)
                {
                    var v = _instanceField.GetValue(null) as CanvasManager;
                    if (v != null) return v;
                }
            }
            catch { }
            try { return UnityEngine.Object.FindAnyObjectByType<CanvasManager>(); }
            catch { return null; }
        }

        public static void Ensure(CanvasManager cm, bool menuEnabled)
        {
            try
            {
                // Once _button is set, later calls return early, so repeated title-screen visits
                // do not stack copies.
                if (cm == null || !menuEnabled) return;
                Cfg.EnsureLoaded();
                Look();
                if (_pagesField == null)
                {
                    Warn("the main menu button could not be added: this build of the game has no main menu button list");
                    return;
                }
                var list = _pagesField.GetValue(cm) as List<GameObject>;
                if (list == null || list.Count == 0)
                {
                    Warn("the main menu button could not be added: the main menu button list is empty on this build");
                    return;
                }
                var root = list[0];
                if (root == null) return;

                // Only ever add the button once.
                if (_button != null) return;
                // The name check catches a copy from an earlier call even after the static
                // reference was lost, for example on a fresh scene object.
                if (FindExisting(root) != null) return;

                var template = FindTemplate(cm, root);
                if (template == null)
                {
                    Warn("the main menu button could not be added: no existing menu button was found to copy the styling from");
                    return;
                }

                // The copy is first parented to the list root. PlaceBeside then moves it into the
                // template's own column.
                var clone = UnityEngine.Object.Instantiate(template, root.transform);
                clone.name = ButtonName;
                // The template may be inactive in the prefab, so the copy is switched on
                // explicitly.
                clone.SetActive(true);
                Retext(clone, "How To Fish - Extended");
                PlaceBeside(clone, template);

                var btn = clone.GetComponent<Button>();
                if (btn == null)
                {
                    Warn("the main menu button was created but has no Button on it, so it would not respond; removing it");
                    // A clone that cannot be clicked is removed rather than left as a dead button
                    // on the title screen.
                    UnityEngine.Object.Destroy(clone);
                    return;
                }
                Rewire(btn);
                _button = clone;
                ReportPlacement(clone);
            }
            catch (Exception e) { Log.Ex("MenuButton.Ensure", e); }
        }

        private static GameObject FindExisting(GameObject root)
        {
            try
            {
                var all = root.GetComponentsInChildren<Transform>(true);
                if (all != null)
                    for (int i = 0; i < all.Length; i++)
                        if (all[i] != null && all[i].name == ButtonName) return all[i].gameObject;
            }
            catch { }
            return null;
        }

        // Prefer the parent that holds the most active buttons, the column the
        // others sit in. The Discord button is only a last resort.
        private static GameObject FindTemplate(CanvasManager cm, GameObject root)
        {
            GameObject discord = null;
            try { if (_discordField != null) discord = _discordField.GetValue(cm) as GameObject; }
            catch { }

            try
            {
                var btns = root.GetComponentsInChildren<Button>(true);
                if (btns != null)
                {
                    var groups = new Dictionary<Transform, int>();
                    var sample = new Dictionary<Transform, GameObject>();
                    foreach (var b in btns)
                    {
                        if (b == null || b.gameObject == null) continue;
                        // Our own button and hidden ones are excluded so they cannot become the
                        // template or inflate a column's count.
                        if (b.gameObject.name == ButtonName) continue;           // our own copy
                        if (discord != null && b.gameObject == discord) continue;
                        if (!b.gameObject.activeInHierarchy) continue;           // hidden: useless as a copy
                        var parent = b.transform.parent;
                        if (parent == null) continue;
                        int c;
                        groups[parent] = groups.TryGetValue(parent, out c) ? c + 1 : 1;
                        // Whichever button in a column is seen last becomes its sample. Any member
                        // will do, since they share styling.
                        sample[parent] = b.gameObject;
                    }
                    Transform best = null;
                    int bestCount = 0;
                    foreach (var kv in groups)
                    {
                        if (kv.Value > bestCount) { bestCount = kv.Value; best = kv.Key; }
                    }
                    if (best != null && bestCount >= 2)
                    {
                        Log.Info("main menu: copying the styling from the menu column (" + bestCount + " buttons under '" + best.name + "')");
                        return sample[best];
                    }
                    // A single-button parent is still used, silently, before falling back to
                    // Discord.
                    if (best != null) return sample[best];
                }
            }
            catch { }

            if (discord != null && discord.GetComponent<Button>() != null)
            {
                Log.Info("main menu: no button column found, so the styling comes from the Discord button");
                return discord;       // better than nothing
            }
            return null;
        }

        private static void Retext(GameObject clone, string text)
        {
            // Turn off localisation components so they do not overwrite the new text.
            try
            {
                var comps = clone.GetComponentsInChildren<Component>(true);
                if (comps != null)
                    foreach (var c in comps)
                    {
                        if (c == null) continue;
                        string tn = c.GetType().Name;
                        // Matched by type name so that no reference to the localisation package is
                        // needed. Left enabled, these would restore the original label.
                        if (tn == "LocalizeStringEvent" || tn == "LocalizedStringEvent")
                        {
                            var b = c as Behaviour;
                            if (b != null) b.enabled = false;
                        }
                    }
            }
            catch { }
            try
            {
                var tmps = clone.GetComponentsInChildren<TextMeshProUGUI>(true);
                if (tmps != null && tmps.Length > 0)
                {
                    tmps[0].text = text;
                    // Only the first text keeps the label. Any extra labels, such as a subtitle,
                    // are blanked so the old wording does not show.
                    for (int i = 1; i < tmps.Length; i++) tmps[i].text = "";
                    // The legacy Text pass runs only when the copy has no TextMeshPro text.
                    return;
                }
            }
            catch { }
            try
            {
                var legacy = clone.GetComponentsInChildren<Text>(true);
                if (legacy != null && legacy.Length > 0)
                {
                    legacy[0].text = text;
                    for (int i = 1; i < legacy.Length; i++) legacy[i].text = "";
                }
            }
            catch { }
        }

        private static void Rewire(Button btn)
        {
            int had = 0;
            // Counted before the event is replaced, since the new event has none.
            try { had = btn.onClick.GetPersistentEventCount(); } catch { }
            // Start from nothing and add one listener, so the copied button's own
            // onClick cannot run.
            btn.onClick = new Button.ButtonClickedEvent();
            btn.onClick.AddListener(() => ConfigPanel.OpenPanel());
            btn.interactable = true;
            // Event triggers on the copy can also act on a click, so take those off as well.
            had += StripClickTriggers(btn.gameObject);
            if (had > 0) Log.Info("main menu: dropped " + had + " action(s) the copied button came with, so it only opens the settings");
        }

        private static int StripClickTriggers(GameObject go)
        {
            int removed = 0;
            try
            {
                var triggers = go.GetComponentsInChildren<EventTrigger>(true);
                if (triggers == null) return 0;
                foreach (var et in triggers)
                {
                    if (et == null || et.triggers == null) continue;
                    // The loop walks backwards so RemoveAt does not shift entries that have not
                    // been visited yet.
                    for (int i = et.triggers.Count - 1; i >= 0; i--)
                    {
                        var t = et.triggers[i].eventID;
                        // Click, pointer up/down and submit. Everything else is left alone.
                        if (t == EventTriggerType.PointerClick || t == EventTriggerType.PointerUp
                            || t == EventTriggerType.PointerDown || t == EventTriggerType.Submit)
                        {
                            et.triggers.RemoveAt(i);
                            removed++;
                        }
                    }
                }
            }
            catch (Exception e) { Log.Ex("MenuButton.StripClickTriggers", e); }
            return removed;
        }

        // Put the copy in the same column, right after the button it was copied
        // from, one slot further down.
        private static void PlaceBeside(GameObject clone, GameObject template)
        {
            try
            {
                var parent = template.transform.parent;
                if (parent == null) return;
                // worldPositionStays is false so the copied anchors and offsets are read relative
                // to the new parent.
                clone.transform.SetParent(parent, false);
                // The index is one past the template, so in a layout group the new button sits
                // directly below it.
                clone.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);

                var rt = clone.transform as RectTransform;
                var trt = template.transform as RectTransform;
                if (rt == null || trt == null) return;
                rt.anchorMin = trt.anchorMin;
                rt.anchorMax = trt.anchorMax;
                rt.pivot = trt.pivot;
                rt.sizeDelta = trt.sizeDelta;
                rt.localScale = trt.localScale;
                rt.localRotation = trt.localRotation;

                // If a layout group owns that column, it decides the position and
                // anchoredPosition is overwritten on the next layout pass. So do not
                // fight it, just ask the layout to run and let it place the button.
                if (parent.GetComponent<LayoutGroup>() != null)
                {
                    LayoutRebuilder.MarkLayoutForRebuild(parent as RectTransform);
                    Log.Info("main menu: the button is laid out by the menu's own layout group");
                    return;
                }

                // No layout group: lay it out as the next slot down in the column.
                rt.anchoredPosition = trt.anchoredPosition + new Vector2(0f, -StepBetweenSiblings(parent, trt));
            }
            catch (Exception e) { Log.Ex("MenuButton.PlaceBeside", e); }
        }

        // The vertical pitch of the buttons already in the column.
        private static float StepBetweenSiblings(Transform parent, RectTransform template)
        {
            try
            {
                float best = 0f;
                for (int i = 0; i < parent.childCount; i++)
                {
                    var rt = parent.GetChild(i) as RectTransform;
                    if (rt == null || rt == template) continue;
                    if (rt.gameObject.name == ButtonName) continue;     // ours, not the column's pitch
                    if (rt.GetComponent<Button>() == null) continue;   // a backing panel, not a slot
                    float d = Mathf.Abs(rt.anchoredPosition.y - template.anchoredPosition.y);
                    // The smallest gap over 1 unit is kept. Buttons in the same row, or ones
                    // overlapping the template, do not count as the pitch.
                    if (d > 1f && (best == 0f || d < best)) best = d;  // nearest other slot
                }
                if (best > 1f) return best;
            }
            catch { }
            // When no sibling gives a pitch, it falls back to the template's height plus 10, but
            // never less than 44.
            return Mathf.Max(44f, template.sizeDelta.y + 10f);
        }

        // Logs where the button ended up on screen, or why it cannot be seen.
        private static void ReportPlacement(GameObject clone)
        {
            try
            {
                var rt = clone.transform as RectTransform;
                if (rt == null) return;
                var corners = new Vector3[4];
                rt.GetWorldCorners(corners);
                // World corner order: bottom-left, top-left, top-right, bottom-right.
                var canvas = clone.GetComponentInParent<Canvas>();
                Camera cam = null;
                // Overlay canvases map world to screen without a camera, so a null camera is
                // passed for them.
                if (canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay)
                    cam = canvas.worldCamera;
                Vector2 low = RectTransformUtility.WorldToScreenPoint(cam, corners[0]);
                Vector2 high = RectTransformUtility.WorldToScreenPoint(cam, corners[2]);
                // This counts as on screen when any part of the rect overlaps the screen, not only
                // when all of it does.
                bool onScreen = high.x > 0f && low.x < Screen.width && high.y > 0f && low.y < Screen.height;
                bool active = clone.activeInHierarchy && rt.lossyScale.x > 0.001f;
                string where = "x " + Mathf.RoundToInt(low.x) + ".." + Mathf.RoundToInt(high.x)
                             + ", y " + Mathf.RoundToInt(low.y) + ".." + Mathf.RoundToInt(high.y)
                             + " on a " + Screen.width + "x" + Screen.height + " screen";
                if (onScreen && active)
                    Log.Info("main menu: the settings button is on screen at " + where);
                else
                    Log.Warn("main menu: the settings button was created but is not visible ("
                        + where + ", active=" + clone.activeInHierarchy + ", scale=" + rt.lossyScale.x
                        + "). Parent chain: " + Chain(clone.transform)
                        + ". The settings are still editable in the config file.");
            }
            catch (Exception e) { Log.Ex("MenuButton.ReportPlacement", e); }
        }

        private static string Chain(Transform t)
        {
            var sb = new System.Text.StringBuilder();
            int guard = 0;
            // Capped at 12 levels to keep the warning line short.
            while (t != null && guard++ < 12)
            {
                if (sb.Length > 0) sb.Append(" < ");
                sb.Append(t.name);
                t = t.parent;
            }
            return sb.ToString();
        }

        private static void Warn(string message)
        {
            // Only the first failure is logged, because Ensure may be called on every title-screen
            // visit.
            if (_warned) return;
            _warned = true;
            Log.Warn(message + ". The settings are still editable in the config file.");
        }
    }
}
