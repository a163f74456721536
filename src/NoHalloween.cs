/*
 * Before MapSelectionHandler.GetRandomLevel runs in a non-network match, the Harmony prefix adds
 * the scene LevelSelection's halloweenLevels numbers, as strings, to the blacklist argument.
 */
using System.Collections.Generic;
using HarmonyLib;

namespace EnhancedBots
{
    // Excludes Halloween maps from bot matches only.
    [HarmonyPatch(typeof(MapSelectionHandler), nameof(MapSelectionHandler.GetRandomLevel))]
    static class NoHalloween
    {
        private static void Prefix(ref List<string> blacklistArg)
        {
            // Only for bot matches: leave online matchmaking untouched.
            if (MatchmakingHandler.IsNetworkMatch) return;

            LevelSelection selection = UnityEngine.Object.FindObjectOfType<LevelSelection>();
            if (selection == null || selection.halloweenLevels == null) return;

            // Copying keeps the caller's list unchanged; a null blacklist becomes an empty one.
            var filtered = blacklistArg != null ? new List<string>(blacklistArg) : new List<string>();
            foreach (int level in selection.halloweenLevels)
            {
                // Level numbers become strings, so 7 becomes "7".
                string key = level.ToString();
                // Skips keys already present, so there are no duplicates.
                if (!filtered.Contains(key)) filtered.Add(key);
            }
            // Through ref, the original method receives the extended list.
            blacklistArg = filtered;
        }
    }
}
