/*
 * Keeps process-wide lists of live game objects by running Harmony postfixes after the game's own
 * Start, Awake and Throw methods, so other code can scan the lists instead of searching the scene.
 * Each registry exposes a public static Live list that only grows through these postfixes or the
 * public Add helpers. Destroyed objects compare equal to null under Unity's rules, so entries can
 * become null and readers must skip them. ColliderInfo is a plain record of what is known about
 * one collider.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace EnhancedBots
{
    // What is known about one collider in the arena.
    internal sealed class ColliderInfo
    {
        public bool      Ignore;
        public bool      Destructible;
        public GhostPlatform Ghost;
        public PillarHandler Pillar;
        public TreadMill     Belt;
        public FallingRock   Rock;
    }
    // Registries of live objects, filled by postfixes on the game's own
    // Start/Awake methods. Destroyed entries are pruned once a list grows large.
    [HarmonyPatch(typeof(RayCastForward), "Start")]
    internal static class BulletRegistry
    {
        public static readonly List<RayCastForward> Live = new List<RayCastForward>();
        /// <summary>
        /// Harmony binds __instance to the object whose Start just ran, so each bullet registers
        /// itself once it has started.
        /// </summary>
        private static void Postfix(RayCastForward __instance)
        {
            // Contains keeps an instance from being listed twice.
            if (__instance != null && !Live.Contains(__instance)) Live.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(TriggerDamage), "Awake")]
    internal static class TriggerDamageRegistry
    {
        public static readonly List<TriggerDamage> Live = new List<TriggerDamage>();
        private static void Postfix(TriggerDamage __instance)
        {
            if (__instance == null) return;
            // Pruning only happens while the list holds more than 400 entries; for example, at 401
            // entries with 50 destroyed, the list drops to 351 and then gains the new one.
            if (Live.Count > 400) Live.RemoveAll(delegate(TriggerDamage t) { return t == null; });
            Live.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(BlackHole), "Start")]
    internal static class BlackHoleRegistry
    {
        public static readonly List<BlackHole> Live = new List<BlackHole>();
        private static void Postfix(BlackHole __instance)
        {
            if (__instance == null) return;
            // Same scheme as the other registries, with a lower threshold of 100 entries.
            if (Live.Count > 100) Live.RemoveAll(delegate(BlackHole b) { return b == null; });
            Live.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(WeaponPickUp), "Start")]
    internal static class PickupRegistry
    {
        public static readonly List<WeaponPickUp> Live = new List<WeaponPickUp>();
        private static void Postfix(WeaponPickUp __instance)
        {
            if (__instance == null) return;
            if (Live.Count > 400) Live.RemoveAll(delegate(WeaponPickUp w) { return w == null; });
            Live.Add(__instance);
        }
    }
    [HarmonyPatch(typeof(KillingFloor), "Start")]
    internal static class KillFloorRegistry
    {
        public static readonly List<KillingFloor> Live = new List<KillingFloor>();
        private static void Postfix(KillingFloor __instance) { Add(__instance); }
        /// <summary>
        /// Public so a floor can also be registered directly, with the same null and duplicate
        /// checks as the postfix.
        /// </summary>
        public static void Add(KillingFloor k)
        {
            if (k != null && !Live.Contains(k)) Live.Add(k);
        }
    }
    [HarmonyPatch(typeof(BombSpawn), "Start")]
    internal static class BombRegistry
    {
        public static readonly List<BombSpawn> Live = new List<BombSpawn>();
        private static void Postfix(BombSpawn __instance) { Add(__instance); }
        public static void Add(BombSpawn b)
        {
            if (b != null && !Live.Contains(b)) Live.Add(b);
        }
    }
    [HarmonyPatch(typeof(SpawnObjectAfterDelay), "Start")]
    internal static class DelayedSpawnRegistry
    {
        public static readonly List<SpawnObjectAfterDelay> Live = new List<SpawnObjectAfterDelay>();
        /// <summary>
        /// Maps a spawned prefab to whether it contains an Explosion anywhere in its hierarchy.
        /// </summary>
        private static readonly Dictionary<GameObject, bool> explodes =
            new Dictionary<GameObject, bool>();
        private static void Postfix(SpawnObjectAfterDelay __instance)
        {
            if (__instance == null) return;
            if (Live.Count > 400) Live.RemoveAll(delegate(SpawnObjectAfterDelay s) { return s == null; });
            Live.Add(__instance);
        }
        // GetComponentInChildren walks a prefab's whole hierarchy, so the
        // answer is cached per prefab.
        public static bool Explodes(SpawnObjectAfterDelay s)
        {
            GameObject o = s.objectToSpawn;
            if (o == null) return false;
            bool e;
            if (!explodes.TryGetValue(o, out e))
            {
                // Once more than 100 prefabs are cached the whole map is cleared, which bounds its
                // size at the cost of recomputing entries.
                if (explodes.Count > 100) explodes.Clear();
                // Passing true also counts Explosion components on inactive children.
                e = o.GetComponentInChildren<Explosion>(true) != null;
                explodes[o] = e;
            }
            return e;
        }
    }

    // Who threw each weapon pickup; only the latest throw per pickup and the
    // most recent throws overall are kept.
    [HarmonyPatch(typeof(WeaponPickUp), "Throw")]
    internal static class ThrowRegistry
    {
        public static readonly List<KeyValuePair<WeaponPickUp, Controller>> Live =
            new List<KeyValuePair<WeaponPickUp, Controller>>();
        /// <summary>
        /// Harmony matches d by name to Throw's own parameter, which this registry records as the
        /// thrower.
        /// </summary>
        private static void Postfix(WeaponPickUp __instance, Controller d)
        {
            if (__instance == null) return;
            // Walks backwards so RemoveAt does not skip entries; destroyed pickups and any earlier
            // throw of this same pickup are removed.
            for (int i = Live.Count - 1; i >= 0; i--)
                if (Live[i].Key == null || Live[i].Key == __instance) Live.RemoveAt(i);
            // Dropping the oldest entry whenever more than 32 remain keeps the list at no more
            // than 33 entries after each add.
            if (Live.Count > 32) Live.RemoveAt(0);
            Live.Add(new KeyValuePair<WeaponPickUp, Controller>(__instance, d));
        }
    }
}
