// Small working replacement for the Weapon Framework plug-in (GUID stickfight.weaponframework): a registry of
// weapons by index, each with its id, category and, for a weapon the framework defines, its definition.
using System;
using System.Collections.Generic;
using BepInEx;

namespace WeaponFramework
{
    [BepInPlugin("stickfight.weaponframework", "Weapon Framework", "1.0.0")]
    public class WeaponFrameworkPlugin : BaseUnityPlugin
    {
        void Awake() { WeaponRegistry.IsReady = true; }
    }

    public class WeaponDefinition
    {
        // The slot of the existing game weapon that this definition changes; null for a new weapon.
        public int? Existing;
        // The game weapon that a new weapon is copied from.
        public int Base;
        public float ChargeTime;
        // A WeaponBehaviour subclass, or null.
        public Type Behaviour;
    }

    public class WeaponInfo
    {
        public string Id;
        public string Category;
        public WeaponDefinition Definition;
    }

    // What a framework weapon does; a subclass overrides the hooks it uses.
    public class WeaponBehaviour
    {
        public virtual void OnAttack() { }
        public virtual void OnAttackHeld(float heldFor) { }
        public virtual void OnAttackReleased(float heldFor) { }
        public virtual void OnAltPressed() { }
        public virtual void OnAltHeld(float heldFor) { }
        public virtual void OnAltReleased(float heldFor) { }
    }

    public static class WeaponRegistry
    {
        private static readonly Dictionary<int, WeaponInfo> byIndex = new Dictionary<int, WeaponInfo>();
        public static bool IsReady { get; internal set; }

        public static void Register(int index, WeaponInfo info) { byIndex[index] = info; }
        public static WeaponInfo GetByIndex(int index) => byIndex.TryGetValue(index, out WeaponInfo w) ? w : null;
    }
}
