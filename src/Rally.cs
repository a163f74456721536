/*
 * Counts a rally of blocks passed between bots, adding one each time a different bot takes the
 * hit. A gap over 1.2 seconds ends it, and rallies of two or more are logged along with the
 * longest seen. Example: bots A, B, A within 1.2 seconds of each other give 3.
 */
using UnityEngine;

namespace EnhancedBots
{
    internal static class Rally
    {
        static int count;
        static BotBrain lastBy;
        static float lastAt = -10f;
        public static int Longest;

        public static bool Live => Time.time - lastAt < 0.9f;

        public static void Hit(BotBrain by, bool reflected)
        {
            // The same bot hitting twice in a row ends the rally unless the hit was a reflection.
            if (Time.time - lastAt > 1.2f || (!reflected && by == lastBy))
            {
                End();
            }

            if (count == 0 || by != lastBy)
            {
                count++;
            }

            lastBy = by;
            lastAt = Time.time;
        }

        public static void Tick()
        {
            // Tick has to be called regularly to close a rally once it goes quiet.
            if (count > 0 && Time.time - lastAt > 1.2f)
            {
                End();
            }
        }

        static void End()
        {
            if (count >= 2)
            {
                if (count > Longest)
                {
                    Longest = count;
                }

                Plugin.Log.LogInfo("Rally: " + count + " blocks (longest " + Longest + ").");
            }

            count = 0;
            lastBy = null;
        }
    }
}
