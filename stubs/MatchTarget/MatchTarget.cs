// Small working replacement for the First To N plug-in (GUID stickfight.matchtarget): its teams API answers
// the team of a player from the teams that its caller sets.
using System.Collections.Generic;
using BepInEx;

namespace MatchTarget
{
    [BepInPlugin("stickfight.matchtarget", "First To N", "1.0.0")]
    public class MatchTargetPlugin : BaseUnityPlugin { }

    public static class TeamsApi
    {
        private static readonly Dictionary<int, int> teams = new Dictionary<int, int>();

        // Puts a player slot in a team; a negative team takes it out.
        public static void SetTeam(int playerID, int team)
        {
            if (team < 0) teams.Remove(playerID);
            else teams[playerID] = team;
        }

        // The player's team, or -1 for none.
        public static int TeamOf(Controller c) => c != null && teams.TryGetValue(c.playerID, out int t) ? t : -1;
    }
}
