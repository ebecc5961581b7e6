// Stand-in for Unity's colliders (Collider, BoxCollider), RaycastHit, Collision and
// QueryTriggerInteraction: plain boxes only.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public abstract class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        /// <summary>
        /// Built from the box even when the collider is disabled or its object is inactive, whereas
        /// Unity's Collider.bounds is an empty box in those cases.
        /// </summary>
        public Bounds bounds
        {
            get
            {
                Box b = GetBox(0f);
                Vector3 e = Vector3.zero;
                for (int i = 0; i < 3; i++)
                {
                    Vector3 a = b.axes[i] * b.half[i];
                    e += new Vector3(Mathf.Abs(a.x), Mathf.Abs(a.y), Mathf.Abs(a.z));
                }
                return new Bounds(b.center, e * 2f);
            }
        }

        // The collider's world box, every face moved out by grow.
        internal abstract Box GetBox(float grow);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override Box GetBox(float grow)
        {
            Quaternion r = transform.rotation;
            Vector3 s = Vector3.Scale(transform.lossyScale, size);
            return new Box
            {
                center = transform.TransformPoint(center),
                axes = new[] { r * Vector3.right, r * Vector3.up, r * Vector3.forward },
                half = new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) * 0.5f + Vector3.one * grow
            };
        }
    }

    // An oriented box: its centre, its three unit axes and its half size along each.
    internal struct Box
    {
        public Vector3 center;
        public Vector3[] axes;
        public Vector3 half;

        private float Radius(Vector3 u) => Mathf.Abs(Vector3.Dot(u, axes[0])) * half.x + Mathf.Abs(Vector3.Dot(u, axes[1])) * half.y + Mathf.Abs(Vector3.Dot(u, axes[2])) * half.z;

        // Where a ray (unit direction) enters the box. A ray that starts inside does not hit it,
        // as in Unity.
        public bool Cast(Vector3 origin, Vector3 direction, out float distance, out Vector3 normal)
        {
            float near = float.NegativeInfinity, far = float.PositiveInfinity;
            distance = 0f;
            normal = Vector3.zero;
            Vector3 p = center - origin;
            for (int i = 0; i < 3; i++)
            {
                float e = Vector3.Dot(axes[i], p), f = Vector3.Dot(axes[i], direction), h = half[i];
                if (Mathf.Abs(f) < 1e-8f)
                {
                    if (Mathf.Abs(e) > h) return false;
                    continue;
                }
                float t1 = (e - h) / f, t2 = (e + h) / f;
                if (Mathf.Min(t1, t2) > near)
                {
                    near = Mathf.Min(t1, t2);
                    normal = f > 0f ? -axes[i] : axes[i];
                }
                far = Mathf.Min(far, Mathf.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return near >= 0f;
        }

        public bool Overlaps(Vector3 point, float radius)
        {
            Vector3 p = point - center, closest = Vector3.zero;
            for (int i = 0; i < 3; i++) closest += axes[i] * Mathf.Clamp(Vector3.Dot(p, axes[i]), -half[i], half[i]);
            return (p - closest).sqrMagnitude <= radius * radius;
        }

        // Separating-axis test on the face axes of both boxes. push is the shortest move that
        // takes this box out of the other one.
        public bool Penetrates(Box other, out Vector3 push)
        {
            push = Vector3.zero;
            float best = float.MaxValue;
            Vector3 d = center - other.center;
            for (int i = 0; i < 6; i++)
            {
                Vector3 u = i < 3 ? other.axes[i] : axes[i - 3];
                float along = Vector3.Dot(d, u);
                float depth = Radius(u) + other.Radius(u) - Mathf.Abs(along);
                if (depth <= 0f) return false;
                if (depth < best)
                {
                    best = depth;
                    push = u * (along < 0f ? -depth : depth);
                }
            }
            return true;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public class Collision
    {
        internal Collision(Collider collider)
        {
            this.collider = collider;
        }

        public Collider collider { get; }
        public GameObject gameObject => collider.gameObject;
    }
}
