// Stand-in for the Unity engine's physics queries (UnityEngine.Physics, Collider, BoxCollider,
// Rigidbody, RaycastHit): rays and spheres really tested against the active box colliders,
// oriented and scaled by their transforms. Bodies hold a velocity; nothing is simulated.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public enum ForceMode { VelocityChange = 2 }

    public struct RaycastHit
    {
        public Vector3 m_Point;
        public Vector3 m_Normal;
        public float m_Distance;
        /// <summary>The collider's instance ID.</summary>
        public int m_Collider;

        public Vector3 point => m_Point;
        public float distance => m_Distance;
        public Collider collider => Object.FromInstanceID(m_Collider) as Collider;
    }

    public abstract class Collider : Component
    {
        internal static readonly List<Collider> All = new();

        protected Collider() => All.Add(this);

        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>Where a ray from outside first enters, within reach.</summary>
        internal abstract bool Enter(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal);
        internal abstract bool Touches(Vector3 centre, float radius);

        internal override void Kill()
        {
            All.Remove(this);
            base.Kill();
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override bool Enter(Vector3 origin, Vector3 direction, float reach, out float distance, out Vector3 normal)
        {
            distance = 0;
            normal = default;
            Quaternion turn = transform.rotation, back = Quaternion.Inverse(turn);
            Vector3 s = transform.lossyScale;
            // In the box's own unscaled frame the ray keeps its world length per unit of t.
            Vector3 o = Unscale(back * (origin - transform.position), s) - center;
            Vector3 d = Unscale(back * direction, s);
            float[] from = { o.x, o.y, o.z }, step = { d.x, d.y, d.z }, half = { size.x / 2, size.y / 2, size.z / 2 };
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                if (MathF.Abs(step[i]) < 1e-9f)
                {
                    if (MathF.Abs(from[i]) > half[i]) return false;
                    continue;
                }
                float a = (-half[i] - from[i]) / step[i], b = (half[i] - from[i]) / step[i];
                if (MathF.Min(a, b) > enter) { enter = MathF.Min(a, b); axis = i; }
                exit = MathF.Min(exit, MathF.Max(a, b));
            }
            // A ray that starts inside the box does not hit it, as in Unity.
            if (axis < 0 || enter < 0 || exit < enter || enter > reach) return false;
            var local = new Vector3(axis == 0 ? -MathF.Sign(d.x) : 0, axis == 1 ? -MathF.Sign(d.y) : 0, axis == 2 ? -MathF.Sign(d.z) : 0);
            normal = (turn * Unscale(local, s)).normalized;
            distance = enter;
            return true;
        }

        internal override bool Touches(Vector3 centre, float radius)
        {
            Vector3 s = transform.lossyScale;
            Vector3 p = Quaternion.Inverse(transform.rotation) * (centre - transform.TransformPoint(center));
            Vector3 half = new(MathF.Abs(size.x * s.x) / 2, MathF.Abs(size.y * s.y) / 2, MathF.Abs(size.z * s.z) / 2);
            Vector3 gap = new(MathF.Max(MathF.Abs(p.x) - half.x, 0), MathF.Max(MathF.Abs(p.y) - half.y, 0), MathF.Max(MathF.Abs(p.z) - half.z, 0));
            return gap.sqrMagnitude <= radius * radius;
        }

        private static Vector3 Unscale(Vector3 v, Vector3 s) => new(v.x / s.x, v.y / s.y, v.z / s.z);
    }

    public sealed class Rigidbody : Component
    {
        public float mass { get; set; } = 1f;
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
        /// <summary>
        /// Always the transform's position in this stub, while Unity's worldCenterOfMass follows
        /// the body's centerOfMass, which by default comes from its colliders.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;

        /// <summary>A change of velocity, the one mode there is here.</summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += force;
    }

    public static class Physics
    {
        /// <summary>Every layer but 2, Ignore Raycast.</summary>
        public const int DefaultRaycastLayers = -5;

        private static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction triggers) =>
            Collider.All.Where(c => c.gameObject.activeInHierarchy && (mask & (1 << c.gameObject.layer)) != 0
                && !(c.isTrigger && triggers == QueryTriggerInteraction.Ignore));

        private static RaycastHit[] Hits(Vector3 origin, Vector3 direction, float reach, int mask, QueryTriggerInteraction triggers)
        {
            Vector3 d = direction.normalized;
            var hits = new List<RaycastHit>();
            foreach (Collider c in Candidates(mask, triggers))
                if (c.Enter(origin, d, reach, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { m_Point = origin + d * t, m_Normal = n, m_Distance = t, m_Collider = c.GetInstanceID() });
            // Hits come sorted nearest first in this stub; Unity's RaycastAll and RaycastNonAlloc
            // give them in no set order.
            return hits.OrderBy(h => h.m_Distance).ToArray();
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction).Length > 0;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            RaycastHit[] hits = Hits(origin, direction, maxDistance, layerMask, queryTriggerInteraction);
            int n = Math.Min(hits.Length, results.Length);
            for (int i = 0; i < n; i++) results[i] = hits[i];
            return n;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Il2CppReferenceArray<Collider> results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (Collider c in Candidates(layerMask, queryTriggerInteraction))
                if (n < results.Length && c.Touches(position, radius)) results[n++] = c;
            return n;
        }
    }
}
