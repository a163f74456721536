// Stand-in for Unity's physics: box colliders on transforms, rigidbody fields, and the queries the plug-in
// makes (ray casts and box and sphere overlaps against enabled BoxColliders on active objects, with the
// layer mask and trigger rule). There is no simulation: nothing moves unless the host or a test moves it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        /// <summary>
        /// A collider other than a box reports a zero-size bounds at its transform's position in
        /// this stub, whereas Unity gives the world-space box around the collider's actual shape.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        // The box's corners in the world.
        internal IEnumerable<Vector3> Corners()
        {
            for (int i = 0; i < 8; i++)
                yield return transform.TransformPoint(center + Vector3.Scale(size * 0.5f, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        }
        public override Bounds bounds
        {
            get
            {
                Vector3[] c = Corners().ToArray();
                Bounds b = new Bounds(c[0], Vector3.zero);
                foreach (Vector3 p in c) b.Encapsulate(p);
                return b;
            }
        }
        internal Vector3[] Axes() => new[] { transform.right, transform.up, transform.forward };
        internal Vector3 Half() { Vector3 s = Vector3.Scale(transform.lossyScale, size) * 0.5f; return new Vector3(Math.Abs(s.x), Math.Abs(s.y), Math.Abs(s.z)); }
        internal Vector3 WorldCenter() => transform.TransformPoint(center);
    }

    public class Renderer : Component
    {
        public bool enabled = true;
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity, angularVelocity;
        public float mass = 1f;
        public bool isKinematic;
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// Always the transform's position in this stub; in Unity it is the centre of mass in world
        /// space, which can sit away from the transform's origin.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
    }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Always the collider's transform here; Unity returns the transform of the attached
        /// rigidbody when there is one, and the collider's only otherwise.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        public Collider collider;
        public Vector3 relativeVelocity;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
        /// <summary>
        /// Like RaycastHit, this stub skips Unity's preference for the attached rigidbody's
        /// transform over the collider's.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public static class Physics
    {
        public static Vector3 gravity = new Vector3(0f, -9.81f, 0f);

        private static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
        {
            foreach (GameObject g in EngineLoop.objects)
            {
                if (g.destroyed || !g.activeInHierarchy || ((mask >> g.layer) & 1) == 0) continue;
                foreach (Component c in g.components)
                    if (c is BoxCollider b && !b.destroyed && b.enabled && !(b.isTrigger && q == QueryTriggerInteraction.Ignore)) yield return b;
            }
        }

        // Every box the ray enters within maxDistance, in no set order, as the engine returns them.
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            int n = 0;
            Vector3 dir = direction.normalized;
            foreach (BoxCollider b in Boxes(layerMask, q))
            {
                if (n >= results.Length) break;
                Vector3[] axes = b.Axes();
                Vector3 half = b.Half(), rel = origin - b.WorldCenter();
                float tin = float.NegativeInfinity, tout = float.PositiveInfinity;
                int hitAxis = 0; float hitSign = 1f;
                bool miss = false;
                for (int i = 0; i < 3 && !miss; i++)
                {
                    float o = Vector3.Dot(rel, axes[i]), d = Vector3.Dot(dir, axes[i]);
                    if (Math.Abs(d) < 1e-8f) { if (Math.Abs(o) > half[i]) miss = true; continue; }
                    float t1 = (-half[i] - o) / d, t2 = (half[i] - o) / d;
                    float sign = -1f;
                    if (t1 > t2) { float s = t1; t1 = t2; t2 = s; sign = 1f; }
                    if (t1 > tin) { tin = t1; hitAxis = i; hitSign = sign; }
                    tout = Math.Min(tout, t2);
                    if (tin > tout) miss = true;
                }
                // A ray that starts inside a box does not hit it, as in the engine.
                if (miss || tin < 0f || tin > maxDistance) continue;
                results[n++] = new RaycastHit { point = origin + dir * tin, normal = axes[hitAxis] * hitSign, distance = tin, collider = b };
            }
            return n;
        }

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int mask, QueryTriggerInteraction q)
        {
            Vector3[] qa = { orientation * Vector3.right, orientation * Vector3.up, orientation * Vector3.forward };
            int n = 0;
            foreach (BoxCollider b in Boxes(mask, q))
            {
                if (n >= results.Length) break;
                if (BoxesMeet(center, qa, halfExtents, b.WorldCenter(), b.Axes(), b.Half())) results[n++] = b;
            }
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int mask, QueryTriggerInteraction q)
        {
            int n = 0;
            foreach (BoxCollider b in Boxes(mask, q))
            {
                if (n >= results.Length) break;
                Vector3[] axes = b.Axes();
                Vector3 half = b.Half(), rel = position - b.WorldCenter(), closest = b.WorldCenter();
                for (int i = 0; i < 3; i++) closest += axes[i] * Mathf.Clamp(Vector3.Dot(rel, axes[i]), -half[i], half[i]);
                if ((closest - position).sqrMagnitude <= radius * radius) results[n++] = b;
            }
            return n;
        }

        // Separating-axis test of two oriented boxes.
        private static bool BoxesMeet(Vector3 ca, Vector3[] a, Vector3 ha, Vector3 cb, Vector3[] b, Vector3 hb)
        {
            List<Vector3> tests = new List<Vector3>(a.Concat(b));
            foreach (Vector3 x in a) foreach (Vector3 y in b) { Vector3 c = Vector3.Cross(x, y); if (c.sqrMagnitude > 1e-8f) tests.Add(c.normalized); }
            Vector3 d = cb - ca;
            foreach (Vector3 axis in tests)
            {
                float ra = 0, rb = 0;
                for (int i = 0; i < 3; i++) { ra += ha[i] * Math.Abs(Vector3.Dot(a[i], axis)); rb += hb[i] * Math.Abs(Vector3.Dot(b[i], axis)); }
                if (Math.Abs(Vector3.Dot(d, axis)) > ra + rb) return false;
            }
            return true;
        }
    }
}

namespace UnityEngine
{
    public struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask m) => m.value;
        public static implicit operator LayerMask(int v) => new LayerMask { value = v };
    }
}
