using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace EnhancedBots
{
    // Teams come from the First To N plugin: when it is loaded and reports a team for a player, bots treat
    // players on the same team as mates. In network matches, or when it reports no teams, nobody is a mate.
    //
    // First To N is reached through its API, found by its plugin info.
    internal static class TeamPlay
    {
        private static bool searched;
        private static Func<Controller, int> teamOf;
        private static bool active;

        // Until the first frames have passed a miss is tried again, since First To N may not be loaded yet.
        private static void Find()
        {
            if (searched) return;
            // A miss is final only after frame 1. Finding the plugin ends the search whether or
            // not its API turns out to be usable.
            searched = Time.frameCount > 1;
            BepInEx.PluginInfo info;
            // This is the plugin GUID that First To N registers under in BepInEx.
            if (!Chainloader.PluginInfos.TryGetValue("stickfight.matchtarget", out info) || info.Instance == null) return;
            searched = true;
            try
            {
                Type api = info.Instance.GetType().Assembly.GetType("MatchTarget.TeamsApi", false);
                System.Reflection.MethodInfo m = api == null ? null : api.GetMethod("TeamOf",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static, null, new Type[] { typeof(Controller) }, null);
                // The method needs the exact signature int TeamOf(Controller). Anything else
                // leaves teams off without an error.
                if (m == null || m.ReturnType != typeof(int)) return;
                teamOf = (Func<Controller, int>)Delegate.CreateDelegate(typeof(Func<Controller, int>), m);
                Plugin.Log.LogInfo("First To N teams found: with Teams on, bots play for their team.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("First To N teams not usable: " + e.Message); }
        }

        private static int frame = -1;
        /// <summary>
        /// Slots are indexed by playerID 0–3. -1 means no team.
        /// </summary>
        private static readonly int[] team = new int[] { -1, -1, -1, -1 };

        private static void Refresh()
        {
            if (frame == Time.frameCount) return;
            frame = Time.frameCount;
            active = false;
            // Teams are rebuilt from scratch every frame, so a player who leaves or changes team
            // is not kept from an earlier frame.
            for (int i = 0; i < team.Length; i++) team[i] = -1;
            Find();
            // In network matches, teams stay empty even when the API is present.
            if (teamOf == null || MatchmakingHandler.IsNetworkMatch) return;
            ControllerHandler h = ControllerHandler.Instance;
            if (h == null || h.players == null) return;
            try
            {
                foreach (Controller c in h.players)
                {
                    if (c == null || c.playerID < 0 || c.playerID >= team.Length) continue;
                    team[c.playerID] = teamOf(c);
                    if (team[c.playerID] >= 0) active = true;
                }
            }
            catch (Exception e)
            {
                // After one failure the API is dropped, and since the search has already finished,
                // teams stay off from then on.
                teamOf = null;
                Plugin.Log.LogError("First To N teams: " + e);
            }
        }

        // True when First To N reports a team for at least one player this frame.
        public static bool Active { get { Refresh(); return active; } }

        public static bool Mates(Controller a, Controller b)
        {
            if (a == null || b == null || a == b) return false;
            Refresh();
            if (!active) return false;
            int ia = a.playerID, ib = b.playerID;
            // Both players need valid IDs, distinct slots and the same non-negative team.
            return ia >= 0 && ib >= 0 && ia < team.Length && ib < team.Length && ia != ib && team[ia] >= 0 && team[ia] == team[ib];
        }

        public static bool Mates(Fighter a, Fighter b) { return a != null && b != null && a != b && Mates(a.C, b.C); }

        // Who hit each player last and when; LastHitter gives them only if that hit was within the given time.
        private static readonly Controller[] lastHitBy = new Controller[4];
        /// <summary>
        /// Starting at -100 means no hitter is reported before any hit, for windows shorter than
        /// about 100 s.
        /// </summary>
        private static readonly float[] lastHitAt = new float[4] { -100, -100, -100, -100 };

        public static void NoteHit(Controller victim, Controller by)
        {
            if (victim == null || by == null || victim.playerID < 0 || victim.playerID >= lastHitBy.Length) return;
            lastHitBy[victim.playerID] = by;
            lastHitAt[victim.playerID] = Time.time;
        }

        public static Controller LastHitter(Controller victim, float within)
        {
            if (victim == null || victim.playerID < 0 || victim.playerID >= lastHitBy.Length) return null;
            return Time.time - lastHitAt[victim.playerID] <= within ? lastHitBy[victim.playerID] : null;
        }
    }
}
