using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using FishNet;
using HtfExpanded;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HtfExpanded.Tests
{
    /// <summary>
    /// A fresh data folder and the plug-in's statics back at their shipped values, for the rule
    /// tests that call the plug-in's code directly.
    /// </summary>
    internal static class TestEnv
    {
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
        static Dictionary<FieldInfo, object> _cfg;
        static float[] _tiers, _muts, _picks;

        /// <summary>Every line the plug-in logged since the last Fresh.</summary>
        public static readonly List<string> Logged = new List<string>();

        public static void Fresh()
        {
            StubEngine.Reset();
            InstanceFinder.Stop();
            StubEngine.DataFolder = Path.Combine(Path.GetTempPath(), "htfx-rules", Guid.NewGuid().ToString("N"));
            SaveManager.CurServerSave = null;
            OnlineIslandManager.CurIsland = 0;
            Logged.Clear();
            Log.Bind(Logged.Add, Logged.Add, Logged.Add);

            // The first call sees the shipped values, before any test has changed them.
            if (_cfg == null)
            {
                _cfg = new Dictionary<FieldInfo, object>();
                foreach (FieldInfo f in typeof(Cfg).GetFields(BindingFlags.Public | BindingFlags.Static))
                    if (!f.IsLiteral && !f.IsInitOnly) _cfg[f] = f.GetValue(null);
                _tiers = new float[Variants.Tiers.Length * 2];
                for (int i = 0; i < Variants.Tiers.Length; i++)
                { _tiers[2 * i] = Variants.Tiers[i].ChanceAtLuck0; _tiers[2 * i + 1] = Variants.Tiers[i].ChanceAtMaxLuck; }
                _muts = Array.ConvertAll(Mutations.All, m => m.Weight);
                _picks = Array.ConvertAll(Pickups.All, p => p.Weight);
            }
            foreach (var kv in _cfg) kv.Key.SetValue(null, kv.Value);
            for (int i = 0; i < Variants.Tiers.Length; i++)
            { Variants.Tiers[i].ChanceAtLuck0 = _tiers[2 * i]; Variants.Tiers[i].ChanceAtMaxLuck = _tiers[2 * i + 1]; }
            for (int i = 0; i < _muts.Length; i++) Mutations.All[i].Weight = _muts[i];
            for (int i = 0; i < _picks.Length; i++) Pickups.All[i].Weight = _picks[i];

            ReloadCfg();
            Set(typeof(Luck), "_level", 0);
            Ascension.Level = 0;
            Backpack.Items.Clear();
            Backpack.RemoteItems.Clear();
            Set(typeof(Spots), "_spots", null);
            Set(typeof(Assets), "_searchDirs", null);
            Mutations.ForceNextMutation = false;
        }

        /// <summary>Cfg forgets what it read, so the next EnsureLoaded reads the file again.</summary>
        public static void ReloadCfg()
        {
            Set(typeof(Cfg), "_loaded", false);
            ((Dictionary<string, string>)typeof(Cfg).GetField("_v", Any).GetValue(null)).Clear();
        }

        public static void Set(Type t, string field, object value) { t.GetField(field, Any).SetValue(null, value); }

        public static object Call(Type t, string method, params object[] args) { return t.GetMethod(method, Any).Invoke(null, args); }

        public static T Make<T>(float x = 0f, float z = 0f) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = new Vector3(x, 0f, z);
            return go.AddComponent<T>();
        }

        /// <summary>A creature whose synced weight is w.</summary>
        public static Creature Fish(float w)
        {
            var c = Make<Creature>();
            c._syncedRandomWeight.Value = w;
            return c;
        }

        /// <summary>A wallet as the game makes it: on the host, or on a joiner.</summary>
        public static MoneyManager Wallet(bool server)
        {
            if (server) InstanceFinder.StartServer(); else InstanceFinder.StartClient();
            var mm = Make<MoneyManager>();
            InstanceFinder.ServerManager.Spawn(mm.gameObject);
            return mm;
        }

        /// <summary>This process is the host, with the game's Server spawned.</summary>
        public static void StartHost()
        {
            InstanceFinder.StartServer();
            InstanceFinder.ServerManager.Spawn(Make<Server>().gameObject);
        }

        public static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.Replace("\n", Environment.NewLine));
            return path;
        }
    }
}
