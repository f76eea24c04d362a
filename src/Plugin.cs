using System;
using BepInEx;
using HarmonyLib;

namespace HtfExpanded
{
    /// <summary>
    /// The plug-in's start: BepInEx creates this once. It routes the log to BepInEx, loads the
    /// config and patches the game; the menus are built later, once the game's UI exists.
    /// </summary>
    [BepInPlugin(ModInfo.Guid, ModInfo.Name, ModInfo.Version)]
    public class Plugin : BaseUnityPlugin
    {
        private void Awake()
        {
            try
            {
                Log.Bind(m => Logger.LogInfo(m), m => Logger.LogWarning(m), m => Logger.LogError(m));
                Cfg.EnsureLoaded();
                GamePatches.Apply(new Harmony(ModInfo.Guid));
                Log.Info(ModInfo.Name + " " + ModInfo.Display + " loaded");
            }
            catch (Exception e) { Log.Ex("Plugin.Awake", e); }
        }
    }
}
