/*
 * Tracks grudges: each maps a controller to the time its grudge expires, and a grudge counts only
 * until then.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedBots
{
    internal partial class BotBrain : MonoBehaviour
    {
        /// <summary>
        /// Holds is true only for a non-null controller whose expiry still lies ahead.
        /// </summary>
        bool Holds(Controller c) { float t; return c != null && grudges.TryGetValue(c, out t) && t > Time.time; }

        void TrackGrudges()
        {
            // Calm down only once no grudge holds any more.
            bool any = false;
            foreach (KeyValuePair<Controller, float> g in grudges) if (g.Value > Time.time && g.Key != null) { any = true; break; }
            // This fires once, when the grudges lapse, because hadGrudge keeps the last tick's
            // result.
            if (hadGrudge && !any)
            {
                Plugin.Log.LogInfo(dev.Name + " [" + skill.Name + "] calms down.");
                grudges.Clear();            // no forced retarget
            }
            hadGrudge = any;
        }
    }
}
