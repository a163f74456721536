// Small working replacement for the InControl input library: devices with one-axis controls that take a
// value per tick and make it current on Commit, two-axis sticks made from them, the input manager that
// attaches devices and updates them once a frame, and player actions bound to device controls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace InControl
{
    /// <summary>
    /// In this stub the enum has only None and twenty controls. InControl's own enum also names
    /// stick buttons, menu buttons and many more, so a control's number here need not match the
    /// library's.
    /// </summary>
    public enum InputControlType
    {
        None = 0,
        LeftStickUp, LeftStickDown, LeftStickLeft, LeftStickRight,
        RightStickUp, RightStickDown, RightStickLeft, RightStickRight,
        DPadUp, DPadDown, DPadLeft, DPadRight,
        LeftTrigger, RightTrigger, LeftBumper, RightBumper,
        Action1, Action2, Action3, Action4,
    }

    public class OneAxisInputControl
    {
        // The value of the newest tick, not yet committed, and that tick.
        private float nextValue;
        private ulong pendingTick;
        private bool pendingCommit;
        public ulong UpdateTick { get; private set; }
        public float Value { get; private set; }
        public bool IsPressed { get; private set; }
        public float NextRawValue => nextValue;
        // A value past this counts as pressed.
        private const float StateThreshold = 0.5f;

        public void UpdateWithValue(float value, ulong tick, float deltaTime)
        {
            // An update for a tick older than the last one is ignored.
            if (tick < pendingTick) return;
            if (tick > pendingTick || !pendingCommit || Math.Abs(value) > Math.Abs(nextValue)) nextValue = value;
            pendingTick = tick;
            pendingCommit = true;
        }

        public void UpdateWithState(bool state, ulong tick, float deltaTime) { UpdateWithValue(state ? 1f : 0f, tick, deltaTime); }

        public void Commit()
        {
            if (!pendingCommit) return;
            pendingCommit = false;
            Value = nextValue;
            IsPressed = Math.Abs(Value) > StateThreshold;
            UpdateTick = pendingTick;
        }
    }

    public class InputControl : OneAxisInputControl
    {
        public static readonly InputControl Null = new InputControl(InputControlType.None);
        public readonly InputControlType Target;
        public InputControl(InputControlType target) { Target = target; }
        public bool IsNull => ReferenceEquals(this, Null);
        public bool IsButton => Target >= InputControlType.LeftTrigger;
    }

    // A stick or pad: four one-sided controls of its own, fed from the device's raw axes.
    public class TwoAxisInputControl
    {
        public readonly OneAxisInputControl Left = new OneAxisInputControl(), Right = new OneAxisInputControl(),
            Up = new OneAxisInputControl(), Down = new OneAxisInputControl();
        public ulong UpdateTick { get; private set; }
        public float X => Right.Value - Left.Value;
        public float Y => Up.Value - Down.Value;
        public Vector2 Value => new Vector2(X, Y);

        public void UpdateWithAxes(float x, float y, ulong tick, float deltaTime)
        {
            Left.UpdateWithValue(Math.Max(0f, -x), tick, deltaTime);
            Right.UpdateWithValue(Math.Max(0f, x), tick, deltaTime);
            Up.UpdateWithValue(Math.Max(0f, y), tick, deltaTime);
            Down.UpdateWithValue(Math.Max(0f, -y), tick, deltaTime);
            if (tick > UpdateTick) UpdateTick = tick;
        }

        public void Commit() { Left.Commit(); Right.Commit(); Up.Commit(); Down.Commit(); }
    }

    public class InputDevice
    {
        private readonly InputControl[] byTarget = new InputControl[Enum.GetValues(typeof(InputControlType)).Length];
        private readonly List<InputControl> controls = new List<InputControl>();
        public string Name { get; protected set; } = "";
        public bool IsAttached { get; internal set; }
        public ReadOnlyCollection<InputControl> Controls => controls.AsReadOnly();
        public TwoAxisInputControl LeftStick { get; } = new TwoAxisInputControl();
        public TwoAxisInputControl RightStick { get; } = new TwoAxisInputControl();
        public TwoAxisInputControl DPad { get; } = new TwoAxisInputControl();

        public InputDevice() { }
        public InputDevice(string name) { Name = name; }

        public InputControl AddControl(InputControlType target, string handle)
        {
            InputControl c = new InputControl(target);
            byTarget[(int)target] = c;
            controls.Add(c);
            return c;
        }

        public InputControl GetControl(InputControlType target) => byTarget[(int)target] ?? InputControl.Null;
        public InputControl Action1 => GetControl(InputControlType.Action1);
        public InputControl Action4 => GetControl(InputControlType.Action4);
        public InputControl LeftTrigger => GetControl(InputControlType.LeftTrigger);
        public InputControl RightTrigger => GetControl(InputControlType.RightTrigger);

        public bool AnyButtonIsPressed
        {
            get { foreach (InputControl c in controls) if (c.IsButton && c.IsPressed) return true; return false; }
        }

        // Called once a tick by the input manager; a device sets its controls here.
        public virtual void Update(ulong updateTick, float deltaTime) { }

        // Makes this tick's values current, sticks included.
        public void Commit(ulong updateTick, float deltaTime)
        {
            Stick(LeftStick, InputControlType.LeftStickLeft, InputControlType.LeftStickRight, InputControlType.LeftStickUp, InputControlType.LeftStickDown, updateTick, deltaTime);
            Stick(RightStick, InputControlType.RightStickLeft, InputControlType.RightStickRight, InputControlType.RightStickUp, InputControlType.RightStickDown, updateTick, deltaTime);
            Stick(DPad, InputControlType.DPadLeft, InputControlType.DPadRight, InputControlType.DPadUp, InputControlType.DPadDown, updateTick, deltaTime);
            foreach (InputControl c in controls) c.Commit();
        }

        private void Stick(TwoAxisInputControl s, InputControlType l, InputControlType r, InputControlType u, InputControlType d, ulong tick, float dt)
        {
            if (byTarget[(int)l] == null && byTarget[(int)r] == null && byTarget[(int)u] == null && byTarget[(int)d] == null) return;
            s.UpdateWithAxes(GetControl(r).NextRawValue - GetControl(l).NextRawValue, GetControl(u).NextRawValue - GetControl(d).NextRawValue, tick, dt);
            s.Commit();
        }
    }

    public static class InputManager
    {
        private static readonly List<InputDevice> devices = new List<InputDevice>();
        public static bool IsSetup { get; private set; }
        public static bool InvertYAxis;
        public static ulong CurrentTick { get; private set; }
        public static ReadOnlyCollection<InputDevice> Devices => devices.AsReadOnly();

        public static void AttachDevice(InputDevice d)
        {
            if (d == null || d.IsAttached) return;
            d.IsAttached = true;
            devices.Add(d);
        }

        public static void DetachDevice(InputDevice d)
        {
            if (d == null || !d.IsAttached) return;
            d.IsAttached = false;
            devices.Remove(d);
        }

        internal static void Setup() { IsSetup = true; }

        // The devices go with the manager, as on a scene change.
        internal static void Reset()
        {
            foreach (InputDevice d in devices.ToArray()) DetachDevice(d);
            IsSetup = false;
        }

        internal static void Update(float deltaTime)
        {
            CurrentTick++;
            UpdateDevices(deltaTime);
            foreach (InputDevice d in devices.ToArray()) d.Commit(CurrentTick, deltaTime);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void UpdateDevices(float deltaTime)
        {
            foreach (InputDevice d in devices.ToArray()) d.Update(CurrentTick, deltaTime);
        }
    }

    // The component that runs the input manager: set up while enabled, one update a frame.
    public class InControlManager : MonoBehaviour
    {
        void OnEnable() { InputManager.Setup(); }
        void OnDisable() { InputManager.Reset(); }
        void Update() { InputManager.Update(Time.unscaledDeltaTime); }
    }

    public abstract class BindingSource
    {
        public abstract float GetValue(InputDevice device);
    }

    public class DeviceBindingSource : BindingSource
    {
        public InputControlType Control { get; private set; }
        public DeviceBindingSource(InputControlType control) { Control = control; }
        /// <summary>
        /// In this stub a binding on a null device reads 0. In InControl, an action set whose
        /// Device is null reads the active device instead.
        /// </summary>
        public override float GetValue(InputDevice device) => device == null ? 0f : device.GetControl(Control).Value;
    }

    public class PlayerAction
    {
        private readonly List<BindingSource> bindings = new List<BindingSource>();
        public readonly string Name;
        public readonly PlayerActionSet Owner;
        public PlayerAction(string name, PlayerActionSet owner) { Name = name; Owner = owner; owner.Actions.Add(this); }
        public ReadOnlyCollection<BindingSource> Bindings => bindings.AsReadOnly();
        public void AddDefaultBinding(InputControlType control) { bindings.Add(new DeviceBindingSource(control)); }
        // The strongest of its bindings on the set's device.
        public float Value
        {
            get { float v = 0f; foreach (BindingSource b in bindings) v = Math.Max(v, b.GetValue(Owner.Device)); return v; }
        }
        public bool IsPressed => Value > 0.5f;
    }

    public class PlayerTwoAxisAction
    {
        private readonly PlayerAction negX, posX, negY, posY;
        internal PlayerTwoAxisAction(PlayerAction negX, PlayerAction posX, PlayerAction negY, PlayerAction posY)
        { this.negX = negX; this.posX = posX; this.negY = negY; this.posY = posY; }
        public float X => posX.Value - negX.Value;
        public float Y => posY.Value - negY.Value;
    }

    public abstract class PlayerActionSet
    {
        internal readonly List<PlayerAction> Actions = new List<PlayerAction>();
        // The device the actions read; null reads nothing.
        public InputDevice Device { get; set; }
        protected PlayerAction CreatePlayerAction(string name) => new PlayerAction(name, this);
        protected PlayerTwoAxisAction CreateTwoAxisPlayerAction(PlayerAction negX, PlayerAction posX, PlayerAction negY, PlayerAction posY)
            => new PlayerTwoAxisAction(negX, posX, negY, posY);
    }
}
