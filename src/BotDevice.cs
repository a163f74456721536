/*
 * Acts as a synthetic InControl input device that bot logic drives. Callers set MoveX/MoveY,
 * AimStick and the held flags, and call TapJump, TapThrow or TapFire. Each tick, Apply turns these
 * into stick halves, trigger values and button states on the twelve registered controls, then
 * commits them. Update skips Apply for a TAS bot (Early) while TasDriver is active. Edge turns
 * each tap into a press lasting one tick and forces a released tick after it, so repeated taps
 * register as separate presses. When the tick counter falls below the last applied tick,
 * InControl's private per-control tick state is reset through reflection before any values are
 * written.
 */
using System.Reflection;
using HarmonyLib;
using InControl;
using UnityEngine;

namespace EnhancedBots
{
    // One fake controller per bot. Each tick it turns the bot's requested movement, aim and
    // button taps into control values and commits them.
    internal sealed class BotDevice : InputDevice
    {
        /// <summary>
        /// These are field refs into InControl's private per-control state. Either one is null if
        /// the field cannot be found, and then ResetTicks does nothing.
        /// </summary>
        private static readonly AccessTools.FieldRef<OneAxisInputControl, ulong> pendingTick = TryRef<ulong>("pendingTick");
        private static readonly AccessTools.FieldRef<OneAxisInputControl, bool> pendingCommit = TryRef<bool>("pendingCommit");
        /// <summary>
        /// These are setters for the UpdateTick property. Each is checked for null before it is
        /// invoked.
        /// </summary>
        private static readonly MethodInfo setUpdateTick = AccessTools.PropertySetter(typeof(OneAxisInputControl), "UpdateTick");
        private static readonly MethodInfo setTwoTick = AccessTools.PropertySetter(typeof(TwoAxisInputControl), "UpdateTick");

        private static AccessTools.FieldRef<OneAxisInputControl, T> TryRef<T>(string name)
        {
            // A missing field leaves the ref null instead of failing the type initializer.
            try { return AccessTools.FieldRefAccess<OneAxisInputControl, T>(name); }
            catch { return null; }
        }

        // Clears InControl's per-control tick state, used when the tick counter goes backwards.
        private void ResetTicks()
        {
            // Both field refs are required. Without them no state is reset, not even UpdateTick.
            if (pendingTick == null || pendingCommit == null) return;
            // A single boxed ulong zero serves as the argument array for every setter call.
            object[] zero = new object[] { (ulong)0 };
            foreach (InputControl c in Controls) ResetTick(c, zero);
            // The two-axis controls keep their own four direction sub-controls and their own tick,
            // separate from the one-axis controls in Controls. Any of them may be null.
            foreach (TwoAxisInputControl two in new[] { LeftStick, RightStick, DPad })
            {
                if (two == null) continue;
                ResetTick(two.Left, zero);
                ResetTick(two.Right, zero);
                ResetTick(two.Up, zero);
                ResetTick(two.Down, zero);
                if (setTwoTick != null) setTwoTick.Invoke(two, zero);
            }
        }

        private static void ResetTick(OneAxisInputControl c, object[] zero)
        {
            if (c == null) return;
            pendingTick(c) = 0;
            pendingCommit(c) = false;
            if (setUpdateTick != null) setUpdateTick.Invoke(c, zero);
        }

        private static int created;
        private ulong appliedTick;

        public BotDevice()
        {
            // The static counter is shared by all instances and is never reset, so numbers start
            // at 1 and keep rising, giving names like "Bot 1" and "Bot 2".
            Number = ++created;
            Name = "Bot " + Number;
            // Only the twelve Used types are registered. Set's GetControl relies on every type it
            // writes being in this list.
            foreach (InputControlType t in Used) AddControl(t, t.ToString());
        }

        /// <summary>
        /// Lets a caller check whether Apply already ran for the given tick.
        /// </summary>
        public bool AppliedThisTick(ulong tick) { return appliedTick == tick; }
        public readonly int Number;
        public Skill Skill;
        public BotBrain Brain;

        public float MoveX, MoveY;
        public Vector2 AimStick = Vector2.right;
        public bool FireHeld;
        public bool BlockHeld;
        public bool JoinHeld;                       // held jump
        public bool Rounds;
        public float RoundsBulletSpeed, RoundsBulletDrop, RoundsBulletKick, RoundsAimLift;

        private static readonly InputControlType[] Used = new[]
        {
            InputControlType.LeftStickLeft, InputControlType.LeftStickRight,
            InputControlType.LeftStickUp, InputControlType.LeftStickDown,
            InputControlType.RightStickLeft, InputControlType.RightStickRight,
            InputControlType.RightStickUp, InputControlType.RightStickDown,
            InputControlType.Action1, InputControlType.Action4,
            InputControlType.LeftTrigger, InputControlType.RightTrigger
        };

        private bool jumpWas;
        private bool jumpRequest;
        /// <summary>
        /// Holds the Time.time until which a Rounds-mode jump stays held.
        /// </summary>
        private float jumpHoldUntil;
        private bool throwWas;
        private bool throwRequest;
        private bool fireWas;
        private bool fireRequest;
        /// <summary>
        /// These flags are set by the taps and cleared only by DebugTaps, whether or not the tap
        /// was consumed.
        /// </summary>
        private bool tapJumpSeen;
        private bool tapFireSeen;
        private bool tapThrowSeen;

        public void TapJump() { jumpRequest = true; tapJumpSeen = true; }
        public void TapThrow() { throwRequest = true; tapThrowSeen = true; }
        public void TapFire() { fireRequest = true; tapFireSeen = true; }

        public string DebugTaps()
        {
            // For example, after TapJump and TapFire this returns " JUMP PUNCH". Clearing the
            // flags means each tap is reported once.
            string s = (tapJumpSeen ? " JUMP" : "") + (tapFireSeen ? " PUNCH" : "") + (tapThrowSeen ? " THROW" : "");
            tapJumpSeen = tapFireSeen = tapThrowSeen = false;
            return s;
        }

        /// <summary>
        /// Resets only movement and held fire/block. JoinHeld, AimStick and any pending taps are
        /// left as they are.
        /// </summary>
        public void Neutral() { MoveX = 0f; MoveY = 0f; FireHeld = false; BlockHeld = false; }

        /// <summary>
        /// True only for bots with a TAS skill that are not in Rounds mode.
        /// </summary>
        public bool Early { get { return Skill != null && Skill.Tas && !Rounds; } }

        public override void Update(ulong tick, float dt)
        {
            // A TAS bot is applied by TasDriver instead.
            if (Early && TasDriver.Active) return;
            Apply(tick, dt);
        }

        public void Apply(ulong tick, float dt)
        {
            // A tick lower than the last applied one means the counter restarted, so stale tick
            // state is cleared before new values are written.
            if (tick < appliedTick) ResetTicks();
            appliedTick = tick;
            float x = Mathf.Clamp(MoveX, -1f, 1f);
            float y = Mathf.Clamp(MoveY, -1f, 1f);
            // An aim near zero falls back to facing right, so the right stick never reads zero.
            // For example, (3,4) becomes (0.6,0.8).
            Vector2 look = AimStick.sqrMagnitude > 0.0001f ? AimStick.normalized : Vector2.right;
            bool inv = InputManager.InvertYAxis;

            // Each axis is split into two nonnegative halves. For example, x = -0.5 gives Left 0.5
            // and Right 0. With InvertYAxis on, the up and down halves are swapped.
            Set(InputControlType.LeftStickLeft, Mathf.Max(0f, -x), tick, dt);
            Set(InputControlType.LeftStickRight, Mathf.Max(0f, x), tick, dt);
            Set(InputControlType.LeftStickUp, Mathf.Max(0f, inv ? -y : y), tick, dt);
            Set(InputControlType.LeftStickDown, Mathf.Max(0f, inv ? y : -y), tick, dt);
            Set(InputControlType.RightStickLeft, Mathf.Max(0f, -look.x), tick, dt);
            Set(InputControlType.RightStickRight, Mathf.Max(0f, look.x), tick, dt);
            Set(InputControlType.RightStickUp, Mathf.Max(0f, inv ? -look.y : look.y), tick, dt);
            Set(InputControlType.RightStickDown, Mathf.Max(0f, inv ? look.y : -look.y), tick, dt);

            bool jump;
            if (JoinHeld) jump = true;                           // held: no edges, no timers
            else if (Rounds && UnityEngine.Time.time < jumpHoldUntil && !jumpRequest) jump = true;
            else
            {
                // Setting jumpWas makes Edge return false this tick, which acts as the release,
                // and leaves the request pending so it fires on the next tick.
                if (jumpRequest && UnityEngine.Time.time < jumpHoldUntil) { jumpHoldUntil = 0f; jumpWas = true; }   // new request supersedes, after a release
                jump = Edge(ref jumpRequest, ref jumpWas);
                if (jump && Rounds) jumpHoldUntil = UnityEngine.Time.time + 0.22f;
            }
            // While FireHeld the punch is held exactly like a real held button.
            bool fire = FireHeld || Edge(ref fireRequest, ref fireWas);
            // Keeping fireWas true while held means the tick after FireHeld ends is a release. A
            // pending TapFire, which short-circuiting left untouched, fires only on the tick after
            // that.
            if (FireHeld) fireWas = true;
            bool take = Edge(ref throwRequest, ref throwWas);
            // Jump goes out on Action1 and throw on Action4 as button states. Punch and block go
            // out as full 0 or 1 values on the right and left triggers.
            Action1.UpdateWithState(jump, tick, dt);
            Action4.UpdateWithState(take, tick, dt);
            Set(InputControlType.RightTrigger, fire ? 1f : 0f, tick, dt);
            Set(InputControlType.LeftTrigger, BlockHeld ? 1f : 0f, tick, dt);
            // Commit runs only after every control has been written for this tick.
            Commit(tick, dt);
        }

        /// <summary>
        /// Gives one true tick per request and forces the next tick false. A request at tick n
        /// gives a press at n and a release at n+1; a request arriving during that release tick
        /// stays pending and fires at n+2.
        /// </summary>
        private static bool Edge(ref bool request, ref bool was)
        {
            if (was) { was = false; return false; }
            if (!request) return false;
            request = false;
            was = true;
            return true;
        }

        private void Set(InputControlType t, float v, ulong tick, float dt)
        {
            GetControl(t).UpdateWithValue(v, tick, dt);
        }
    }
}
