using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace HtfExpanded
{
    /// <summary>
    /// Places the mod's two stands - the Clover Charm kiosk and the Ascension kiosk - on an island, next to the shop stalls.
    ///
    /// Each stand is an instantiated copy of an anchor stall. The copy's Purchasable is swapped for the mod's own component,
    /// and the copy can be given a different model.
    ///
    /// Called once the island has been built. The shop stalls are waited for, and if none turn up no stand is placed.
    /// </summary>
    public static class Shop
    {
        /// <summary>Name of the Clover Charm stand's object on the island.</summary>
        private const string KioskName = "HTFX_LuckyCharmStand";

        /// <summary>Stalls treated as forming one of the island's shop rows.</summary>
        private const float ClusterRadius = 6f;

        /// <summary>On a client, asks the host for its config, then starts placing the stands on the island.</summary>
        public static void OnIslandStart(Island island)
        {
            // Any exception here is logged rather than thrown, so a failure in the mod never stops
            // the island from starting.
            try
            {
                Cfg.EnsureLoaded();

                // On a client, ask the host for its config before placing anything.
                try
                {
                    // The config request only goes out when a server object exists but is not
                    // initialised as server, which is how a client is told apart; a host never
                    // asks itself. A failing request is swallowed so placement still goes ahead
                    // with the local config.
                    if (Server.Instance != null && !Server.Instance.IsServerInitialized && Player.LocalPlayer != null)
                        Net.SendSyncRequest(Player.LocalPlayer);
                }
                catch { }

                // The null check comes after the sync request, so a client still asks for the host
                // config even when no island was given.
                if (island == null) return;
                // The coroutine runs on the island itself, so it stops when the island is
                // destroyed.
                island.StartCoroutine(PlaceWhenReady(island));
            }
            catch (Exception e) { Log.Ex("Shop.OnIslandStart", e); }
        }

        /// <summary>Shop stalls appear a little after island load - retry briefly for them.</summary>
        private static IEnumerator PlaceWhenReady(Island island)
        {
            // 40 tries at 0.25 s apart gives the 10 seconds the warning below reports.
            const int Tries = 40;   // 10 seconds
            bool told = false;
            Vector3 centre = Vector3.zero;
            float radius = 0f;
            Purchasable[] stalls = null;
            // Each pass waits first, so even a stall list that is ready at once is read 0.25 s
            // after island start.
            for (int attempt = 0; attempt < Tries; attempt++)
            {
                yield return new WaitForSeconds(0.25f);
                // The island can be unloaded while waiting; a destroyed Unity object compares
                // equal to null here.
                if (island == null) yield break;

                Purchasable luckAnchor = null, ascAnchor = null;
                Purchasable luckAlready = null, ascAlready = null;
                bool wantLuck = false, wantAscension = false;
                try
                {
                    // Both wants are worked out again on every pass, so a stand that appears
                    // during the wait, or a config that changes, is honoured on the next try.
                    wantLuck = Cfg.EnableLuckShop && !AlreadyPlaced<LuckPurchasable>(island, out luckAlready);
                    wantAscension = ShouldPlaceAscension(island) && !AlreadyPlaced<AscensionPurchasable>(island, out ascAlready);
                    // The intent line is logged on the first pass only, so forty retries do not
                    // fill the log with it.
                    if (!told)
                    {
                        told = true;
                        StandIntent(island, wantLuck, wantAscension, luckAlready, ascAlready);
                    }
                    // When neither stand is wanted the loop ends before StallsNear runs, so no
                    // scene-wide search is made.
                    if (!wantLuck && !wantAscension) yield break;   // nothing to do - and no stall list wanted, so no map scan

                    stalls = StallsNear(island, out centre, out radius);
                    if (wantLuck) luckAnchor = PickLuckAnchor(stalls, centre);
                    if (wantAscension) ascAnchor = PickAscensionAnchor(stalls, centre);
                }
                catch (Exception e) { Log.Ex("Shop.PlaceWhenReady", e); yield break; }

                // A missing anchor for any wanted stand retries the whole pass, so the two stands
                // are always built in the same pass and never one without the other.
                if ((wantLuck && luckAnchor == null) || (wantAscension && ascAnchor == null)) continue;

                try
                {
                    // stalls is never null here: reaching this line means StallsNear ran on this
                    // pass.
                    Log.Info(Where(island) + ": anchoring on " + stalls.Length + " stall(s) within " + radius.ToString("0")
                             + "m of the island centre " + centre.ToString("0.0")
                             + (wantLuck ? ",  charm off the " + NameOf(luckAnchor) : "")
                             + (wantAscension ? ",  ascension off the " + NameOf(ascAnchor) : "")
                             + "  (after " + (attempt + 1) + " tries)");

                    // The luck stand always takes slot 0, the first gap past its row's end.
                    if (wantLuck) Build<LuckPurchasable>(island, luckAnchor, PlacementFor(luckAnchor, stalls, 0), "Lucky Charm", "luck");
                    if (wantAscension)
                    {
                        // When both stands share one anchor, Ascension takes slot 1 so it does not
                        // land on the spot the luck stand just took; on a different anchor's row
                        // slot 0 is free.
                        int slot = ReferenceEquals(ascAnchor, luckAnchor) ? 1 : 0;
                        Build<AscensionPurchasable>(island, ascAnchor, PlacementFor(ascAnchor, stalls, slot), "Ascension", "ascension");
                    }
                }
                catch (Exception e) { Log.Ex("Shop.Build", e); }
                // A failed build still ends the coroutine, so a build that throws is not retried.
                yield break;
            }
            // Reached only when all 40 tries passed without anchors for every wanted stand. stalls
            // then holds the last pass's list, or null if no pass got far enough to read it.
            Log.Warn("no shop stall turned up on " + Where(island) + " in " + (Tries * 0.25f).ToString("0") + "s, so no stand was placed there  ("
                     + (stalls != null ? stalls.Length + " stall(s) within " + radius.ToString("0") + "m of the centre " + centre.ToString("0.0")
                                       : "no stalls were ever in reach")
                     + ";  " + NearestStall(island) + ")");
        }

        /// <summary>
        /// Whether the Ascension stand belongs on <paramref name="island"/>: it must be enabled and unlocked, and either no island
        /// index is configured or the current island is the configured one.
        /// </summary>
        private static bool ShouldPlaceAscension(Island island)
        {
            // An unlocked but disabled stand, or an enabled but locked one, is never placed. A
            // negative AscensionIslandIndex means every island.
            if (!Cfg.EnableAscension || !Ascension.Unlocked) return false;
            if (Cfg.AscensionIslandIndex < 0) return true;

            // If the island index cannot be read, the stand is left off rather than placed on the
            // wrong island.
            try { return OnlineIslandManager.CurIsland == Cfg.AscensionIslandIndex; }
            catch { return false; }
        }

        /// <summary>True if a stand of this type already sits near <paramref name="island"/>.</summary>
        private static bool AlreadyPlaced<T>(Island island, out Purchasable found) where T : LuckPurchasable
        {
            // The constraint lets T be LuckPurchasable itself, which also matches
            // AscensionPurchasable, as that derives from it; only stands of exactly type T count.
            found = null;
            // Inactive objects are included so a stand built a moment ago, or hidden, still counts
            // and is not built twice.
            T[] all = UnityEngine.Object.FindObjectsByType<T>(FindObjectsInactive.Include);
            // The reach never drops below 50 units, the same floor StallsNear uses.
            float d = Mathf.Max(Island.IslandSize, 50f);
            Vector3 c = island.transform.position;
            for (int i = 0; i < all.Length; i++)
                if (all[i] != null && all[i].GetType() == typeof(T) && (all[i].transform.position - c).sqrMagnitude < d * d)
                {
                    found = all[i];
                    return true;
                }
            return false;
        }

        /// <summary>
        /// Candidates: every Purchasable that is not itself a mod stand, within reach of the island centre.
        /// </summary>
        private static Purchasable[] StallsNear(Island island, out Vector3 centre, out float radius)
        {
            centre = island.transform.position;
            // Never less than 50, whatever Island.IslandSize reads.
            radius = Mathf.Max(Island.IslandSize, 50f);

            Purchasable[] all = UnityEngine.Object.FindObjectsByType<Purchasable>(FindObjectsInactive.Include);
            List<Purchasable> keep = new List<Purchasable>();
            for (int i = 0; i < all.Length; i++)
            {
                Purchasable p = all[i];
                if (p == null) continue;
                // Mod stands are copies of stalls, so without this a placed stand could become the
                // anchor for the next one.
                if (p is LuckPurchasable) continue;   // a mod stand, not an anchor
                // Squared distances skip the square root; the radius is squared to match.
                if ((p.transform.position - centre).sqrMagnitude > radius * radius) continue;
                keep.Add(p);
            }
            return keep.ToArray();
        }

        /// <summary>
        /// Luck stand: prefer a bait stall, then slot, bullet, sharpness and attachment stalls, each picked from its most
        /// populated cluster.
        /// </summary>
        private static Purchasable PickLuckAnchor(Purchasable[] stalls, Vector3 centre)
        {
            // Each type gets its own search over all candidates, so a bait stall anywhere in reach
            // beats a slot stall right at the centre.
            Purchasable best = BestInCluster<BaitPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<SlotPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<BulletPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<SharpnessPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<AttachmentPurchasable>(stalls, centre);
            if (best != null) return best;

            return null;
        }

        /// <summary>Ascension stand: prefer a sharpness stall, then bullet, attachment, slot and bait stalls.</summary>
        private static Purchasable PickAscensionAnchor(Purchasable[] stalls, Vector3 centre)
        {
            Purchasable best = BestInCluster<SharpnessPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<BulletPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<AttachmentPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<SlotPurchasable>(stalls, centre);
            if (best != null) return best;
            best = BestInCluster<BaitPurchasable>(stalls, centre);
            if (best != null) return best;

            return null;
        }

        /// <summary>
        /// Picks the stall of type T with the most other stalls within ClusterRadius; a tie goes to
        /// the one nearest the island centre. Returns null when no T is present.
        /// </summary>
        private static Purchasable BestInCluster<T>(Purchasable[] stalls, Vector3 centre) where T : Purchasable
        {
            Purchasable best = null;
            // Starting at -1 means a lone stall with no neighbours, count 0, still wins over
            // nothing.
            int bestCount = -1;
            float bestDist = float.MaxValue;

            for (int i = 0; i < stalls.Length; i++)
            {
                // A null entry fails the is-check too, so it is skipped here as well.
                if (!(stalls[i] is T)) continue;

                Vector3 p = stalls[i].transform.position;
                int count = 0;
                for (int j = 0; j < stalls.Length; j++)
                {
                    // Neighbours of any type count, so the pick favours the busiest part of the
                    // shop, not just the longest run of one type.
                    if (j == i || stalls[j] == null) continue;
                    if ((stalls[j].transform.position - p).sqrMagnitude < ClusterRadius * ClusterRadius) count++;
                }

                float d = (p - centre).sqrMagnitude;
                if (count > bestCount || (count == bestCount && d < bestDist))
                {
                    bestCount = count;
                    bestDist = d;
                    best = stalls[i];
                }
            }
            return best;
        }

        /// <summary>
        /// One slot past an end of this stall type's own row, whichever end is clear; behind the far end of the row when
        /// neither is.  The configured offset is added on top.
        /// </summary>
        private static Vector3 PlacementFor(Purchasable anchor, Purchasable[] stalls, int slot)
        {
            // The row is taken to run along the anchor's local right axis.
            Vector3 along = anchor.transform.right;
            Vector3 pos = anchor.transform.position;

            List<Vector3> row = new List<Vector3>();
            for (int i = 0; i < stalls.Length; i++)
                if (stalls[i] != null && stalls[i].GetType() == anchor.GetType())
                    row.Add(stalls[i].transform.position);

            // The spacing is worked out from the row before any spot is offered, so a stand lands
            // one stall-width past the row end.
            float gap = MedianNeighbourGap(row);

            float min = float.MaxValue, max = float.MinValue;
            for (int i = 0; i < row.Count; i++)
            {
                // t is each stall's signed distance along the row from the anchor, so min and max
                // give the two row ends as offsets; for example, stalls at -1.5, 0 and 1.5 give
                // min -1.5 and max 1.5.
                float t = Vector3.Dot(row[i] - pos, along);
                if (t < min) min = t;
                if (t > max) max = t;
            }
            // An empty row would leave min at MaxValue and max at MinValue; both ends collapse
            // onto the anchor instead.
            if (row.Count == 0) min = max = 0f;

            // Slot n sits n+1 gaps past the end: with max 1.5 and gap 1.5, slot 0 lands at 3.0 and
            // slot 1 at 4.5.
            Vector3 atEnd  = pos + along * (max + gap * (slot + 1));
            Vector3 atStart = pos + along * (min - gap * (slot + 1));

            // Alternate which end gets used first, so two stands still split the row head-on
            // whenever both of its ends are free.
            if (slot % 2 == 1) { Vector3 t = atEnd; atEnd = atStart; atStart = t; }

            // A spot counts as clear when no stall is within most of a row gap of it.
            float clearance = gap * 0.7f;
            // The end spots are tested against every stall, not just this row, so a spot on top of
            // another shop's stall is passed over.
            if (IsClear(atEnd, stalls, clearance)) return atEnd + Nudge(anchor);
            if (IsClear(atStart, stalls, clearance)) return atStart + Nudge(anchor);

            // When neither end is clear, the fallback is one gap behind the anchor and one gap
            // past the far end, and it is not checked for clearance.
            Vector3 behind = pos + anchor.transform.forward * gap + along * (max + gap);
            return behind + Nudge(anchor);
        }

        /// <summary>Typical spacing between neighbouring stalls of this type; 0.75 when that cannot be worked out.</summary>
        private static float MedianNeighbourGap(List<Vector3> row)
        {
            // With fewer than two stalls there is no neighbour to measure, hence the 0.75 default.
            if (row.Count < 2) return 0.75f;

            List<float> gaps = new List<float>();
            for (int i = 0; i < row.Count; i++)
            {
                float best = float.MaxValue;
                for (int j = 0; j < row.Count; j++)
                {
                    if (i == j) continue;
                    float d = Vector3.Distance(row[i], row[j]);
                    if (d < best) best = d;
                }
                // Each stall contributes the distance to its nearest neighbour; the median of
                // those ignores one odd outlier.
                if (best < float.MaxValue) gaps.Add(best);
            }
            if (gaps.Count == 0) return 0.75f;

            gaps.Sort();
            // For an even count this takes the upper middle value. The clamp to 0.3–2 stops
            // stacked stalls giving a zero gap and scattered stalls giving a huge one.
            return Mathf.Clamp(gaps[gaps.Count / 2], 0.3f, 2f);
        }

        /// <summary>True if no stall is within <paramref name="clearance"/> of the point.</summary>
        private static bool IsClear(Vector3 spot, Purchasable[] stalls, float clearance)
        {
            float c2 = clearance * clearance;
            for (int i = 0; i < stalls.Length; i++)
                if (stalls[i] != null && (stalls[i].transform.position - spot).sqrMagnitude < c2) return false;
            return true;
        }

        /// <summary>The configured offset, along the anchor's right and forward.</summary>
        private static Vector3 Nudge(Purchasable anchor)
        {
            // The offset is added to whichever spot was chosen, including the fallback behind the
            // row.
            return anchor.transform.right * Cfg.KioskOffsetRight
                 + anchor.transform.forward * Cfg.KioskOffsetForward;
        }

        /// <summary>
        /// Instantiates a copy of the anchor stall. The original GameObject is switched off for the duration, so the copy
        /// starts inactive.  The copy is placed on the saved spot when there is one, its Purchasable is replaced by
        /// <typeparamref name="T"/>, and it is given the configured model.
        /// </summary>
        private static void Build<T>(Island island, Purchasable anchor, Vector3 position, string label, string spotKind) where T : LuckPurchasable
        {
            // With no saved spot the stand goes where the anchor row says.
            int islandIndex = Spots.CurrentIsland;
            // For falls back to the mod's built-in default, so hasSpot can be true with no spot
            // file at all.
            Spot recorded = Spots.For(spotKind, islandIndex);
            bool hasSpot = recorded != null;
            bool builtIn = hasSpot && Spots.IsBuiltIn(spotKind, islandIndex);

            string ground;
            // A saved spot replaces the row position entirely; only its height is then adjusted to
            // the ground.
            if (hasSpot) position = GroundAt(recorded.Position, label, out ground);
            else ground = "no saved spot for this island, so the stand is where the shop row ends";

            GameObject source = anchor.gameObject;
            bool wasActive = source.activeSelf;
            GameObject go = null;
            try
            {
                // Cloning an inactive source yields an inactive copy, so the copy's Awake and
                // OnEnable do not run while it still carries the stall's own Purchasable. The
                // finally block makes sure the real stall comes back on even when Instantiate
                // throws.
                source.SetActive(false);
                go = UnityEngine.Object.Instantiate(source, source.transform.parent);
            }
            finally { source.SetActive(wasActive); }

            if (go == null) return;

            go.name = "HTFX_" + typeof(T).Name;
            // A spot keeps only its yaw, so a saved stand always stands upright whatever the
            // anchor's tilt.
            go.transform.SetPositionAndRotation(position,
                hasSpot ? Quaternion.Euler(0f, recorded.Yaw, 0f) : source.transform.rotation);
            go.transform.localScale = source.transform.localScale;

            Purchasable srcPur = go.GetComponent<Purchasable>();
            Collider col = null; Transform drop = null; GameObject[] models = null;
            if (srcPur != null)
            {
                // The collider, drop point and models are read from the stall's Purchasable before
                // it is destroyed, because they are lost with it.
                LuckPurchasable.EnsureFieldsFrom(srcPur, out col, out drop, out models);
                // DestroyImmediate, not Destroy, so the old component is gone before the new one
                // is added and GetComponent cannot find both.
                UnityEngine.Object.DestroyImmediate(srcPur);
            }

            string model = typeof(T) == typeof(AscensionPurchasable) ? Cfg.AscensionStandModel : Cfg.LuckStandModel;
            GameObject[] shown = StandModel.Apply(go, model, col);
            // With no replacement model, the stall's own models stay, and those are what get
            // outlined.
            if (shown != null) models = shown;

            // A replaced model can be taller than the stall it was cloned from, so the drop point and the collider are
            // lifted by the model's scaled top.
            if (shown != null)
            {
                try
                {
                    float top = StandModel.ModelTop(model);
                    if (top > 0f)
                    {
                        // For example, a model top of 2 at scale 1.5 makes grew 3, so the drop
                        // point sits 3 above StandModelHeight and a box collider is centred 1.5
                        // above it, at least 3 tall.
                        float grew = Cfg.StandModelScale * top;

                        if (drop != null) drop.position = go.transform.TransformPoint(new Vector3(0f, Cfg.StandModelHeight + grew, 0f));

                        if (col != null)
                        {
                            float half = grew * 0.5f;

                            // Box and capsule only; any other collider is left where the prefab put it.
                            BoxCollider box = col as BoxCollider;
                            if (box != null)
                            {
                                box.center = new Vector3(box.center.x, Cfg.StandModelHeight + half, box.center.z);
                                // Max keeps a collider that was already taller than the model from
                                // being shrunk.
                                box.size = new Vector3(box.size.x, Mathf.Max(box.size.y, grew), box.size.z);
                            }
                            else
                            {
                                CapsuleCollider capsule = col as CapsuleCollider;
                                if (capsule != null)
                                {
                                    capsule.center = new Vector3(capsule.center.x, Cfg.StandModelHeight + half, capsule.center.z);
                                    capsule.height = Mathf.Max(capsule.height, grew);
                                }
                            }
                        }
                    }
                }
                catch (Exception e) { Log.Ex("Shop.LiftInteraction", e); }
            }

            // The new component is added while the object is still inactive and the object is
            // switched on before Configure runs, so Configure sees an active object.
            T placed = go.AddComponent<T>();
            go.SetActive(true);
            placed.Configure(col, drop, models);

            string how = shown != null
                ? "wearing the '" + model + "' model"
                : "looking like the " + source.name + " it was cloned from";

            int hlParts = models == null ? 0 : models.Length;
            string hl = !Cfg.HighlightModStands
                ? "no outline (HighlightModStands=false)"
                : hlParts == 0 ? "NOTHING TO OUTLINE - the stall had no models listed, so it will not stand out"
                : hlParts + " part(s) outlined";

            Vector3 placedAt = go.transform.position;
            Log.Info("placed the " + label + " stand " + how + ", " + hl + ", "
                     + (!hasSpot ? "at the end of the " + source.name + " row"
                        : builtIn ? "at the position that ships with the mod"
                        : "at your saved spot")
                     + "  world position " + placedAt.ToString("0.0")
                     + "  (" + Vector3.Distance(placedAt, island.transform.position).ToString("0.0") + "m from the centre of " + Where(island) + ")");
            // The second line states where the spot came from and which heights were in play, so a
            // floating or sunken stand can be traced.
            Log.Info("  " + label + " spot: island " + islandIndex
                     + (hasSpot ? " (" + (builtIn ? "shipped with the mod" : "saved by you") + ")" : " (none, so automatic placement)")
                     + ",  spot height " + (hasSpot ? recorded.Position.y.ToString("0.00") : "-")
                     + " -> placed at y " + placedAt.y.ToString("0.00")
                     + ",  " + ground
                     + (ReferenceEquals(Island.CurIsland, island) ? "" : "   NOTE: this is not the game's current island"));
        }

        /// <summary>
        /// Lands the stand on whatever is actually there, rather than trusting the height the spot file was written at.
        ///
        /// The highest solid surface under the spot is used, leaving out players, items and anything above head height.
        /// The result is described in <paramref name="ground"/> for the log.
        /// </summary>
        private static Vector3 GroundAt(Vector3 position, string label, out string ground)
        {
            ground = "ground snap was not attempted";

            try
            {
                Cfg.EnsureLoaded();
                if (!Cfg.StandGroundSnap)
                {
                    ground = "ground snap is off (StandGroundSnap=false), so the spot's own height was used";
                    return position;
                }

                // Both reaches are at least 1. down counts from the raised origin, so it covers
                // the lift as well; for example, up 2 and down 5 casts 7 from 2 above the spot,
                // reaching 5 below it.
                float up = Mathf.Max(1f, Cfg.StandGroundSnapUp);
                float down = up + Mathf.Max(1f, Cfg.StandGroundSnapDown);

                // From above, because the spot's recorded height can be out both ways.
                Vector3 origin = position + Vector3.up * up;
                string window = "looked " + up.ToString("0.#") + "m above and " + down.ToString("0.#")
                              + "m below the spot (StandGroundSnapUp / StandGroundSnapDown)";

                // Trigger colliders are ignored, and every layer is hit.
                RaycastHit[] hits = Physics.RaycastAll(origin, Vector3.down, down, ~0, QueryTriggerInteraction.Ignore);
                if (hits == null || hits.Length == 0)
                {
                    ground = "nothing solid under the spot at all, " + window + ", so it kept the height you saved";
                    Log.Info("nothing solid under the " + label + " spot, leaving it at the height you saved");
                    return position;
                }

                bool found = false;
                float top = 0f;
                string topName = "?";
                int players = 0, above = 0;
                for (int i = 0; i < hits.Length; i++)
                {
                    Collider col = hits[i].collider;
                    if (col == null) continue;

                    // Players and placed items are solid, and one of them under the spot would otherwise drag the stand up
                    // onto it.
                    if (col.GetComponentInParent<Player>() != null) { players++; continue; }
                    // Items are counted together with players, which is why the log speaks of
                    // player/item hits.
                    if (col.GetComponentInParent<Item>() != null) { players++; continue; }

                    float y = hits[i].point.y;
                    // A surface more than 0.75 above the spot, such as a roof or branch, is
                    // skipped, so the snap can rise at most 0.75.
                    if (y > position.y + 0.75f) { above++; continue; }

                    // The highest remaining surface wins, so a stand over a floor laid on terrain
                    // lands on the floor.
                    if (!found || y > top)
                    {
                        top = y;
                        found = true;
                        topName = "'" + col.name + "' (" + col.GetType().Name + ")";
                    }
                }

                if (!found)
                {
                    ground = "nothing to stand on under the spot: " + hits.Length + " hit(s), of which " + players + " belonged to a player or an item and "
                           + above + " were above head height;  " + window;
                    Log.Info("nothing to stand on under the " + label + " spot, leaving it as saved");
                    return position;
                }

                // A positive drop means the stand went down; a negative one means it was lifted,
                // up to 0.75.
                float drop = position.y - top;
                if (Mathf.Abs(drop) > 0.01f)
                    Log.Info("dropped the " + label + " stand " + drop.ToString("0.00") + "m onto the ground");

                ground = "landed on " + topName + " at y " + top.ToString("0.00") + "  (" + hits.Length + " hit(s): "
                       + players + " player/item, " + above + " above head height;  " + window + ")";
                // Only the height changes; x and z stay as saved.
                return new Vector3(position.x, top, position.z);
            }
            catch (Exception e)
            {
                ground = "the ground snap threw - see the error above";
                Log.Ex("Shop.GroundAt", e);
                return position;
            }
        }

        /// <summary>The island index the game gives this island, for the log.</summary>
        private static int IslandIndex()
        {
            // -1 stands for an index that could not be read.
            try { return OnlineIslandManager.CurIsland; }
            catch { return -1; }
        }

        /// <summary>
        /// The island the placement hook was given, said plainly, noting when it is not the game's current island.
        /// </summary>
        private static string Where(Island island)
        {
            if (island == null) return "no island";

            string name = "island " + IslandIndex();
            try
            {
                // Island.CurIsland is compared by reference, which tells a hook fired for a
                // different island apart from the current one.
                if (!ReferenceEquals(Island.CurIsland, island))
                    name += " (NOT the island the placement hook was given, which sits at "
                          + island.transform.position.ToString("0.0") + ")";
            }
            catch { }
            return name;
        }

        private static string NameOf(Purchasable p)
        {
            return p == null ? "nothing" : p.GetType().Name + " at " + p.transform.position.ToString("0.0");
        }

        /// <summary>How far the nearest shop stall is from the island centre - for a log that says what went wrong.</summary>
        private static string NearestStall(Island island)
        {
            try
            {
                Purchasable[] all = UnityEngine.Object.FindObjectsByType<Purchasable>(FindObjectsInactive.Include);
                Vector3 c = island.transform.position;
                float best = float.MaxValue;
                Purchasable near = null;
                for (int i = 0; i < all.Length; i++)
                {
                    Purchasable p = all[i];
                    // Mod stands are skipped, so the message speaks only of the game's own stalls.
                    if (p == null || p is LuckPurchasable) continue;

                    float d = Vector3.Distance(p.transform.position, c);
                    if (d < best) { best = d; near = p; }
                }

                return near == null
                    ? "no shop stall of any kind is loaded"
                    : "the nearest stall is a " + near.GetType().Name + ", " + best.ToString("0") + "m from the island centre";
            }
            catch { return "the stalls could not be read"; }
        }

        /// <summary>The one-line answer to "is the stand there?", with the reason when it is not.</summary>
        private static void StandIntent(Island island, bool wantLuck, bool wantAscension,
                                        Purchasable luckAlready, Purchasable ascAlready)
        {
            // The last plain "not placing" covers a luck stand that is wanted but was never
            // checked for being present.
            string luck = wantLuck ? "placing"
                        : !Cfg.EnableLuckShop ? "not placing (EnableLuckShop=false)"
                        : luckAlready != null ? "not placing, one is already standing there (" + NameOf(luckAlready) + ")"
                        : "not placing";

            string asc = wantAscension ? "placing"
                       : !Cfg.EnableAscension ? "not placing (EnableAscension=false)"
                       : !Ascension.Unlocked ? "not placing (locked until the game is finished)"
                       : ascAlready != null ? "not placing, one is already standing there (" + NameOf(ascAlready) + ")"
                       : "not placing (AscensionIslandIndex=" + Cfg.AscensionIslandIndex + ", and this is island " + IslandIndex() + ")";

            Log.Info("stands for " + Where(island) + ":  Lucky Charm " + luck + ",  Ascension " + asc);
        }

        /// <summary>
        /// Called from the debug menu: destroys every placed stand and builds them again on the loaded island.
        /// </summary>
        public static void Replace()
        {
            try
            {
                LuckPurchasable[] existing = UnityEngine.Object.FindObjectsByType<LuckPurchasable>(FindObjectsInactive.Include);
                int removed = 0;
                if (existing != null)
                {
                    foreach (LuckPurchasable p in existing)
                        if (p != null)
                        {
                            // Destroy only takes effect at the end of the frame; switching off
                            // first hides the stand at once. It is still found by the
                            // include-inactive search until then, so AlreadyPlaced could see it on
                            // a same-frame check, but placement waits 0.25 s first.
                            p.gameObject.SetActive(false);
                            UnityEngine.Object.Destroy(p.gameObject);
                            removed++;
                        }
                }

                // The first Island found is used; with several loaded, which one is not fixed.
                Island island = UnityEngine.Object.FindAnyObjectByType<Island>();
                if (island == null)
                {
                    Log.Warn("no island loaded, so there is nowhere to put a stand");
                    return;
                }

                Log.Info("rebuilding the mod stands (" + removed + " removed) for " + Where(island));
                // Runs the same path as island start, including the client config request.
                OnIslandStart(island);
            }
            catch (Exception e) { Log.Ex("Shop.Replace", e); }
        }
    }
}
