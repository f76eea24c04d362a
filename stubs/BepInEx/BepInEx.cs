// Stand-in for BepInEx (the plug-in loader): BaseUnityPlugin with its Logger, ManualLogSource and the BepInPlugin attribute.
using System;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.Name = Name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        [NonSerialized] private ManualLogSource _logger;

        /// <summary>Named after the plug-in's BepInPlugin attribute, else its class.</summary>
        protected ManualLogSource Logger
        {
            get
            {
                if (_logger == null)
                {
                    BepInPlugin info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                    _logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
                }
                return _logger;
            }
        }
    }
}

namespace BepInEx.Logging
{
    /// <summary>Writes "[Level  :Source] message" lines to standard output, as the loader's console does.</summary>
    public class ManualLogSource
    {
        string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) { Write("Info", data); }
        public void LogWarning(object data) { Write("Warning", data); }
        public void LogError(object data) { Write("Error", data); }

        private void Write(string level, object data)
        {
            Console.Out.WriteLine("[" + level.PadRight(7) + ":" + SourceName + "] " + data);
        }
    }
}
