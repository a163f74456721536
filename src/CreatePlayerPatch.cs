/*
 * Two Harmony patches linking the game's restart and player creation to BotManager. Before a
 * restart, the playerID and skill of each bot-held player are stored in BotManager.OldSlots with a
 * timestamp, which RebuildBots reads after the scene loads. After the game creates a player for a
 * BotDevice, that player gets a BotBrain bound to the device.
 */
using HarmonyLib;
using InControl;
using UnityEngine;

namespace EnhancedBots
{
    // Remember which player slots held bots, and their skill, before the game restarts.
    [HarmonyPatch(typeof(GameManager), "RestartGame")]
    internal static class RememberBotSlots
    {
        private static void Prefix()
        {
            // Cleared first, so a restart without bots leaves the list empty and RebuildBots falls
            // back to the current bots.
            BotManager.OldSlots.Clear();
            ControllerHandler ch = ControllerHandler.Instance;
            if (ch == null) return;
            foreach (Controller p in ch.players)
            {
                BotDevice d = p != null && p.PlayerActions != null ? p.PlayerActions.Device as BotDevice : null;
                if (d != null) BotManager.OldSlots.Add(new System.Collections.Generic.KeyValuePair<int, Skill>(p.playerID, d.Skill));
            }
            // Ascending playerID, so TickRebuild brings bots back lowest slot first.
            BotManager.OldSlots.Sort(delegate(System.Collections.Generic.KeyValuePair<int, Skill> a,
                                             System.Collections.Generic.KeyValuePair<int, Skill> b) { return a.Key.CompareTo(b.Key); });
            // Marks the start of the 30-second window in which RebuildBots trusts these slots.
            BotManager.OldSlotsAt = Time.unscaledTime;
        }
    }

    // Give a bot its brain the moment the game creates its player body.
    [HarmonyPatch(typeof(ControllerHandler), "CreatePlayer")]
    internal static class CreatePlayerPatch
    {
        private static void Postfix(InputDevice inputDevice, Controller __result)
        {
            BotDevice dev = inputDevice as BotDevice;
            if (dev == null || __result == null) return;
            dev.JoinHeld = false; // seated now
            __result.gameObject.AddComponent<BotBrain>().Init(dev);
            // playerID is zero-based, so the log shows it plus one.
            Plugin.Log.LogInfo(dev.Name + " (" + dev.Skill.Name + ") joined as player " + (__result.playerID + 1) + ".");
        }
    }
}
