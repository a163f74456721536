using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    // When a fresh punch reaches a bot that runs with Tas on, this logs once per frame how the punch met the
    // bot's block: the angle between the punch and the block, the arc the block covers, and where the bot was
    // told to aim.
    //
    // PunchForce.fighting is the fighter whose arm it is; a punch that touches its own fighter is skipped.
    [HarmonyPatch(typeof(PunchForce), "OnCollisionEnter")]
    internal static class TasPunchCheck
    {
        private static int lastFrame;
        private static bool Prepare() { return TasHitLog.On; }

        /// <summary>
        /// Field accessors are resolved once, when the class initialises, rather than on every
        /// collision.
        /// </summary>
        private static readonly AccessTools.FieldRef<PunchForce, Transform> aimDir = AccessTools.FieldRefAccess<PunchForce, Transform>("aimDir");
        private static readonly AccessTools.FieldRef<PunchForce, Fighting> fighting = AccessTools.FieldRefAccess<PunchForce, Fighting>("fighting");

        /// <summary>
        /// Runs before the game's own collision handling, so the bot's block state is read before
        /// this punch can change it.
        /// </summary>
        private static void Prefix(PunchForce __instance, Collision collision)
        {
            // Any failure is swallowed, so this log can never break the game's collision handling.
            try
            {
                // Touches slower than 5 units/s, or against bodies without a rigidbody, are not
                // treated as punches.
                if (collision.rigidbody == null || collision.relativeVelocity.magnitude < 5f) return;
                if (collision.transform.root == __instance.transform.root) return;
                Fighting f = fighting(__instance);
                // An arm counts as punching only within 0.2 s of its last punch.
                if (f == null || f.sincePunch > 0.2f) return;
                if (Time.frameCount == lastFrame) return;
                BotBrain struck = collision.transform.root.GetComponent<BotBrain>();
                if (struck == null || !struck.skill.Tas) return;
                // Set only after a Tas bot is confirmed, so touches on other fighters don't use up
                // this frame's one log line.
                lastFrame = Time.frameCount;
                BlockHandler bk = collision.transform.root.GetComponent<BlockHandler>();
                Vector3 aim = aimDir(__instance).forward;
                // The block faces back toward the incoming punch, hence the negated blockAngle.
                // The arc is blockForce × 40, so a blockForce of 1.5 gives a 60° arc.
                float angle = Vector3.Angle(-bk.blockAngle, aim);
                Plugin.Log.LogInfo(string.Format("[contact] {0} on {1}: angle {2:0.0} vs arc {3:0.0} ({4}), blocking {5}, since {6:0.000}, blockAngle ({7:0.00},{8:0.00}) attacker aim ({9:0.00},{10:0.00}) bot aim cmd ({11:0.00},{12:0.00})",
                    __instance.name, collision.rigidbody.name, angle, bk.blockForce * 40f, angle < bk.blockForce * 40f ? "in" : "OUT", bk.isBlocking, bk.sinceBlockStart, bk.blockAngle.z, bk.blockAngle.y, aim.z, aim.y, struck.AimForDebug.z, struck.AimForDebug.y));
            }
            catch { }
        }
    }

    // Where the bots' input step falls in the frame compared with Controller.Update and BlockHandler.Update;
    // logged at most three times.
    internal static class FrameOrder
    {
        private static int frame = -1;
        private static int seq, logged;
        private static int input, controller, block;

        public static void Mark(int which)
        {
            if (!TasHitLog.On || logged >= 3) return;
            // Counters restart on the first mark of each new frame. -1 means that kind has not
            // been seen yet this frame.
            if (Time.frameCount != frame) { frame = Time.frameCount; seq = 0; input = controller = block = -1; }
            seq++;
            // The numbers are positions among all marks in the frame, so only the first mark of
            // each kind is recorded.
            if (which == 0 && input < 0) input = seq;
            if (which == 1 && controller < 0) controller = seq;
            if (which == 2 && block < 0) block = seq;
            // Logs only on frames that are a multiple of 200, which spreads the three lines out.
            if (input > 0 && controller > 0 && block > 0 && Time.frameCount % 200 == 0)
            {
                logged++;
                Plugin.Log.LogInfo("Frame order: input step #" + input + ", first Controller.Update #" + controller + ", first BlockHandler.Update #" + block);
                // Zero keeps the frame's later marks from logging it again.
                input = 0;
            }
        }
    }

    [HarmonyPatch(typeof(Controller), "Update")]
    internal static class FrameOrderController
    {
        private static bool Prepare() { return TasHitLog.On; }
        private static void Prefix() { FrameOrder.Mark(1); }
    }

    [HarmonyPatch(typeof(BlockHandler), "Update")]
    internal static class FrameOrderBlock
    {
        private static bool Prepare() { return TasHitLog.On; }
        private static void Prefix() { FrameOrder.Mark(2); }
    }
}
