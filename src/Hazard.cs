using UnityEngine;

namespace EnhancedBots
{
    // A hazard is either a box or a segment with a radius. Either shape may move
    // at a constant velocity.
    //
    // Distance(p): the distance at t=0. When the hazard moves fast enough, it is
    // the lowest distance over a few samples within the look-ahead time.
    internal sealed class Hazard
    {
        public bool IsSegment;
        public Bounds Box;
        public Vector3 A, B, Vel, VelB;
        public float Speed, Radius;
        public string Kind = "spikes";
        public float Angle, AngVel;
        public bool Moving;

        /// <summary>
        /// Returns every field to its initial value, including Kind, so a reused instance keeps
        /// nothing from its last use.
        /// </summary>
        public void Reset()
        {
            IsSegment = false;
            Box = default;
            A = B = Vel = VelB = Vector3.zero;
            Speed = 0;
            Radius = 0;
            Kind = "spikes";
            Angle = AngVel = 0;
            Moving = false;
        }

        public float DistanceAtTime(Vector3 p, float t) => DistanceAt(p, t);

        public float Distance(Vector3 p, float lookAhead) => Distance(p, lookAhead, float.MaxValue);

        // `cutoff` skips the look-ahead samples when even the fastest approach
        // (d - Speed * lookAhead) cannot get below it. t=0 is always sampled.
        public float Distance(Vector3 p, float lookAhead, float cutoff)
        {
            float d = DistanceAt(p, 0);
            // Hazards at 0.1 units per second or slower are only sampled at t=0.
            if (lookAhead > 0 && Speed > 0.1f && d - Speed * lookAhead < cutoff)
                for (int n = Speed * lookAhead > 1.5f ? 4 : 2, k = 1; k <= n; k++)
                    d = Mathf.Min(d, DistanceAt(p, lookAhead * k / n));
            return d;
        }

        // x is ignored: distances are measured in the y-z plane.
        float DistanceAt(Vector3 p, float t)
        {
            // Zeroing x before the shape test keeps depth out of the distance.
            p.x = 0;
            if (IsSegment)
            {
                var a = A + Vel * t;
                var b = B + VelB * t;
                a.x = 0; b.x = 0;
                var ab = b - a;
                // A segment whose ends nearly coincide is treated as the point at a, avoiding a
                // division by zero.
                float u = ab.sqrMagnitude > 1e-6f
                    ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0;
                // Radius is taken from the centre-line distance; inside the capsule the result is
                // clamped to 0.
                return Mathf.Max(0, Vector3.Distance(p, a + ab * u) - Radius);
            }
            // Only the box centre moves with Vel; extents stay fixed, and VelB applies only to
            // segments.
            var c = Box.center + Vel * t;
            var e = Box.extents;
            // Each axis contributes only its excess beyond the box, so a point inside gives 0.
            // Point (y 5, z 0) against centre 0 and extents 3 and 1 gives dy 2, dz 0, distance 2.
            float dy = Mathf.Max(0, Mathf.Abs(p.y - c.y) - e.y);
            float dz = Mathf.Max(0, Mathf.Abs(p.z - c.z) - e.z);
            return Mathf.Sqrt(dy * dy + dz * dz);
        }
    }
}
