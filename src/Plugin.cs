/*
 * Entry point loaded by BepInEx. Awake applies every Harmony patch in this assembly and creates
 * one hidden, scene-persistent host object carrying BotManager, KeyHint and PauseBots. Start then
 * checks whether a conflicting bot plugin is loaded and, if so, switches this one off.
 */
using System;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "stickfight.enhancedbots";
        public const string Name = "Enhanced Bots";
        public const string Version = "1.2.10";
        internal const KeyCode RemoveKey = KeyCode.F6;
        internal const KeyCode EasyKey = KeyCode.F7;
        internal const KeyCode MediumKey = KeyCode.F8;
        internal const KeyCode HardKey = KeyCode.F9;
        /// <summary>
        /// Plugin ID of the other bot plugin this one refuses to run beside.
        /// </summary>
        internal const string StickBotsGuid = "stfg.sampleauthor.botmode";

        internal static BepInEx.Logging.ManualLogSource Log;
        Harmony harmony;
        GameObject host;

        void Awake()
        {
            Log = Logger;
            harmony = new Harmony(Guid);
            harmony.PatchAll(typeof(Plugin).Assembly);
            host = new GameObject("EnhancedBotsManager");
            DontDestroyOnLoad(host);
            host.hideFlags = HideFlags.HideAndDontSave;
            host.AddComponent<BotManager>();
            host.AddComponent<KeyHint>();
            host.AddComponent<PauseBots>();
            Log.LogInfo(Name + " " + Version + " loaded. " + EasyKey + "/" + MediumKey + "/" + HardKey + " add an easy/medium/hard bot, " + RemoveKey + " removes the newest.");
        }

        void Start()
        {
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey(StickBotsGuid))
            {
                return;
            }

            Log.LogError(Name + " is turned off: it doesn't work together with SampleAuthor's Stick Bots. Disable one of the two.");
            // With BotManager gone, PauseBots finds no manager and keeps its row hidden; KeyHint
            // learns of the conflict through its flag.
            harmony.UnpatchSelf();
            Destroy(host.GetComponent<BotManager>());
            KeyHint.Conflict = true;
        }
    }
}
