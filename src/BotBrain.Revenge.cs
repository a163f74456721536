using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour  // revenge
    {
        // ---- revenge ----

        static bool Lobby { get { return GameManager.stillInMenu && !MatchmakingHandler.IsNetworkMatch; } }

        internal void Provoked(Controller by)
        {
            // Only in the lobby; self hits and null attackers are ignored.
            if (by == null || by == self || dev == null || !Lobby) return;
            // Already held grudges only renew their timer and do not retarget again.
            bool provoke = !Holds(by);
            grudges[by] = Time.time + GrudgeSeconds;       // anyone who hits us is the target for a while
            lastActionAt = Time.time;              // a spat counts as doing something
            if (!provoke) return;
            // Zero forces a retarget next time it is checked.
            retargetAt = 0f;
            EndPlay();               // stop guarding a body the revenge outranks
            Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] was hit by P" + (by.playerID + 1) + " and fights back.");
        }

    }
}
