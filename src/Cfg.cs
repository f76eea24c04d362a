/* Cfg - reads and writes HowToFishExpanded.cfg.

   The file lives in persistentDataPath, so it survives reinstalling the plugin.
   It is written the first time the mod runs, so nothing has to be edited to get
   working behaviour, but every knob that could plausibly be wrong is in there. */

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace HtfExpanded
{
    public static class Cfg
    {
        /// <summary>
        /// Key lookups ignore case, so "hookcount=3" in the file sets HookCount; a key written
        /// twice keeps its last value.
        /// </summary>
        static readonly Dictionary<string, string> _v = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static bool _loaded;

        public static string Dir { get { return Application.persistentDataPath; } }
        public static string Path { get { return Dir + "/HowToFishExpanded.cfg"; } }

        /* A file written under any other version is backed up, upgraded and rewritten. Ordinary
         * new settings do not need a bump: a key the file does not mention already takes its
         * built-in default. */
        public const int Version = 33;

        /* Keys whose shipped DEFAULT changed, per version. A plain KEY always takes the new
         * default when it is stepped over. KEY=value names the old default: the key is stepped
         * forward only if the file still holds that value; anything else is a deliberate choice
         * and is kept.
         *
         * A key can appear under several versions. Every step between the file's version and
         * this one is applied. */
        static readonly Dictionary<int, string[]> _defaultsChangedIn = new Dictionary<int, string[]>
        {
            { 6, new[] { "ExtraGunTiers", "ExtraMeleeTiers", "GunDamageGrowth" } },
            { 8, new[] { "VariantsFromBirds" } },
            { 14, new[] { "AscensionCostGrowth", "AscensionHpGrowth", "AscensionValueGrowth", "AscensionLuckBonus" } },
            { 18, new[] { "LuckMaxLevel", "LuckCostGrowth" } },
            { 19, new[] { "LuckMaxLevel", "LuckBaseCost" } },
            { 20, new[] { "LuckCostGrowth" } },
            { 22, new[] { "LuckMaxLevel", "LuckCurveKnee" } },
            { 26, new[] { "BackpackKey" } },
            { 29, new[] { "HookSpread" } },
            /* The cube-root default understated the Mythic, and the ceiling topped out at 2.75x. */
            { 30, new[] { "FishScaleExponent=0.3333", "FishScaleMax=2.75", "ScaleBossFish=False" } },
            /* Extra hooks used to default on, at 2 hooks. */
            { 31, new[] { "EnableExtraHooks=True", "HookCount=2" } },
        };

        #region values - defaults

        // =====================================================================
        // Settable from HowToFishExpanded.cfg
        // =====================================================================

        /* Gun feeling: these decide how far the existing weapons carry before the new tiers
         * take over, so getting them wrong makes the upgrades feel like a jump instead. */

        public static int   ExtraGunTiers = -1;        // tiers added on top of the shipped ones; -1 = as many as fit
        public static int   ExtraMeleeTiers = -1;      // -1 = as many as fit
        public static float GunDamageGrowth  = 1.25f;  // upper bound on the growth rate; the fit usually determines it instead
        /* Price ratio between consecutive tiers. */
        public static float GunCostGrowth    = 1.25f;
        public static int   GunMinTierCost   = 750;    // never let a new tier be cheaper than this
        /* Ceilings the last tier is solved to reach. */
        public static int   GunDamageCeiling = 1000000000;
        public static int   GunCostCeiling = 1000000000;

        public static bool  UnlockShopCap = true;

        // -- Variants - hover text, kill feed and stand prompt
        public static bool  EnableVariants = true;
        public static bool  UseColors = true;          // colour the variant prefix in the UI
        public static float VariantChanceMulti = 1f;   // global multiplier on every variant's roll chance
        public static bool  VariantsFromDynamite = false;  // dynamite spawns fish too: usually a bad idea
        public static bool  VariantsFromBirds = true;      // gulls and other birds roll too
        public static bool  VariantsForFixedWeightCreatures = true;
        public static bool  VariantsFromBosses = false;
        public static int   SpawnLogCount = 200;       // first N spawns to log

        /* First N name lookups to log, to check the variant prefix reaches the UI. */
        public static int   NameLogCount = 60;

        /* Fraction of catches that stay unvaried once luck is maxed. */
        public static float OrdinaryChanceAtMaxLuck = 0.05f;

        // -- Mutations - a second, independent trait on a fish: what it IS, not how big it is
        public static bool  EnableMutations = true;

        /* Zero-luck chance a fish carries any mutation. Kept well under the variant chance so a
         * mutation stays the exception, and scaled by the same luck the variant tiers are. */
        public static float MutationChanceBase = 0.05f;

        // -- Pickups - novelty non-fish catches (Lucky Coin, Catalyst, Message in a Bottle, ...)
        public static bool  EnablePickups = true;
        /* Zero-luck chance a catch is a pickup at all, before the per-pickup exclusions and the
         * luck scaling. Deliberately much rarer than variants or mutations. */
        public static float PickupChanceBase = 0.012f;
        public static bool  EnablePickupModels = true;

        // -- Luck shop
        /* Buys luck levels 1..LuckMaxLevel with a charm whose price grows each time it is bought. */
        public static bool  EnableLuckShop = true;
        public static int   LuckBaseCost = 250;
        public static float LuckCostGrowth = 1.05f;
        public static int LuckMaxLevel = 125;

        /* Below the knee each tier slides from its zero-luck chance to its max-luck chance;
         * above it the odds climb the ladder towards the rarest tier. */
        public static int LuckCurveKnee = 50;

        /* The rarest tier's share at LuckMaxLevel. */
        public static float LuckTopShare = 0.999f;

        /* Price multiplier from LuckCostEarlyLevels onwards. */
        public static float LuckCostLateMultiplier = 5f;
        /* Number of cheap early levels before the late multiplier kicks in. */
        public static int LuckCostEarlyLevels = 10;
        /* The price doubles every this many levels, on top of the per-level growth.
         * Zero disables it. */
        public static int LuckCostStepInterval = 25;

        public static float LuckBaseWeightBonus = 0.01f; // +this per luck level on ordinary catches
        public static float KioskOffsetRight = 0f;     // extra nudge if the automatic spot looks off
        public static float KioskOffsetForward = 0f;
        public static bool  HighlightModStands = true; // outline the mod's stands so they stand out

        // -- Ascension: the original game's new game+. A stand unlocks after the story
        //    completes, buys one tier at a time, and each tier multiplies every creature's
        //    health and is paid for by extra fish value and free luck levels.
        public static bool  EnableAscension = true;
        /// <summary>
        /// Cost of tier N = Base * Growth^N. With 250000 and 1.43, tier 25 costs 250000 * 1.43^25,
        /// which is about 1.9 billion, just under the 32-bit money limit.
        /// </summary>
        public static int   AscensionBaseCost = 250_000;     // tier N costs Base * CostGrowth^N
        public static float AscensionCostGrowth = 1.43f;

        public static float AscensionHpGrowth = 1.45f;  // creature health x this^tier
        public static float AscensionValueGrowth = 1.25f; // fish value x this^tier
        public static int   AscensionLuckBonus = 4;      // free luck levels per tier, capped by LuckMaxLevel
        public static int   AscensionMaxLevel = 25;
        public static int   AscensionIslandIndex = 0;     // which island's stand opens; -1 = all of them

        /* Extra ascension = extra inventory slots. The hotbar UI has a fixed slot
         * list and the game uses the shop/item index straight into it, so never more than the
         * slots that exist are offered. Per tier rather than flat so stacking tiers keeps paying. */
        public static bool  EnableAscensionSlots = true;
        public static int   AscensionSlotsPerTier = 1;    // extra slots per ascension tier

        // -- Extra hooks (test). Vanilla allows exactly one fish at a time.
        //    Off by default: it is a test of the mechanism, and each added fish is just
        //    another catch timer rather than a free grab.
        public static bool  EnableExtraHooks = false;
        public static int   HookCount = 1;
        public static int   MaxHookCount = 5;
        public static float HookSpread = 0.45f;           // how far apart extra fish hang, in metres

        // -- Fish size from weight. The game never scales a creature by its weight, so
        //    without this a Mythic Eel is the same size as an ordinary one.
        public static bool  EnableFishScaling = true;
        /// <summary>
        /// A 15x weight gives 15^0.5 ≈ 3.87x at this exponent, against 15^0.333 ≈ 2.47x at the cube
        /// root, before the Min/Max clamp.
        /// </summary>
        public static float FishScaleExponent = 0.5f;     // size = weight ^ exponent; 0.5 rather than 1/3 so a larger Mythic reads as bigger
        public static float FishScaleMin = 0.55f;         // hard limits, whatever the exponent works out to
        public static float FishScaleMax = 5f;
        public static bool  ScaleBossFish = true;

        // -- Fish health bar: a bar above each fish showing its damage taken
        public static bool  EnableFishHealthBars = true;
        public static float FishHealthBarWidth = 1.6f;      // world units across
        public static float FishHealthBarThickness = 0.16f;
        public static float FishHealthBarLift = 0.15f;      // gap between the fish and the bar
        public static float FishHealthBarOpacity = 0.9f;
        public static bool  FishHealthBarOnlyWhenDamaged = false;  // hide the bar until the fish has taken damage

        // -- Storage panel: the mod's own inventory window, with a Trophies tab. The hotbar
        //    cannot grow past nine slots, so the rest of the room lives here.
        public static bool  EnableBackpack = true;
        public static string BackpackKey = "V";

        /* Total room = BackpackSlots + BackpackSlotsPerAscension * ascension tier. */
        public static int   BackpackSlots = 30;
        public static int   BackpackSlotsPerAscension = 5;
        public static int   BackpackMaxSlots = 300;

        // -- Custom stand models. A model is a drop-in file rather than part of the build,
        //    so a missing or broken one must never take the stand itself out with it.
        //    Put the .obj in HowToFishExpanded/models under persistentDataPath and name it below.
        public static bool  EnableCustomStandModels = true;
        public static string LuckStandModel      = "luckstand";
        public static string AscensionStandModel = "ascensionstand";

        public static float StandModelScale = 1f;    // multiplier on the model's size
        public static float StandModelYaw = 0f;      // degrees, about up
        public static float StandModelHeight = 0f;   // extra lift, after the snap below

        /* Keeps the hand-drawn texture crisp. false smooths it. */
        public static bool  ModelPointFilter = true;

        /* Stand positions shipped with the mod, one per island. A spot the player saves
         * always wins over these. */
        public static bool  UseBuiltInStandSpots = true;

        /* A saved spot is where the player was standing when they ran the command, and the
         * game's position sits well above their feet, so a stand placed exactly there floats.
         * This looks down from the saved point and lands the stand on whatever it finds, within
         * the bounds below. If nothing is found the stand stays where it was put. */
        public static float StandGroundSnapUp = 3f;
        public static float StandGroundSnapDown = 12f;

        public static bool  StandGroundSnap = true;  // look below the saved point and land on the ground

        /* Strips the glow and scrolling from materials copied off the stall the stand replaced. */
        public static bool  StandModelPlainMaterial = true;

        // =====================================================================

        /* Money is a 32-bit number, so the best catch in the game can land
         * past the limit and wrap the balance negative. Every price then fails its
         * own affordability check and nothing can be bought.
         *
         * When on, an add that would take the balance past the limit is clipped to it,
         * and a balance that has already wrapped is put back to the ceiling. */
        public static bool  PreventMoneyOverflow = true;

        /* 0 = no cap. Non zero clips every new fish's worth at this, and repairs an existing
         * fish whose worth has already been pushed past it. */
        public static int   MaxItemWorth = 0;

        /* The kill score popup counts the stored score up at a fixed rate, so the on screen time
         * is proportional to the score, and big catches outlast the hit cadence - kills stack up
         * behind it and the display falls further behind the count.
         *
         * The speed is divided by max(score / reference, 1), which changes only how long that
         * count takes: a score at or under the reference keeps exactly the vanilla timing. */
        public static bool  CapKillScoreAnimation = true;
        /// <summary>
        /// Worked example: a score of 2000 against the 500 reference divides the speed by 4, while
        /// a score of 300 divides it by max(0.6, 1) = 1 and keeps the vanilla speed.
        /// </summary>
        public static float KillScoreAnimationReference = 500f;

        // -- Catch stats and trophies. Records every fish caught - species, variant tier,
        //    weight and value - into a per-save and a lifetime ledger, with a "new best" toast.
        public static bool  EnableCatchStats = true;
        public static float CatchToastDuration = 3f;
        public static string TrophiesMenuKey = "F2";     // opens the same debug overlay, on the Trophies tab

        // -- Debug menu: in-game overlay with live stats and money / luck / weight / tier buttons
        public static bool  EnableDebugMenu = false;   /* Off by default because it can hand out money and luck. Turn on to use it. */
        public static string DebugMenuKey = "F1";      /* Any key name Unity's input system understands: F1, F2, Insert, Backquote, ... */

        #endregion

        /* ----------------------------------------------------------------- load */

        public static void EnsureLoaded()
        {
            // The flag is set before any read, so a call made while loading, or after a failed
            // load, returns at once; a load that throws is never retried and the field defaults
            // stay in force.
            if (_loaded) return;
            _loaded = true;
            try
            {
                if (File.Exists(Path))
                {
                    foreach (var ln in File.ReadAllLines(Path))
                    {
                        var s = ln.Trim();
                        // Blank lines and lines starting with '#' or ';' are skipped, which is how
                        // the comment lines Write emits are read back as nothing.
                        if (s.Length == 0 || s[0] == '#' || s[0] == ';') continue;
                        int eq = s.IndexOf('=');
                        // A line with no '=' or with '=' first has no key and is dropped. Only the
                        // first '=' splits, so a value may itself contain '='.
                        if (eq <= 0) continue;
                        _v[s.Substring(0, eq).Trim()] = s.Substring(eq + 1).Trim();
                    }

                    /* Anything written before the version marker existed counts as 1. */
                    int fromVersion = I("ConfigVersion", 1);
                    // A file from a newer version also lands here: it is backed up and rewritten
                    // at this Version, but no keys are reset.
                    if (fromVersion != Version)
                    {
                        /* The old file is copied aside, replacing an earlier backup from the
                         * same version. */
                        var backup = Path + ".v" + fromVersion + ".bak";
                        try
                        {
                            // File.Copy without overwrite throws if the target exists, so the
                            // older backup of the same version is deleted first. A failed backup
                            // is ignored, so the upgrade still goes ahead.
                            if (File.Exists(backup)) File.Delete(backup);
                            File.Copy(Path, backup);
                        }
                        catch { }

                        /* Only steps between the file's version and this one apply. Coming back
                         * down keeps whatever the file says. */
                        var unmarked = new List<string>();
                        var keptOwn = new List<string>();
                        // Only a file older than Version has keys reset; a downgrade skips the
                        // loop and keeps every value.
                        if (fromVersion < Version)
                        foreach (var kv in _defaultsChangedIn)
                        {
                            int atIn = kv.Key;
                            // A step applies when fromVersion < step <= Version. A file at version
                            // 18 picks up the steps from 19, 20, 22, 26, 29, 30 and 31, so
                            // LuckMaxLevel is handled twice: the first step removes it, and the
                            // second finds it missing and skips it.
                            if (atIn <= fromVersion || atIn > Version) continue;

                            foreach (string spec in kv.Value)
                            {
                                /* KEY=value names the old default; a plain KEY always takes
                                 * the new one. */
                                int at = spec.IndexOf('=');
                                string key = at < 0 ? spec : spec.Substring(0, at);
                                string wasDefault = at < 0 ? null : spec.Substring(at + 1);

                                string have;
                                // A key already removed by an earlier step, or never in the file,
                                // is skipped and is reported in neither list.
                                if (!_v.TryGetValue(key, out have)) continue;   // not touched - Apply() takes the new default

                                /* Compared as numbers where they parse, so "0.3333" and "0.33330000"
                                 * are the same value. */
                                if (wasDefault == null || SameValue(have, wasDefault))
                                {
                                    // Removing the key, not overwriting it, lets Apply fall back
                                    // to the field initializer, which holds the new shipped
                                    // default.
                                    _v.Remove(key);
                                    unmarked.Add(key);
                                }
                                else
                                {
                                    /* They had moved on from the shipped value. Keep it, but say so. */
                                    keptOwn.Add(key);
                                }
                            }
                        }

                        // Apply must run before Write, or the file would be written back from the
                        // field defaults and every kept value would be lost.
                        Apply();                                    /* keys removed above take the built-in default */
                        Variants.NormaliseTargets();

                        // Write rebuilds the file from the fields, so keys Write does not emit,
                        // including unknown ones and any that only LoadOverrides reads, are
                        // dropped from the new file unless the WriteDefaults calls put them back.
                        Write();

                        // Worked example: with unmarked = {A, B} and keptOwn = {C}, the message
                        // reads "... except A, B which took the new defaults. Shipped defaults
                        // also moved for C but you had changed it, so your value was kept. ..."
                        Log.Info("config upgraded from version " + fromVersion + " to " + Version + ", your settings kept"
                                 + (unmarked.Count == 0 ? "" : " except " + string.Join(", ", unmarked.ToArray()) + " which took the new default"
                                                        + (unmarked.Count == 1 ? "" : "s"))
                                 + (keptOwn.Count == 0 ? "" : ". Shipped defaults also moved for " + string.Join(", ", keptOwn.ToArray())
                                                        + " but you had changed " + (keptOwn.Count == 1 ? "it" : "them")
                                                        + ", so your value" + (keptOwn.Count == 1 ? " was" : "s were") + " kept")
                                 + ". Old file kept as " + System.IO.Path.GetFileName(backup));
                    }
                    else
                    {
                        // A file already at Version is read as it stands and not rewritten, so a
                        // hand-edited layout and any keys it adds survive.
                        Apply();
                        Log.Info("config loaded from " + Path);
                    }
                }
                else
                {
                    // With no file, Apply never runs, so every field keeps its initializer and
                    // that is what Write stores.
                    Variants.NormaliseTargets();
                    Write();
                    Log.Info("wrote default config to " + Path);
                }
            }
            catch (Exception e) { Log.Ex("Cfg.EnsureLoaded", e); }
        }

        /* typed readers */
        static int I(string k, int d)
        {
            string s;
            int r;
            return _v.TryGetValue(k, out s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out r) ? r : d;
        }
        static float F(string k, float d)
        {
            string s;
            float r;
            // Parsing uses the invariant culture, so "0.5" is read the same whatever the system
            // locale, and "0,5" falls back to the default. Write formats floats the same way so
            // the file round-trips.
            return _v.TryGetValue(k, out s) && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out r) ? r : d;
        }
        static string S(string k, string d)
        {
            string s;
            // An empty or whitespace-only value counts as missing, so "BackpackKey=" keeps the
            // default key instead of binding nothing.
            return _v.TryGetValue(k, out s) && s.Trim().Length > 0 ? s.Trim() : d;
        }
        static bool B(string k, bool d)
        {
            string s;
            if (_v.TryGetValue(k, out s))
            {
                // Only true/1/yes and false/0/no are recognised, in any case. Anything else, such
                // as "on", keeps the default rather than turning the option off.
                s = s.Trim().ToLowerInvariant();
                if (s == "true" || s == "1" || s == "yes") return true;
                if (s == "false" || s == "0" || s == "no") return false;
            }
            return d;
        }

        /* Compare a key's current value with what it SHIPPED with. Numbers are compared as
         * numbers, since the same value can be written differently - ".3333" against "0.33330" -
         * and anything else is compared as text, ignoring case. */
        static bool SameValue(string have, string wasDefault)
        {
            // A null on either side never matches, so a plain KEY spec (null old default) never
            // reaches this comparison.
            if (have == null || wasDefault == null) return false;
            have = have.Trim();
            wasDefault = wasDefault.Trim();

            float a, b;
            if (float.TryParse(have, NumberStyles.Float, CultureInfo.InvariantCulture, out a) &&
                float.TryParse(wasDefault, NumberStyles.Float, CultureInfo.InvariantCulture, out b))
                return Math.Abs(a - b) <= 1e-6f * Math.Max(1f, Math.Abs(b));

            // When either side is not a number, the text is compared ignoring case, so a stored
            // "false" matches the old default "False".
            return String.Equals(have, wasDefault, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each value falls back to the current field value, so a key missing from the file keeps
        /// whatever the field held, which is the initializer on first load.
        /// </summary>
        static void Apply()
        {
            /* clamp everything so a typo cannot produce negative prices or a stopped-dead climb */
            /* -1 means as many as fit; anything else is a real count */
            ExtraGunTiers = Mathf.Clamp(I("ExtraGunTiers", ExtraGunTiers), -1, 255);
            ExtraMeleeTiers = Mathf.Clamp(I("ExtraMeleeTiers", ExtraMeleeTiers), -1, 255);
            GunDamageGrowth      = Mathf.Clamp(F("GunDamageGrowth", GunDamageGrowth), 1f, 3f);
            GunCostGrowth        = Mathf.Clamp(F("GunCostGrowth", GunCostGrowth), 1.01f, 3f);
            GunMinTierCost       = Mathf.Max(1, I("GunMinTierCost", GunMinTierCost));
            // The ceilings stop below int.MaxValue (about 2.147 billion), which leaves headroom
            // under the 32-bit limit.
            GunDamageCeiling = Mathf.Clamp(I("GunDamageCeiling", GunDamageCeiling), 1000, 2000000000);
            GunCostCeiling = Mathf.Clamp(I("GunCostCeiling", GunCostCeiling), 1000, 2000000000);
            UnlockShopCap        = B("UnlockShopCap", UnlockShopCap);

            EnableVariants       = B("EnableVariants", EnableVariants);
            UseColors            = B("UseColors", UseColors);
            VariantChanceMulti   = Mathf.Clamp(F("VariantChanceMulti", VariantChanceMulti), 0f, 25f);
            VariantsFromDynamite = B("VariantsFromDynamite", VariantsFromDynamite);
            VariantsFromBirds    = B("VariantsFromBirds", VariantsFromBirds);
            VariantsForFixedWeightCreatures = B("VariantsForFixedWeightCreatures", VariantsForFixedWeightCreatures);
            VariantsFromBosses   = B("VariantsFromBosses", VariantsFromBosses);
            SpawnLogCount        = Mathf.Clamp(I("SpawnLogCount", SpawnLogCount), 0, 5000);
            NameLogCount         = Mathf.Clamp(I("NameLogCount", NameLogCount), 0, 5000);
            OrdinaryChanceAtMaxLuck = Mathf.Clamp(F("OrdinaryChanceAtMaxLuck", OrdinaryChanceAtMaxLuck), 0.001f, 1f);

            EnableMutations      = B("EnableMutations", EnableMutations);
            MutationChanceBase   = Mathf.Clamp(F("MutationChanceBase", MutationChanceBase), 0f, 1f);

            EnablePickups        = B("EnablePickups", EnablePickups);
            PickupChanceBase     = Mathf.Clamp(F("PickupChanceBase", PickupChanceBase), 0f, 1f);
            EnablePickupModels   = B("EnablePickupModels", EnablePickupModels);

            EnableCustomStandModels = B("EnableCustomStandModels", EnableCustomStandModels);
            LuckStandModel          = S("LuckStandModel", LuckStandModel);
            AscensionStandModel     = S("AscensionStandModel", AscensionStandModel);
            StandModelScale         = Mathf.Clamp(F("StandModelScale", StandModelScale), 0.001f, 1000f);
            // Yaw is taken as given with no clamp, so 450 and 90 both reach the consumer
            // unchanged.
            StandModelYaw           = F("StandModelYaw", StandModelYaw);  // every angle is meaningful, so no wrap
            StandModelHeight        = Mathf.Clamp(F("StandModelHeight", StandModelHeight), -50f, 50f);
            ModelPointFilter        = B("ModelPointFilter", ModelPointFilter);
            UseBuiltInStandSpots    = B("UseBuiltInStandSpots", UseBuiltInStandSpots);
            StandGroundSnap         = B("StandGroundSnap", StandGroundSnap);
            StandGroundSnapUp       = Mathf.Clamp(F("StandGroundSnapUp", StandGroundSnapUp), 0.5f, 50f);
            StandGroundSnapDown     = Mathf.Clamp(F("StandGroundSnapDown", StandGroundSnapDown), 1f, 200f);
            StandModelPlainMaterial = B("StandModelPlainMaterial", StandModelPlainMaterial);

            PreventMoneyOverflow = B("PreventMoneyOverflow", PreventMoneyOverflow);
            MaxItemWorth         = Mathf.Max(0, I("MaxItemWorth", MaxItemWorth));

            CapKillScoreAnimation     = B("CapKillScoreAnimation", CapKillScoreAnimation);
            KillScoreAnimationReference = Mathf.Clamp(F("KillScoreAnimationReference", KillScoreAnimationReference), 10f, 1000000f);

            EnableCatchStats = B("EnableCatchStats", EnableCatchStats);
            CatchToastDuration = Mathf.Clamp(F("CatchToastDuration", CatchToastDuration), 0.5f, 20f);
            TrophiesMenuKey = S("TrophiesMenuKey", TrophiesMenuKey);

            EnableLuckShop       = B("EnableLuckShop", EnableLuckShop);
            /* Floor at one rather than zero. */
            LuckBaseCost         = Mathf.Max(1, I("LuckBaseCost", LuckBaseCost));
            LuckCurveKnee        = Mathf.Clamp(I("LuckCurveKnee", LuckCurveKnee), 1, 250);
            LuckCostGrowth       = Mathf.Clamp(F("LuckCostGrowth", LuckCostGrowth), 1.01f, 3f);
            LuckCostStepInterval = Mathf.Clamp(I("LuckCostStepInterval", LuckCostStepInterval), 0, 1000);
            LuckCostEarlyLevels  = Mathf.Clamp(I("LuckCostEarlyLevels", LuckCostEarlyLevels), 0, 1000);
            LuckCostLateMultiplier = Mathf.Clamp(F("LuckCostLateMultiplier", LuckCostLateMultiplier), 1f, 1000f);
            // A LuckMaxLevel of 0 is allowed here, whereas the knee is floored at 1 with a top of
            // 250, so the knee can end up above the max level.
            LuckMaxLevel         = Mathf.Clamp(I("LuckMaxLevel", LuckMaxLevel), 0, 250);
            // The upper bound stays below 1, which keeps the rarest tier's share short of
            // certainty at max luck.
            LuckTopShare         = Mathf.Clamp(F("LuckTopShare", LuckTopShare), 0f, 0.9999f);
            LuckBaseWeightBonus  = Mathf.Clamp(F("LuckBaseWeightBonus", LuckBaseWeightBonus), 0f, 0.2f);
            KioskOffsetRight     = F("KioskOffsetRight", KioskOffsetRight);
            KioskOffsetForward   = F("KioskOffsetForward", KioskOffsetForward);
            HighlightModStands   = B("HighlightModStands", HighlightModStands);

            EnableAscension      = B("EnableAscension", EnableAscension);
            AscensionBaseCost    = Mathf.Max(1, I("AscensionBaseCost", AscensionBaseCost));
            AscensionCostGrowth  = Mathf.Clamp(F("AscensionCostGrowth", AscensionCostGrowth), 1.01f, 10f);
            AscensionHpGrowth    = Mathf.Clamp(F("AscensionHpGrowth", AscensionHpGrowth), 1f, 100f);
            AscensionValueGrowth = Mathf.Clamp(F("AscensionValueGrowth", AscensionValueGrowth), 1f, 100f);
            AscensionLuckBonus   = Mathf.Clamp(I("AscensionLuckBonus", AscensionLuckBonus), 0, 500);
            AscensionMaxLevel    = Mathf.Clamp(I("AscensionMaxLevel", AscensionMaxLevel), 0, 200);
            AscensionIslandIndex = Mathf.Clamp(I("AscensionIslandIndex", AscensionIslandIndex), -1, 32);

            EnableAscensionSlots = B("EnableAscensionSlots", EnableAscensionSlots);
            AscensionSlotsPerTier = Mathf.Clamp(I("AscensionSlotsPerTier", AscensionSlotsPerTier), 0, 32);

            EnableExtraHooks     = B("EnableExtraHooks", EnableExtraHooks);
            /* Zero or negative counts are meaningless */
            MaxHookCount         = Mathf.Clamp(I("MaxHookCount", MaxHookCount), 1, 10);
            HookCount            = Mathf.Clamp(I("HookCount", HookCount), 1, MaxHookCount);
            HookSpread           = Mathf.Clamp(F("HookSpread", HookSpread), 0f, 2f);

            EnableFishScaling    = B("EnableFishScaling", EnableFishScaling);
            // At an exponent of 0, size = weight^0 = 1 for every fish, which is how 0 turns
            // scaling off.
            FishScaleExponent    = Mathf.Clamp(F("FishScaleExponent", FishScaleExponent), 0f, 1f);
            FishScaleMin         = Mathf.Clamp(F("FishScaleMin", FishScaleMin), 0.05f, 1f);
            // Min never exceeds 1 and Max is never below 1, so the band always contains 1.0 and a
            // weight of 1.0 is never rescaled.
            FishScaleMax         = Mathf.Clamp(F("FishScaleMax", FishScaleMax), 1f, 10f);
            ScaleBossFish        = B("ScaleBossFish", ScaleBossFish);

            EnableFishHealthBars = B("EnableFishHealthBars", EnableFishHealthBars);
            FishHealthBarWidth   = Mathf.Clamp(F("FishHealthBarWidth", FishHealthBarWidth), 0.5f, 4f);
            FishHealthBarThickness = Mathf.Clamp(F("FishHealthBarThickness", FishHealthBarThickness), 0.05f, 0.6f);
            FishHealthBarLift    = Mathf.Clamp(F("FishHealthBarLift", FishHealthBarLift), 0f, 1.5f);
            FishHealthBarOpacity = Mathf.Clamp(F("FishHealthBarOpacity", FishHealthBarOpacity), 0.2f, 1f);
            FishHealthBarOnlyWhenDamaged = B("FishHealthBarOnlyWhenDamaged", FishHealthBarOnlyWhenDamaged);

            EnableBackpack       = B("EnableBackpack", EnableBackpack);
            BackpackKey          = S("BackpackKey", BackpackKey);

            /* MaxSlots first, since the starting size is clamped to it. */
            BackpackMaxSlots     = Mathf.Clamp(I("BackpackMaxSlots", BackpackMaxSlots), 0, 3000);
            // Clamped to BackpackMaxSlots as read just above, so setting MaxSlots to 0 also forces
            // the starting slots to 0.
            BackpackSlots        = Mathf.Clamp(I("BackpackSlots", BackpackSlots), 0, BackpackMaxSlots);
            BackpackSlotsPerAscension = Mathf.Clamp(I("BackpackSlotsPerAscension", BackpackSlotsPerAscension), 0, 100);

            EnableDebugMenu      = B("EnableDebugMenu", EnableDebugMenu);
            // This has the same effect as S(): an empty value leaves the key unchanged.
            string dk; if (_v.TryGetValue("DebugMenuKey", out dk) && !String.IsNullOrEmpty(dk.Trim())) DebugMenuKey = dk.Trim();

            // The overrides read the same case-insensitive dictionary. NormaliseTargets runs after
            // the variant overrides so that the chances loaded from the file are what gets
            // checked.
            Variants.LoadOverrides(_v);    /* per variant chances; leaves any key not in the file alone */
            Variants.NormaliseTargets();   /* and make sure every tier is really there               */
            Mutations.LoadOverrides(_v);   /* per mutation chances/budget/values, same pattern        */
            Pickups.LoadOverrides(_v);     /* per pickup chances, same pattern                        */
        }

        /* ----------------------------------------------------------------- write */

        public static void Write()
        {
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("# How To Fish - Extended");
                // The version marker goes on the second line, and it is the only place
                // ConfigVersion is written, so every file this produces is read back as current.
                sb.AppendLine("ConfigVersion=" + Version);
                sb.AppendLine("# Edit values and restart the game. Delete this file to reset to defaults.");
                sb.AppendLine();
                sb.AppendLine("# ---------- Weapon / melee upgrades ----------");
                sb.AppendLine("# How many upgrade tiers to add on top of the ones the game ships with.");
                sb.AppendLine("# -1 means as many as the game can address (255 tiers total), so the ladder");
                sb.AppendLine("# never runs out however far you push Ascension.");
                sb.AppendLine("ExtraGunTiers=" + ExtraGunTiers);
                sb.AppendLine("ExtraMeleeTiers=" + ExtraMeleeTiers);
                sb.AppendLine("# Damage step growth per added tier. Keep this equal to GunCostGrowth and a");
                sb.AppendLine("# given amount of money always buys about the same amount of power. Setting it");
                sb.AppendLine("# lower than GunCostGrowth means damage falls behind health as you ascend.");
                // Floats are written with the invariant culture to match F(), so a locale that
                // uses a comma decimal still writes "1.25".
                sb.AppendLine("GunDamageGrowth=" + GunDamageGrowth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Each added tier costs this much more than the one before it, starting");
                sb.AppendLine("# from the weapon's own last vanilla price. 1.25 = a 25% step each time.");
                sb.AppendLine("# Raise it for a longer grind; lower it to make the late tiers reachable sooner.");
                sb.AppendLine("GunCostGrowth=" + GunCostGrowth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("GunMinTierCost=" + GunMinTierCost);
                sb.AppendLine();
                sb.AppendLine("# Damage and price are whole numbers and cannot exceed about 2.1 billion.");
                sb.AppendLine("# The two growth rates above are therefore treated as an UPPER BOUND: each");
                sb.AppendLine("# weapon's curve is fitted so its very last tier lands on the ceilings below,");
                sb.AppendLine("# instead of running out of range with a couple of hundred tiers still to go.");
                sb.AppendLine("# Lower a ceiling for a gentler climb, raise it for a steeper one.");
                sb.AppendLine("GunDamageCeiling=" + GunDamageCeiling);
                sb.AppendLine("GunCostCeiling=" + GunCostCeiling);
                sb.AppendLine("# Let the shop that already sold the last vanilla tier sell all the new ones.");
                // Booleans are written as "True"/"False" by bool.ToString; B() accepts them in any
                // case, and the version-30 and 31 specs compare against that same spelling.
                sb.AppendLine("UnlockShopCap=" + UnlockShopCap);
                sb.AppendLine();
                sb.AppendLine("# ---------- Fish variants ----------");
                sb.AppendLine("EnableVariants=" + EnableVariants);
                sb.AppendLine("# Colour the variant prefix in hover text / kill feed.");
                sb.AppendLine("UseColors=" + UseColors);
                sb.AppendLine("# Dynamite conjures fish out of nothing and kills them instantly, so letting");
                sb.AppendLine("# it roll variants turns one stick into a pile of jackpots. Off by default.");
                sb.AppendLine("VariantsFromDynamite=" + VariantsFromDynamite);
                sb.AppendLine("# Seagulls and other birds are creatures too, so they roll variants like");
                sb.AppendLine("# fish do. On by default; set false to keep variants to the water.");
                sb.AppendLine("VariantsFromBirds=" + VariantsFromBirds);
                sb.AppendLine("# The game skips the weight roll entirely for some species - it pins them");
                sb.AppendLine("# to a flat 1.0 - so they could never be a variant at any luck level. This");
                sb.AppendLine("# rolls for them too. It only ever raises a weight, never lowers one, so a");
                sb.AppendLine("# creature that ships at a deliberate size keeps it unless the roll beats it.");
                sb.AppendLine("VariantsForFixedWeightCreatures=" + VariantsForFixedWeightCreatures);
                sb.AppendLine("# Bosses stay out of it by default - Ascension is the dial for those.");
                sb.AppendLine("VariantsFromBosses=" + VariantsFromBosses);
                sb.AppendLine("# How many spawns to log at startup, so you can check what rolled what.");
                sb.AppendLine("SpawnLogCount=" + SpawnLogCount);
                sb.AppendLine("# How many name lookups to log, so you can see whether the variant prefix");
                sb.AppendLine("# is reaching the UI as well as whether the weight rolled correctly.");
                sb.AppendLine("NameLogCount=" + NameLogCount);
                sb.AppendLine("# Global multiplier on every variant's roll chance.");
                sb.AppendLine("VariantChanceMulti=" + VariantChanceMulti.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Share of catches that are still ordinary fish once luck is maxed.");
                sb.AppendLine("# 0.05 means 95% of catches are variants at the top luck level.");
                sb.AppendLine("OrdinaryChanceAtMaxLuck=" + OrdinaryChanceAtMaxLuck.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
                // The variant, mutation and pickup sections come from their own classes, so the
                // keys their LoadOverrides reads have to be written there to survive a rewrite.
                Variants.WriteDefaults(sb);
                sb.AppendLine();
                sb.AppendLine("# ---------- Fish mutations ----------");
                sb.AppendLine("# A second, independent trait a fish can carry alongside its size variant -");
                sb.AppendLine("# what it IS, not how big it is. Ten to start (Ironscale, Gorged, Venomous,");
                sb.AppendLine("# Smoldering, Gilded, Fortuned, Ancient, Radiant, Feral, Warbound). Derived");
                sb.AppendLine("# from the same synced weight the size variant already uses, so it costs");
                sb.AppendLine("# nothing new on the wire or in the save file.");
                sb.AppendLine("EnableMutations=" + EnableMutations);
                sb.AppendLine("# Chance a fish carries any mutation at all, at zero luck. Scales with luck");
                sb.AppendLine("# the same way variant chance does.");
                sb.AppendLine("MutationChanceBase=" + MutationChanceBase.ToString(CultureInfo.InvariantCulture));
                Mutations.WriteDefaults(sb);
                sb.AppendLine();
                sb.AppendLine("# ---------- Pickups ----------");
                sb.AppendLine("# Novelty catches - a Lucky Coin, a Mutation Catalyst, a Message in a Bottle,");
                sb.AppendLine("# a Rusted Tin Can, Tangled Seaweed - that can turn up on any line instead of");
                sb.AppendLine("# a fish. A catch is a pickup or eligible for a mutation, never both.");
                sb.AppendLine("EnablePickups=" + EnablePickups);
                sb.AppendLine("# Chance a catch is a pickup at all, at zero luck. Scales with luck the same");
                sb.AppendLine("# way variant and mutation chance do. Kept well below MutationChanceBase.");
                sb.AppendLine("PickupChanceBase=" + PickupChanceBase.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Show each pickup's own custom model in place of the donor fish. Needs the");
                sb.AppendLine("# model files - see the Custom stand models section below for where those go.");
                sb.AppendLine("EnablePickupModels=" + EnablePickupModels);
                Pickups.WriteDefaults(sb);
                sb.AppendLine();
                sb.AppendLine("# ---------- Custom stand models ----------");
                sb.AppendLine("# Drop a Wavefront .obj, its .mtl and the textures it names into");
                sb.AppendLine("#   " + Dir + "/HowToFishExpanded/models");
                sb.AppendLine("# and the matching stand wears it instead of looking like the stall it was");
                sb.AppendLine("# cloned from. OBJ is plain text and not tied to any Unity version, so a");
                sb.AppendLine("# game update cannot invalidate a model. A .obj.gz is read too.");
                sb.AppendLine("# Only the appearance changes - if a model fails to load the stand still");
                sb.AppendLine("# works, it just keeps the stall's look.");
                sb.AppendLine("EnableCustomStandModels=" + EnableCustomStandModels);
                sb.AppendLine("LuckStandModel=" + LuckStandModel);
                sb.AppendLine("AscensionStandModel=" + AscensionStandModel);
                sb.AppendLine("# Scale, spin and lift the model to sit it on the counter properly.");
                sb.AppendLine("StandModelScale=" + StandModelScale.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("StandModelYaw=" + StandModelYaw.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("StandModelHeight=" + StandModelHeight.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Point filtering keeps a small hand-drawn texture crisp. False smooths it.");
                sb.AppendLine("ModelPointFilter=" + ModelPointFilter);
                sb.AppendLine("# A saved spot is where YOU were standing, and the game's player position");
                sb.AppendLine("# is not at your feet, so a stand put exactly there floats at chest height.");
                sb.AppendLine("# This looks down from the saved point and lands it on the ground instead.");
                sb.AppendLine("# The mod ships with a stand position for each island, recorded in game.");
                sb.AppendLine("# A spot you save yourself always wins over these; set this false to ignore");
                sb.AppendLine("# them entirely and go back to automatic placement.");
                sb.AppendLine("UseBuiltInStandSpots=" + UseBuiltInStandSpots);
                sb.AppendLine("StandGroundSnap=" + StandGroundSnap);
                sb.AppendLine("StandGroundSnapUp=" + StandGroundSnapUp.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("StandGroundSnapDown=" + StandGroundSnapDown.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Materials are copied from the stall the stand replaced. Some stall parts");
                sb.AppendLine("# use the game's shiny or animated shaders, which turn a copied model into");
                sb.AppendLine("# a rainbow. This strips the glow and scrolling back off.");
                sb.AppendLine("StandModelPlainMaterial=" + StandModelPlainMaterial);
                sb.AppendLine();
                sb.AppendLine("# ---------- Money ----------");
                sb.AppendLine("# Money is a 32-bit number, so $2,147,483,647 is as high as it can go, and");
                sb.AppendLine("# the game adds to it without checking. One payout past the limit wraps the");
                sb.AppendLine("# balance round to about minus two billion, which then fails every price");
                sb.AppendLine("# check so nothing can be bought. This holds it at the limit instead, and");
                sb.AppendLine("# repairs a balance that has already wrapped.");
                sb.AppendLine("PreventMoneyOverflow=" + PreventMoneyOverflow);
                sb.AppendLine("# Ceiling on what any one item can be worth. 0 means no cap. Ascension");
                sb.AppendLine("# doubles fish value per tier, so past about tier 15 a single good catch");
                sb.AppendLine("# can fill your balance to the limit on its own. Set a number here if you");
                sb.AppendLine("# would rather that took a while.");
                sb.AppendLine("MaxItemWorth=" + MaxItemWorth);
                sb.AppendLine();
                sb.AppendLine("# ---------- Kill score popup ----------");
                sb.AppendLine("# The popup counts the score up at a fixed rate, so the bigger the number");
                sb.AppendLine("# the longer it sits on screen, and kills queue up behind it. This speeds");
                sb.AppendLine("# the count-up in proportion to the score so it takes about as long as it");
                sb.AppendLine("# always did. Scores under the reference keep exactly the vanilla timing.");
                sb.AppendLine("CapKillScoreAnimation=" + CapKillScoreAnimation);
                sb.AppendLine("KillScoreAnimationReference=" + KillScoreAnimationReference.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
                sb.AppendLine("# ---------- Luck ----------");
                sb.AppendLine("EnableLuckShop=" + EnableLuckShop);
                sb.AppendLine("LuckBaseCost=" + LuckBaseCost);
                sb.AppendLine("# Charm price = LuckBaseCost * Growth^level * 2^(level/StepInterval).");
                sb.AppendLine("# The first charm is LuckBaseCost; the price doubles every StepInterval");
                sb.AppendLine("# levels on top of the per-level growth.");
                sb.AppendLine("LuckCostGrowth=" + LuckCostGrowth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("LuckMaxLevel=" + LuckMaxLevel);
                sb.AppendLine("# Every this many levels the charm price doubles. 0 = no step.");
                sb.AppendLine("LuckCostStepInterval=" + LuckCostStepInterval);
                sb.AppendLine("# Number of cheap early levels before the late multiplier kicks in.");
                sb.AppendLine("LuckCostEarlyLevels=" + LuckCostEarlyLevels);
                sb.AppendLine("# Price multiplier from LuckCostEarlyLevels onwards.");
                sb.AppendLine("LuckCostLateMultiplier=" + LuckCostLateMultiplier.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Below the knee, luck slides each tier from its chanceAtLuck0 to its");
                sb.AppendLine("# chanceAtMaxLuck exactly as it always did; at the knee the odds are the");
                sb.AppendLine("# shipped max-luck table. Above the knee each tier's weight is multiplied");
                sb.AppendLine("# by g^rank and the whole table renormalised, so the odds slide up the");
                sb.AppendLine("# ladder and the rarest tier converges on certainty.");
                sb.AppendLine("LuckCurveKnee=" + LuckCurveKnee);
                sb.AppendLine("# The rarest tier's share at LuckMaxLevel. 0.999 = 99.9% Mythic at the top.");
                sb.AppendLine("LuckTopShare=" + LuckTopShare.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
                sb.AppendLine("# Each luck level also nudges ordinary catches this much heavier.");
                sb.AppendLine("LuckBaseWeightBonus=" + LuckBaseWeightBonus.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Extra nudge for the Lucky Charm stand, if the automatic spot looks off.");
                sb.AppendLine("# It normally places itself at the free end of the bait stall row.");
                sb.AppendLine("KioskOffsetRight=" + KioskOffsetRight.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("KioskOffsetForward=" + KioskOffsetForward.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Keep the mod's stands outlined so they stand out from ordinary stalls.");
                sb.AppendLine("HighlightModStands=" + HighlightModStands);
                sb.AppendLine();
                sb.AppendLine("# ---------- Ascension (new game+) ----------");
                sb.AppendLine("# Unlocks after you finish the game. A stand on the first island sells");
                sb.AppendLine("# tiers; each one multiplies every creature's health, and pays for it");
                sb.AppendLine("# with higher fish value and free luck levels.");
                sb.AppendLine("EnableAscension=" + EnableAscension);
                sb.AppendLine("# Price = BaseCost * Growth^tier. Money is capped at about 2.1 billion by");
                sb.AppendLine("# the game itself, which is what really limits how many tiers are reachable.");
                sb.AppendLine("AscensionBaseCost=" + AscensionBaseCost);
                sb.AppendLine("AscensionCostGrowth=" + AscensionCostGrowth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Creature health and fish value are each multiplied by their growth^tier.");
                sb.AppendLine("AscensionHpGrowth=" + AscensionHpGrowth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("AscensionValueGrowth=" + AscensionValueGrowth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Free luck levels per tier. Capped by LuckMaxLevel like any other luck.");
                sb.AppendLine("AscensionLuckBonus=" + AscensionLuckBonus);
                sb.AppendLine("# Money is a 32-bit number, so the ladder only has about 8,590x of cost");
                sb.AppendLine("# growth to spend in total. That makes the growth rate decide the tier");
                sb.AppendLine("# count outright: x2.5 gives 10 tiers, x1.43 gives 25, x1.15 gives 64.");
                sb.AppendLine("# Raising CostGrowth does not make the ladder longer, only shorter.");
                sb.AppendLine("AscensionMaxLevel=" + AscensionMaxLevel);
                sb.AppendLine("# Which island the stand appears on. 0 is the first; -1 puts it on all of them.");
                sb.AppendLine("AscensionIslandIndex=" + AscensionIslandIndex);
                sb.AppendLine("# Extra inventory slots, one per ascension tier by default. The inventory UI");
                sb.AppendLine("# has a fixed number of slot objects and the game indexes straight into that");
                sb.AppendLine("# list, so the bonus is capped at however many exist - going past it is an");
                sb.AppendLine("# index error on the next pickup, not a cosmetic problem. The log says how");
                sb.AppendLine("# many slots your build actually has.");
                sb.AppendLine("EnableAscensionSlots=" + EnableAscensionSlots);
                sb.AppendLine("AscensionSlotsPerTier=" + AscensionSlotsPerTier);
                sb.AppendLine();
                sb.AppendLine("# ---------- Extra hooks (test) ----------");
                sb.AppendLine("# More than one fish on the line at once. The game allows exactly one,");
                sb.AppendLine("# but only as a bookkeeping check - the physics already copes, because a");
                sb.AppendLine("# caught fish carries its own joint to the bait. Each extra fish still");
                sb.AppendLine("# takes a full catch timer, so this is patience, not free fish.");
                sb.AppendLine("# This is a test of the mechanism; it is not an upgrade you buy yet.");
                sb.AppendLine("EnableExtraHooks=" + EnableExtraHooks);
                sb.AppendLine("# 1 is vanilla. Try 3 to see how the line behaves with a full load.");
                sb.AppendLine("HookCount=" + HookCount);
                sb.AppendLine("MaxHookCount=" + MaxHookCount);
                sb.AppendLine("# How far apart they hang, in metres: each fish drops this much further");
                sb.AppendLine("# down the trace and kicks out to alternating sides. 0 stacks them.");
                sb.AppendLine("HookSpread=" + HookSpread.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine();
                sb.AppendLine("# ---------- Fish size ----------");
                sb.AppendLine("# Draws a fish at a size that matches its weight, so a Mythic looks like");
                sb.AppendLine("# one. The game never does this by itself - weight only drives the name,");
                sb.AppendLine("# the value and the readout.");
                sb.AppendLine("EnableFishScaling=" + EnableFishScaling);
                sb.AppendLine("# size = weight ^ exponent. Mass goes as volume and volume as the cube of");
                sb.AppendLine("# length, so 0.3333 is the physically honest one - but honest reads as too");
                sb.AppendLine("# small, so the shipped 0.5 exaggerates it: a 15x Mythic draws at 3.9x");
                sb.AppendLine("# rather than 2.5x. 0 turns scaling off, 1 is linear and absurd.");
                sb.AppendLine("FishScaleExponent=" + FishScaleExponent.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Hard limits, whatever the exponent works out to.");
                sb.AppendLine("FishScaleMin=" + FishScaleMin.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("FishScaleMax=" + FishScaleMax.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Bosses are built at a deliberate size. This only bites when");
                sb.AppendLine("# VariantsFromBosses is on too: without it a boss keeps the flat 1.0");
                sb.AppendLine("# weight the game gives it, and 1.0 scales to exactly 1.0.");
                sb.AppendLine("ScaleBossFish=" + ScaleBossFish);
                sb.AppendLine("# A small health bar above each fish, drained as it is fought.");
                sb.AppendLine("EnableFishHealthBars=" + EnableFishHealthBars);
                sb.AppendLine("# Bar size, in world units.");
                sb.AppendLine("FishHealthBarWidth=" + FishHealthBarWidth.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("FishHealthBarThickness=" + FishHealthBarThickness.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Gap between the fish and the bar, in world units.");
                sb.AppendLine("FishHealthBarLift=" + FishHealthBarLift.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Overall transparency, 0..1.");
                sb.AppendLine("FishHealthBarOpacity=" + FishHealthBarOpacity.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("# Hide the bar until the fish has taken damage.");
                sb.AppendLine("FishHealthBarOnlyWhenDamaged=" + FishHealthBarOnlyWhenDamaged);
                sb.AppendLine();
                sb.AppendLine("# ---------- Storage panel ----------");
                sb.AppendLine("# The mod's own inventory window, with a Trophies tab. The game's hotbar");
                sb.AppendLine("# cannot grow past nine slots - it seeds its item store with exactly nine");
                sb.AppendLine("# keys and indexes straight into a fixed list of slot objects - so all the");
                sb.AppendLine("# room above that lives here instead. Stored items are records, not objects:");
                sb.AppendLine("# they cost nothing until you take them back out.");
                sb.AppendLine("# Host only for now; a client can open the panel but not move anything.");
                sb.AppendLine("EnableBackpack=" + EnableBackpack);
                sb.AppendLine("# Any key name from Unity's input system: B, Tab, I, ...");
                sb.AppendLine("BackpackKey=" + BackpackKey);
                sb.AppendLine("# Total room = BackpackSlots + BackpackSlotsPerAscension * ascension tier.");
                sb.AppendLine("BackpackSlots=" + BackpackSlots);
                sb.AppendLine("BackpackSlotsPerAscension=" + BackpackSlotsPerAscension);
                sb.AppendLine("BackpackMaxSlots=" + BackpackMaxSlots);
                sb.AppendLine();
                sb.AppendLine("# ---------- Catch stats & trophies ----------");
                sb.AppendLine("# Records every fish you catch - species, variant tier, weight and");
                sb.AppendLine("# value - into a per-save and a lifetime ledger, with a Trophies view");
                sb.AppendLine("# in the debug menu and a \"new best\" toast.");
                sb.AppendLine("EnableCatchStats=" + EnableCatchStats);
                sb.AppendLine("CatchToastDuration=" + CatchToastDuration.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("TrophiesMenuKey=" + TrophiesMenuKey);
                sb.AppendLine();
                sb.AppendLine("# ---------- Debug menu ----------");
                sb.AppendLine("# In-game overlay showing live stats, with buttons for money, luck,");
                sb.AppendLine("# fish weights and weapon tiers. Off by default because it can hand");
                sb.AppendLine("# out money and luck. Host-only for anything it changes.");
                sb.AppendLine("EnableDebugMenu=" + EnableDebugMenu);
                sb.AppendLine("# Any key name from Unity's input system: F1, F2, Insert, Backquote, ...");
                sb.AppendLine("DebugMenuKey=" + DebugMenuKey);

                // Creates persistentDataPath if it is not there yet. Any exception is logged and
                // swallowed, so a failed write leaves the old file, or no file, and the in-memory
                // values stay in use.
                Directory.CreateDirectory(Dir);
                // The whole file is replaced in one call, so anything not produced by this method
                // is gone afterwards.
                File.WriteAllText(Path, sb.ToString());
            }
            catch (Exception e) { Log.Ex("Cfg.Write", e); }
        }
    }
}
