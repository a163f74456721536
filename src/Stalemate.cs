/*
 * Stalemate keeps one controller and the time it was noted, and Conceded is true for that
 * controller for 15 seconds afterwards. Two Harmony patches log debug detail for bots whose skill
 * has Tas set: damage taken, and each bullet hitting a body part measured against the block arc.
 * Both apply only when the ENHANCEDBOTS_DEBUG environment variable is exactly "1", because Harmony
 * skips a patch class whose Prepare returns false.
 */
using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    public static class Stalemate
    {
        static Controller who;
        /// <summary>
        /// Starting at -100 keeps Conceded false until the first Note.
        /// </summary>
        static float at = -100f;

        internal static void Note(Controller c)
        {
            // A new Note replaces the previous controller; only one is remembered.
            who = c;
            at = Time.time;
        }

        public static bool Conceded(Controller c) => c != null && c == who && Time.time - at < 15f;
    }

    [HarmonyPatch(typeof(HealthHandler), "TakeDamage", new System.Type[] { typeof(float), typeof(Controller), typeof(DamageType), typeof(bool), typeof(Vector3), typeof(Vector3) })]
    internal static class TasHitLog
    {
        internal static readonly bool On = System.Environment.GetEnvironmentVariable("ENHANCEDBOTS_DEBUG") == "1";

        static bool Prepare() => On;

        static void Prefix(HealthHandler __instance, float damage, Controller damager, DamageType dmgType)
        {
            // Zero damage and hits in the first half second after spawning are not logged.
            if (damage <= 0f || __instance.sinceSpawn < 0.5f)
            {
                return;
            }

            // Errors only produce a warning, and the prefix returns nothing, so the game's damage
            // handling always goes on.
            try
            {
                BotBrain bot = __instance.GetComponent<BotBrain>();
                if (bot == null || !bot.skill.Tas)
                {
                    return;
                }

                CharacterInformation info = __instance.GetComponent<CharacterInformation>();
                if (info != null && info.isDead)
                {
                    return;
                }

                Plugin.Log.LogInfo("[hit] " + bot.DebugLine() + " took " + damage.ToString("0.#") + " " + dmgType + " from " + (damager != null ? "P" + (damager.playerID + 1) : "the map") + bot.GuardHistory());
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("hit log: " + e.Message); }
        }
    }

    [HarmonyPatch(typeof(ProjectileCollision), "HitObject")]
    internal static class TasBlockCheck
    {
        static bool Prepare() => TasHitLog.On;

        static void Prefix(ProjectileCollision __instance, RaycastHit hit)
        {
            // Any exception is swallowed so the bullet's own hit handling continues.
            try
            {
                Rigidbody rb = hit.rigidbody;
                if (rb == null || rb.GetComponent<BodyPart>() == null)
                {
                    return;
                }

                BotBrain bot = rb.transform.root.GetComponent<BotBrain>();
                if (bot == null || !bot.skill.Tas)
                {
                    return;
                }

                BlockHandler block = rb.transform.root.GetComponent<BlockHandler>();
                Vector3 bulletForward = __instance.transform.forward;
                // The angle is 0 when the bullet travels straight against the block direction. The
                // arc is blockForce times 40 degrees; for example, blockForce 1 gives 40, so a
                // 30-degree gap is logged as in.
                float gap = Vector3.Angle(-block.blockAngle, bulletForward);
                Plugin.Log.LogInfo("[bullet] at " + rb.name + ": angle " + gap.ToString("0.0") + " vs arc " + (block.blockForce * 40f).ToString("0.0") + " (" + (gap < block.blockForce * 40f ? "in" : "OUT") + "), blocking " + block.isBlocking + ", since " + block.sinceBlockStart.ToString("0.000") + ", blockAngle (" + block.blockAngle.z.ToString("0.00") + "," + block.blockAngle.y.ToString("0.00") + ") bullet (" + bulletForward.z.ToString("0.00") + "," + bulletForward.y.ToString("0.00") + ") aim (" + bot.AimForDebug.z.ToString("0.00") + "," + bot.AimForDebug.y.ToString("0.00") + ")");
            }
            catch { }
        }
    }
}
