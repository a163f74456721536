/*
 * Tracks the GhostPlatform objects in the scene and predicts when each one is solid. Refresh
 * rescans at most once per second of unscaled time and rebuilds its records only when a hash of
 * the platform count and instance ids changes. It then calls Learn, which during a fight records
 * the top height and z span of each floor-like terrain collider. VanishIn, AppearIn, SolidUntil
 * and FadingSoon read each platform's private isOn and counter fields through field refs, and
 * return 99 when those refs are unavailable. Of looks up the record for a given GhostPlatform.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EnhancedBots
{
    // Ghost platforms fade and return on timers, each with its own rhythm.
    // Without this the bots walk straight off when one is gone.
    internal static class Ghosts
    {
        /// <summary>
        /// Each of these refs is null if its field is missing, and every timing query checks for
        /// that.
        /// </summary>
        private static readonly HarmonyLib.AccessTools.FieldRef<GhostPlatform, bool> isOn = Ref<bool>("isOn");
        private static readonly HarmonyLib.AccessTools.FieldRef<GhostPlatform, float> counter = Ref<float>("counter");

        private static HarmonyLib.AccessTools.FieldRef<GhostPlatform, T> Ref<T>(string name)
        {
            try { return HarmonyLib.AccessTools.FieldRefAccess<GhostPlatform, T>(name); }
            catch { return null; }
        }

        /// <summary>
        /// Plats and byPlat are always cleared and filled together.
        /// </summary>
        public readonly static List<Plat> Plats = new List<Plat>();
        private readonly static Dictionary<GhostPlatform, Plat> byPlat = new Dictionary<GhostPlatform, Plat>();
        private static float scanAt;
        private static int sceneKey;

        internal sealed class Plat
        {
            public GhostPlatform P;
            public Collider[] Cols;
            /// <summary>
            /// Once Known is set it stays true for that record, and Learn skips the platform from
            /// then on.
            /// </summary>
            public bool Known;
            /// <summary>
            /// Each top is (0, top y, centre z) and is paired by index with the matching entry in
            /// Spans.
            /// </summary>
            public readonly List<Vector3> Tops = new List<Vector3>();
            public readonly List<Vector2> Spans = new List<Vector2>();              // z min/max per collider
        }

        public static bool Any { get { return Plats.Count > 0; } }

        public static void Refresh()
        {
            if (Time.unscaledTime >= scanAt)
            {
                scanAt = Time.unscaledTime + 1f;
                GhostPlatform[] all = Object.FindObjectsOfType<GhostPlatform>();
                int key = all.Length;
                // The key starts at the count and becomes key*31+id for each platform, so a change
                // in which platforms exist, or in their order, triggers a rebuild. Int arithmetic
                // wraps on overflow.
                foreach (GhostPlatform g in all) key = key * 31 + g.GetInstanceID();
                if (key != sceneKey)
                {
                    sceneKey = key;
                    Plats.Clear();
                    byPlat.Clear();
                    foreach (GhostPlatform g in all)
                    {
                        Plat plat = new Plat { P = g };
                        List<Collider> cs = new List<Collider>();
                        foreach (Collider c in g.GetComponentsInChildren<Collider>(true))
                            if (!c.isTrigger && ((World.TerrainMask >> c.gameObject.layer) & 1) != 0) cs.Add(c);
                        plat.Cols = cs.ToArray();
                        Plats.Add(plat);
                        byPlat[g] = plat;
                    }
                }
            }
            Learn();
        }

        // A platform is only known once every collider gave its bounds.
        private static void Learn()
        {
            if (!GameManager.inFight) return;
            for (int i = 0; i < Plats.Count; i++)
            {
                Plat p = Plats[i];
                if (p.Known || p.P == null) continue;
                // Clearing on every attempt stops a partial earlier pass from piling up duplicate
                // entries.
                p.Tops.Clear(); p.Spans.Clear();
                bool complete = true;
                foreach (Collider c in p.Cols)
                {
                    if (c == null) continue;
                    Bounds b;
                    // A disabled collider that is not a box gives no usable bounds, so the
                    // platform stays unknown and is tried again on the next Refresh.
                    if (!BoundsOf(c, out b)) { complete = false; continue; }
                    if (b.size.z < 0.6f) continue;                              // vertical wall, not a floor
                    p.Tops.Add(new Vector3(0f, b.max.y, b.center.z));
                    p.Spans.Add(new Vector2(b.min.z, b.max.z));
                }
                // A platform also needs at least one floor-like collider before it counts as
                // known.
                p.Known = complete && p.Tops.Count > 0;
                if (p.Known && TasHitLog.On)
                {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder("[ghost] platform " + p.P.name +
                        " on " + p.P.onTime + " off " + p.P.offTime + " start " + p.P.startAfter + ":");
                    for (int k = 0; k < p.Tops.Count; k++)
                        sb.Append(" z ").Append(p.Spans[k].x.ToString("0.0")).Append("..").Append(p.Spans[k].y.ToString("0.0"))
                          .Append(" top ").Append(p.Tops[k].y.ToString("0.0"));
                    Plugin.Log.LogInfo(sb.ToString());
                }
            }
        }

        private static bool BoundsOf(Collider c, out Bounds b)
        {
            // A box is rebuilt from its transform, so it gives bounds even while the collider is disabled.
            BoxCollider box = c as BoxCollider;
            if (box != null)
            {
                Transform t = box.transform;
                Vector3 h = box.size * 0.5f;
                // Starting at the extremes lets the first corner set both lo and hi.
                Vector3 lo = Vector3.one * float.MaxValue, hi = Vector3.one * float.MinValue;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i pick the sign on x, y and z, which covers all eight
                    // corners.
                    Vector3 v = box.center + new Vector3(((i & 1) != 0) ? h.x : -h.x, ((i & 2) != 0) ? h.y : -h.y, ((i & 4) != 0) ? h.z : -h.z);
                    Vector3 w = t.TransformPoint(v);
                    lo = Vector3.Min(lo, w); hi = Vector3.Max(hi, w);
                }
                b = new Bounds((lo + hi) * 0.5f, hi - lo);
                return true;
            }
            b = c.bounds;
            // Any other collider's bounds count only while it is enabled.
            return c.enabled;
        }

        public static bool Solid(Plat p)
        {
            // A platform is solid if any of its colliders is enabled, so one with no colliders is
            // never solid.
            foreach (Collider c in p.Cols) if (c != null && c.enabled) return true;
            return false;
        }

        public static float VanishIn(Plat p)
        {
            if (!Solid(p)) return 0f;                  // already fading = already gone, never "grounded"
            GhostPlatform g = p.P;
            if (isOn == null || counter == null) return 99f;
            float c = counter(g);
            float up = Mathf.Max(0f, g.startAfter);
            // For example, with onTime 4, counter 1 and startAfter 0, this gives 0 + 3 + 3.1 =
            // 6.1.
            if (isOn(g)) return up + Mathf.Max(0f, g.onTime - c) + 3.1f;
            // When the platform is solid but isOn is false, this gives 0.1 at counter 0 and 0 at
            // any counter of 0.1 or more.
            return Mathf.Max(0f, 3.1f - (c + 3f));
        }

        public static float AppearIn(Plat p)
        {
            if (Solid(p)) return 0f;
            GhostPlatform g = p.P;
            if (isOn == null || counter == null) return 99f;
            float c = counter(g);
            float up = Mathf.Max(0f, g.startAfter);
            // For example, with offTime 5, counter 2 and startAfter 1, this gives 1 + 3 + 2 = 6.
            if (!isOn(g)) return up + Mathf.Max(0f, g.offTime - c) + 2f;
            return Mathf.Max(0f, 2f - (c + 3f));
        }

        public static float SolidUntil(Plat p)
        {
            if (Solid(p)) return VanishIn(p);
            // When the platform is not solid, this is the time until it appears plus onTime plus
            // 4.1. For example, AppearIn 6 with onTime 4 gives 14.1.
            return AppearIn(p) + p.P.onTime + 4.1f;
        }

        public static Plat Of(GhostPlatform g)
        {
            Plat p;
            return g != null && byPlat.TryGetValue(g, out p) ? p : null;
        }

        public static bool FadingSoon(GhostPlatform g, out bool known)
        {
            Plat p = Of(g);
            // known is false when the platform has no record or either field ref is missing, and
            // the method then returns false.
            known = p != null && isOn != null && counter != null;
            return known && VanishIn(p) < 1.8f;
        }
    }
}
