// Stand-in for UnityEngine's physics classes (Collider, BoxCollider, CapsuleCollider, WheelCollider,
// CharacterController, Rigidbody, Physics, RaycastHit) (the engine is not available here). There is no
// simulation: bodies and colliders hold what is set on them, and raycasts hit box colliders for real.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { Ignore = 1 }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public float distance { get; set; }
    }

    public class Collider : Component
    {
        private bool _enabled = true;

        public bool enabled { get => _enabled; set => _enabled = value; }
        public bool isTrigger { get; set; }

        // The Rigidbody on this object or the nearest parent.
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        // Tests only this collider, so other objects in the way do not block the hit.
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!enabled || !gameObject.activeInHierarchy) return false;
            return Hit(ray.origin, ray.direction, maxDistance, ref hitInfo);
        }

        internal virtual bool Hit(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hit) => false;
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        // The box's corners lie at position + rotation * Scale(lossyScale, center ± size / 2).
        public override Bounds bounds
        {
            get
            {
                Transform t = transform;
                Quaternion rot = t.rotation;
                Vector3 pos = t.position, scale = t.lossyScale, half = size * 0.5f;
                var box = new Bounds(pos + rot * Vector3.Scale(scale, center - half), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    var corner = center + new Vector3((i & 1) != 0 ? half.x : -half.x, (i & 2) != 0 ? half.y : -half.y, (i & 4) != 0 ? half.z : -half.z);
                    box.Encapsulate(pos + rot * Vector3.Scale(scale, corner));
                }
                return box;
            }
        }

        internal override bool Hit(Vector3 origin, Vector3 direction, float maxDistance, ref RaycastHit hit)
        {
            direction = direction.normalized;
            if (direction.sqrMagnitude < 1e-12f) return false;
            Transform t = transform;
            Quaternion inv = Quaternion.Inverse(t.rotation);
            Vector3 s = t.lossyScale;
            if (MathF.Abs(s.x) < 1e-9f || MathF.Abs(s.y) < 1e-9f || MathF.Abs(s.z) < 1e-9f) return false;
            // Into the collider's unscaled local space; a ray parameter is still a world distance there.
            Vector3 o = inv * (origin - t.position), d = inv * direction;
            o = new Vector3(o.x / s.x, o.y / s.y, o.z / s.z);
            d = new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
            Vector3 lo = center - size * 0.5f, hi = center + size * 0.5f;
            float tNear = float.NegativeInfinity, tFar = float.PositiveInfinity;
            int axis = -1;
            for (int i = 0; i < 3; i++)
            {
                float oi = i == 0 ? o.x : i == 1 ? o.y : o.z, di = i == 0 ? d.x : i == 1 ? d.y : d.z;
                float li = i == 0 ? lo.x : i == 1 ? lo.y : lo.z, hiI = i == 0 ? hi.x : i == 1 ? hi.y : hi.z;
                if (MathF.Abs(di) < 1e-12f)
                {
                    if (oi < li || oi > hiI) return false;
                    continue;
                }
                float t1 = (li - oi) / di, t2 = (hiI - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tNear) { tNear = t1; axis = i; }
                if (t2 < tFar) tFar = t2;
                if (tNear > tFar) return false;
            }
            // A ray that starts inside the box does not hit it (as in Unity).
            if (axis < 0 || tNear < 0f || tNear > maxDistance) return false;
            hit.collider = this;
            hit.distance = tNear;
            hit.point = origin + direction * tNear;
            return true;
        }
    }

    public class CapsuleCollider : Collider { }

    public class WheelCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float mass { get; set; } = 20f;
        public float suspensionDistance { get; set; } = 0.3f;
        // A struct returned by value: read, change the copy, write it back.
        public JointSpring suspensionSpring { get; set; } = new JointSpring { spring = 35000f, damper = 4500f, targetPosition = 0.5f };
        public float forceAppPointDistance { get; set; }
        public float motorTorque { get; set; }
    }

    public class CharacterController : Collider
    {
        public float height { get; set; } = 2f;
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        // In the body's local space.
        public Vector3 centerOfMass { get; set; }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        // Without a simulation the body's pose is its transform's.
        public Vector3 position { set => transform.position = value; }
        public Quaternion rotation { set => transform.rotation = value; }
    }

    public static class Physics
    {
        // Every hit along the ray, in no particular order.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction queryTriggerInteraction)
        {
            var hits = new List<RaycastHit>();
            foreach (BoxCollider c in Object.FindObjectsOfType<BoxCollider>())
            {
                if (c == null || !c.enabled || !c.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && queryTriggerInteraction == QueryTriggerInteraction.Ignore) continue;
                var hit = default(RaycastHit);
                if (c.Hit(origin, direction, maxDistance, ref hit)) hits.Add(hit);
            }
            return hits.ToArray();
        }
    }
}
