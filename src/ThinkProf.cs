/*
 * Times a bot's think call in eight numbered laps: Begin marks the start and clears the per-call
 * totals, each Lap(i) charges the time since the previous mark to part i, and Lap(7) closes the
 * call. frames rises once per rendered frame however many bots think in it, so the averages are
 * totals per frame across all bots. Part 6 has an empty name and is left out of both logs.
 */
using System.Diagnostics;
using UnityEngine;

namespace EnhancedBots
{
    // Where the cpu time goes: `think` split into its parts. Logs the per-frame
    // averages once every ten seconds, and any single think call over 6 ms.
    internal static class ThinkProf
    {
        static long mark;
        static int frames;
        static float reportAt;
        static readonly string[] names = {
            "target", "reads", "guard", "moves", "fight+map", "navigate", "", "rest" };
        static readonly double[] acc = new double[8];
        static int lastFrame = -1;

        /// <summary>
        /// Must run before the first Lap of each think call, or that lap also counts time spent
        /// outside it.
        /// </summary>
        public static void Begin()
        {
            mark = Stopwatch.GetTimestamp();
            callStart = mark;
            for (int i = 0; i < call.Length; i++) call[i] = 0;
            if (Time.frameCount != lastFrame)
            {
                lastFrame = Time.frameCount;
                frames++;
            }
        }

        // Everything one think call spends, and the parts it spent there.
        static readonly double[] call = new double[8];
        static long callStart;

        public static void Lap(int i)
        {
            long t = Stopwatch.GetTimestamp();
            // Converts stopwatch ticks to milliseconds.
            double ms = (t - mark) * 1000.0 / Stopwatch.Frequency;
            acc[i] += ms;
            call[i] += ms;
            mark = t;

            if (i == 7)
            {
                double whole = (t - callStart) * 1000.0 / Stopwatch.Frequency;
                // A call longer than 6 ms is logged with its own per-part split.
                if (whole > 6.0)
                {
                    var slow = new System.Text.StringBuilder(
                        $"Perf: slow think {whole:0.0} ms:");
                    for (int k = 0; k < call.Length; k++)
                        if (names[k].Length > 0) slow.AppendFormat(" {0} {1:0.0}", names[k], call[k]);
                    Plugin.Log.LogInfo(slow.ToString());
                }
            }

            // Reports at most once every 10 s of unscaled time, only on the closing lap.
            if (i != 7 || Time.unscaledTime < reportAt) return;   // last lap per think call
            reportAt = Time.unscaledTime + 10;
            // With no frames counted there is nothing to average, and the report is skipped.
            if (frames == 0) return;
            var sb = new System.Text.StringBuilder("Perf: think parts per frame:");
            for (int k = 0; k < acc.Length; k++)
            {
                if (names[k].Length > 0) sb.AppendFormat(" {0} {1:0.000}", names[k], acc[k] / frames);
                // Totals are cleared as they are reported, so each report covers only its own
                // window.
                acc[k] = 0;
            }
            Plugin.Log.LogInfo(sb.ToString());
            frames = 0;
        }
    }
}
