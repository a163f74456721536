/*
 * Turns a weapon index into ModFacts using the weapon registry. A negative index or one the
 * registry does not return gives default facts with Known false. An entry without a definition is
 * treated as a vanilla weapon and keeps its own index as BaseIndex. A defined weapon also gets its
 * base index, copy flag, charge time and, for a behaviour derived from WeaponBehaviour, flags
 * saying which attack and alt hooks it overrides; these are found by reflection and cached per
 * behaviour type in a static dictionary.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using WeaponFramework;

namespace EnhancedBots
{
    // Describes a weapon through Weapon Framework's registry.
    internal static class FrameworkBridge
    {
        public const string Guid = "stickfight.weaponframework";

        public static bool Ready { get { return WeaponRegistry.IsReady; } }

        public static ModFacts Describe(int index)
        {
            ModFacts f = new ModFacts();
            // Negative indexes return the empty facts without asking the registry.
            if (index < 0) return f;

            WeaponFramework.WeaponInfo w = WeaponRegistry.GetByIndex(index);
            if (w == null) return f;
            f.Known = true;
            f.Category = w.Category ?? "";
            f.Id = w.Id ?? "";
            f.BaseIndex = index;

            WeaponDefinition d = w.Definition;
            if (d == null) return f; // a vanilla weapon

            f.Defined = true;
            // The base index is the existing vanilla weapon when there is one, else .Base.
            f.Copy = !d.Existing.HasValue;
            // An Existing of 5 gives BaseIndex 5 with Copy false; with no Existing, BaseIndex is
            // Base and Copy is true.
            f.BaseIndex = d.Existing.HasValue ? (int)d.Existing.Value : (int)d.Base;
            f.ChargeTime = d.ChargeTime;

            Type beh = d.Behaviour;
            if (beh != null && typeof(WeaponBehaviour).IsAssignableFrom(beh))
            {
                Hooks h = HooksOf(beh);
                f.CustomAttack = h.Attack;
                f.AltFire = h.Alt;
                // Held use only counts for a weapon without a charge time.
                f.HoldToUse = h.Held && d.ChargeTime <= 0f;
            }
            return f;
        }

        // Which hooks this behaviour overrides, cached per type.
        private static Hooks HooksOf(Type t)
        {
            Hooks h;
            // On a miss the struct starts with all flags false and is filled below.
            if (hooks.TryGetValue(t, out h)) return h;

            h.Attack = Overrides(t, "OnAttack", None);
            // Alt fire is set if any one of the three alt hooks is overridden.
            h.Alt = Overrides(t, "OnAltPressed", None)
                 || Overrides(t, "OnAltHeld", OneFloat)
                 || Overrides(t, "OnAltReleased", OneFloat);
            h.Held = Overrides(t, "OnAttackHeld", OneFloat) || Overrides(t, "OnAttackReleased", OneFloat);
            hooks[t] = h;
            return h;
        }

        private static bool Overrides(Type t, string name, Type[] args)
        {
            try
            {
                // Looks for a public instance method with exactly these parameters, inherited ones
                // included; when the type does not override it, DeclaringType is WeaponBehaviour
                // and the result is false. Any reflection exception also gives false.
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public, null, args, null);
                return m != null && m.DeclaringType != typeof(WeaponBehaviour);
            }
            catch { return false; }
        }

        private static readonly Dictionary<Type, Hooks> hooks = new Dictionary<Type, Hooks>();
        private static readonly Type[] None = new Type[0];
        private static readonly Type[] OneFloat = new Type[] { typeof(float) };

        private struct Hooks { public bool Attack, Alt, Held; }
    }
}
