// Stand-in for the BepInEx plug-in loader: the plug-in attribute and base class, log sources that print
// each line with its level and source, the loaded plug-ins' infos, the loader's paths, and HarmonyX's
// UnpatchSelf as an extension over the real Lib.Harmony.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = new Version(Version); }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            BepInPlugin meta = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(meta.Name);
            if (!Chainloader.PluginInfos.TryGetValue(meta.GUID, out PluginInfo info))
                Chainloader.PluginInfos[meta.GUID] = info = new PluginInfo { Metadata = meta };
            info.Instance = this;
            Info = info;
        }
    }

    public static class Paths
    {
        // The loader's own folder; here a folder under the system's temporary one.
        public static string BepInExRootPath { get; set; } = Path.Combine(Path.GetTempPath(), "BepInEx");
    }
}

namespace BepInEx.Logging
{
    public enum LogLevel { Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        // Every line of every source, for whoever listens (the console by default).
        public static event Action<LogLevel, string, string> LogEvent = (level, source, line) =>
            Console.WriteLine("[" + level.ToString().PadRight(7) + ":" + source.PadLeft(14) + "] " + line);

        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) { LogEvent?.Invoke(level, SourceName, data?.ToString()); }
        public void LogInfo(object data) { Log(LogLevel.Info, data); }
        public void LogWarning(object data) { Log(LogLevel.Warning, data); }
        public void LogError(object data) { Log(LogLevel.Error, data); }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        // The hidden object that holds every plug-in.
        public static GameObject ManagerObject { get; private set; }

        // Loads each [BepInPlugin] class of the assembly onto the manager object, as the loader does at game start.
        public static List<BaseUnityPlugin> LoadPlugins(Assembly assembly)
        {
            if (ManagerObject == null)
            {
                ManagerObject = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            }
            List<BaseUnityPlugin> loaded = new List<BaseUnityPlugin>();
            foreach (Type t in assembly.GetTypes())
            {
                BepInPlugin meta = t.GetCustomAttribute<BepInPlugin>();
                if (meta == null || !typeof(BaseUnityPlugin).IsAssignableFrom(t) || PluginInfos.ContainsKey(meta.GUID)) continue;
                PluginInfos[meta.GUID] = new PluginInfo { Metadata = meta };
                loaded.Add((BaseUnityPlugin)ManagerObject.AddComponent(t));
            }
            return loaded;
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's name for removing every patch made under this instance's id.
        public static void UnpatchSelf(this Harmony harmony) { harmony.UnpatchAll(harmony.Id); }
    }
}
