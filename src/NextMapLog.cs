using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    // Logs the next map drawn in a local game.
    [HarmonyPatch(typeof(MapSelectionHandler), "GetRandomLevel")]
    internal static class NextMapLog
    {
        private static void Postfix(SingleMapUI __result)
        {
            // Only local games are logged.
            if (__result != null && !MatchmakingHandler.IsNetworkMatch) Plugin.Log.LogInfo("Next map: " + __result.MapIndex);
        }
    }
}
