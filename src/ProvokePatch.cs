using System;
using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    // A hit on a fighter records who dealt it, and a bot that was hit turns on its attacker.
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new[] { typeof(float), typeof(Controller), typeof(DamageType), typeof(bool), typeof(Vector3), typeof(Vector3) })]
    static class ProvokePatch
    {
        static float errorAt;

        // Runs after the other prefixes on TakeDamage, so it sees whether one cancelled the hit.
        [HarmonyPriority(Priority.Last)]
        static void Prefix(HealthHandler __instance, float damage, Controller damager, bool __runOriginal)
        {
            // Hits between teammates, or hits another prefix already cancelled, are ignored.
            bool teamplay = TeamPlay.Active;
            // Leaving before the damage timestamp means a blocked or friendly hit never counts as
            // recent damage.
            if (teamplay && (!__runOriginal || (damager != null && TeamPlay.Mates(__instance.GetComponent<Controller>(), damager))))
            {
                return;
            }

            if (damage > 0f)
            {
                // Stamped for any positive hit, even one with no known attacker or during a
                // network match.
                World.LastDamageAt = Time.time;
            }

            // Network matches never provoke bots, and zero or negative damage or an unknown source
            // records nothing past this point.
            if (damager == null || damage <= 0f || MatchmakingHandler.IsNetworkMatch)
            {
                return;
            }

            // Outside the menu, hits matter only during a Team Play match.
            if (!GameManager.stillInMenu && !teamplay)
            {
                return;
            }

            try
            {
                var target = __instance.GetComponent<Controller>();
                // Self-inflicted damage is not treated as provocation.
                if (target == null || target == damager)
                {
                    return;
                }

                var info = target.GetComponent<CharacterInformation>();
                if (info != null && info.isDead)
                {
                    return;
                }

                // Team Play bookkeeping runs both in and out of the menu, ahead of the menu-only
                // bot reaction below.
                if (teamplay)
                {
                    TeamPlay.NoteHit(target, damager);
                }

                if (!GameManager.stillInMenu)
                {
                    return;
                }

                World.NoteHit(target, damager);

                var brain = target.GetComponent<BotBrain>();
                if (brain != null)
                {
                    brain.Provoked(damager);
                }
            }
            catch (Exception e)
            {
                // Errors are logged at most once every five seconds of unscaled time so a
                // repeating failure cannot flood the log.
                if (Time.unscaledTime > errorAt)
                {
                    errorAt = Time.unscaledTime + 5;
                    Plugin.Log.LogError("Provoke: " + e);
                }
            }
        }
    }
}
