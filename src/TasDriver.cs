/*
 * After InControl updates its devices, a Harmony postfix drives the bots flagged Early. It
 * refreshes the shared World once, takes one Pads reading for the current tick, then runs each
 * such bot's brain Step and applies its input with that tick and the delta time. Pads keeps the
 * previous reading per controller, so a press is a change between two consecutive ticks. An
 * optional stopwatch path times the whole step, the world refresh and any single brain step over 4
 * ms, and logs a summary every ten seconds of unscaled time.
 */
using System;
using System.Reflection;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace EnhancedBots
{
    // After InControl has updated its devices, the hard bots think and apply their input for this tick.
    [HarmonyPatch(typeof(InputManager), "UpdateDevices")]
    internal static class TasDriver
    {
        // InputManager.CurrentTick is looked up when the plugin runs, so a build without the property still
        // loads; the driver then does nothing.
        private static Func<ulong> MakeTick()
        {
            try
            {
                MethodInfo g = AccessTools.PropertyGetter(typeof(InputManager), "CurrentTick");
                // Binding the static getter to a delegate lets each tick call it without
                // reflection; any failure leaves null, which Postfix treats as switched off.
                return g != null ? (Func<ulong>)Delegate.CreateDelegate(typeof(Func<ulong>), g) : null;
            }
            catch { return null; }
        }
        private static readonly Func<ulong> currentTick = MakeTick();

        /// <summary>
        /// Set on each run once a tick source exists; this file never clears it.
        /// </summary>
        internal static bool Active;
        /// <summary>
        /// failures++ &lt; 5 logs for the counts 0 to 4, so only the first five errors are written;
        /// counting goes on after that.
        /// </summary>
        private static int failures;

        // ENHANCEDBOTS_PERF=1 turns on the timing log.
        private static readonly bool perfOn = Environment.GetEnvironmentVariable("ENHANCEDBOTS_PERF") == "1";
        private static readonly System.Diagnostics.Stopwatch perfWatch = new System.Diagnostics.Stopwatch();
        private static readonly System.Diagnostics.Stopwatch perfWorld = new System.Diagnostics.Stopwatch();
        internal static bool PerfOn { get { return perfOn; } }
        private static double perfTotal, perfMax, perfWorldMax;
        private static int perfFrames;
        private static float perfAt;
        private static void PerfEnd()
        {
            perfWatch.Stop();
            double ms = perfWatch.Elapsed.TotalMilliseconds;
            perfTotal += ms; perfFrames++;
            if (ms > perfMax) perfMax = ms;
            // perfAt starts at 0, so the first call logs right away; after that the sums build up
            // for ten seconds before the next line.
            if (Time.unscaledTime < perfAt) return;
            perfAt = Time.unscaledTime + 10f;
            // The average is perfTotal / perfFrames, for example 30 ms over 600 frames gives 0.050
            // ms/frame; all sums are reset after each line.
            if (perfFrames > 0)
            Plugin.Log.LogInfo(string.Format("Perf: hard bots think {0:0.000} ms/frame on average, worst {1:0.00} ms, worst world refresh {4:0.00} ms ({2} frames, GC count {3})",
                perfTotal / perfFrames, perfMax, perfFrames, GC.CollectionCount(0), perfWorldMax));
            perfTotal = 0; perfMax = 0; perfWorldMax = 0; perfFrames = 0;
        }

        private static void Postfix(float deltaTime)
        {
            if (currentTick == null) return;
            Active = true;
            // Note where this step falls in the frame.
            FrameOrder.Mark(0);
            var list = BotManager.Bots;
            if (list.Count == 0) return;
            ulong tick = currentTick();

            // Only bots marked Early are driven here.
            bool any = false;
            // Scanning first skips the world refresh and the pad read when no bot would use them.
            for (int i = 0; i < list.Count; i++) if (list[i].Early) { any = true; break; }
            if (!any) return;

            if (perfOn) { perfWatch.Reset(); perfWatch.Start(); }
            try
            {
                if (perfOn) perfWorld.Restart();
                World.RefreshOncePerFrame();
                // The world refresh is kept only as a worst case, and its time is also inside
                // perfWatch's total.
                if (perfOn) { perfWorld.Stop(); double wms = perfWorld.Elapsed.TotalMilliseconds; perfWorld.Reset(); if (wms > perfWorldMax) perfWorldMax = wms; }
                Pads.Read(tick);
                for (int i = 0; i < list.Count; i++)
                {
                    BotDevice d = list[i];
                    if (!d.Early) continue;
                    if (d.Brain != null)
                    {
                        long t0 = perfOn ? System.Diagnostics.Stopwatch.GetTimestamp() : 0L;
                        d.Brain.Step();
                        if (perfOn)
                        {
                            // Timestamp ticks are turned into milliseconds as ticks * 1000 /
                            // Frequency.
                            double ms = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
                            if (ms > 4) Plugin.Log.LogInfo(string.Format("Perf: {0} step {1:0.00} ms ({2})", d.Name, ms, d.Brain.Mode));
                        }
                    }
                    // Apply runs even when Brain is null, so an Early bot without a brain still
                    // gets its input applied for this tick.
                    d.Apply(tick, deltaTime);
                }
            }
            catch (Exception e)
            {
                if (failures++ < 5) Plugin.Log.LogError("Hard bot input step failed: " + e);
                // After a throw partway through, bots already applied this tick are skipped and
                // the rest still get Apply, so none misses the tick; a throw from this loop itself
                // is not caught here.
                for (int i = 0; i < list.Count; i++) if (list[i].Early && !list[i].AppliedThisTick(tick)) list[i].Apply(tick, deltaTime);
            }

            if (perfOn) PerfEnd();
        }
    }

    // Every fighter's buttons, read once per tick, with a press counted when a button is held now and was not
    // in the previous reading.
    internal static class Pads
    {
        // Reads OneAxisInputControl.NextRawValue directly where this build has it; otherwise Value is used.
        private static Func<OneAxisInputControl, float> MakeNextRaw()
        {
            try
            {
                MethodInfo g = AccessTools.PropertyGetter(typeof(OneAxisInputControl), "NextRawValue");
                return g != null ? (Func<OneAxisInputControl, float>)Delegate.CreateDelegate(typeof(Func<OneAxisInputControl, float>), g) : null;
            }
            catch { return null; }
        }
        private static readonly Func<OneAxisInputControl, float> nextRaw = MakeNextRaw();
        private static AccessTools.FieldRef<CharacterActions, PlayerAction> Ref(string name)
        {
            try { return AccessTools.FieldRefAccess<CharacterActions, PlayerAction>(name); }
            catch { return null; }
        }
        // Both jump keys count; one this build doesn't have is left out.
        private static readonly AccessTools.FieldRef<CharacterActions, PlayerAction> jumpRef = Ref("Jump");
        private static readonly AccessTools.FieldRef<CharacterActions, PlayerAction> jump2Ref = Ref("Jump2");

        // The latest reading per controller.
        private static readonly System.Collections.Generic.Dictionary<Controller, PadState> now = new System.Collections.Generic.Dictionary<Controller, PadState>();
        /// <summary>
        /// A null controller, or one not read yet, gets the default state with every button false.
        /// </summary>
        public static PadState Of(Controller c) { PadState s; return c != null && now.TryGetValue(c, out s) ? s : default(PadState); }

        private static ulong readTick;
        // One reading per tick, however many callers ask.
        public static void Read(ulong tick)
        {
            if (tick == readTick) return;
            readTick = tick;
            // Past 16 entries the map is emptied; every prev is then default, so a button held
            // through that tick counts as a fresh press.
            if (now.Count > 16) now.Clear();
            foreach (Fighter f in World.Fighters)
            {
                // A fighter without a controller or actions is skipped and keeps whatever entry it
                // had before.
                CharacterActions a = f.C != null ? f.C.PlayerActions : null;
                if (a == null) continue;
                InputDevice d = a.Device;
                PadState prev;
                // With no earlier entry prev stays default, so a button held on the first reading
                // counts as pressed.
                now.TryGetValue(f.C, out prev);
                PadState s = new PadState {
                    Fire = Held(a.PunchOrFire, d),
                    Block = Held(a.Block, d),
                    Throw = Held(a.Throw, d),
                    Jump = (jumpRef != null && Held(jumpRef(a), d)) || (jump2Ref != null && Held(jump2Ref(a), d))
                };
                // For example, Fire false last tick and true now gives FirePressed true; if it is
                // still held on the next tick, it gives false.
                s.FirePressed = s.Fire && !prev.Fire;
                s.BlockPressed = s.Block && !prev.Block;
                s.ThrowPressed = s.Throw && !prev.Throw;
                s.JumpPressed = s.Jump && !prev.Jump;
                now[f.C] = s;
            }
        }

        // A button counts as held when any of its bindings is past 0.3.
        private static bool Held(PlayerAction action, InputDevice d)
        {
            if (action == null) return false;
            var bs = action.Bindings;
            for (int j = 0; j < bs.Count; j++)
            {
                BindingSource b = bs[j];
                float v;
                DeviceBindingSource db = b as DeviceBindingSource;
                if (db != null)
                {
                    // Device bindings need the fighter's own device; without one they are skipped,
                    // while other binding kinds are still asked.
                    if (d == null) continue;
                    InputControl c = d.GetControl(db.Control);
                    if (c == null || c.IsNull) continue;
                    v = nextRaw != null ? nextRaw(c) : c.Value;
                }
                else
                {
                    v = b.GetValue(d);
                }
                // The test is strict: a trigger at 0.3 is not held, but at 0.31 it is; the first
                // binding past the mark ends the scan.
                if (v > 0.3f) return true;
            }
            return false;
        }
    }
}
