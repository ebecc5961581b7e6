// Stand-in for Unity's Rigidbody and its enums (ForceMode, RigidbodyConstraints,
// CollisionDetectionMode, RigidbodyInterpolation): a body the physics step moves.
using System;

namespace UnityEngine
{
    public enum ForceMode
    {
        Force = 0,
        Impulse = 1,
        Acceleration = 5
    }

    [Flags]
    public enum RigidbodyConstraints
    {
        None = 0,
        FreezeRotationX = 16,
        FreezeRotationZ = 64,
        FreezeRotation = 112
    }

    public enum CollisionDetectionMode
    {
        Discrete,
        Continuous,
        ContinuousDynamic,
        ContinuousSpeculative
    }

    public enum RigidbodyInterpolation
    {
        None,
        Interpolate,
        Extrapolate
    }

    public class Rigidbody : Component
    {
        // What the forces added since the last step give: a change of velocity per second, and
        // a change at once (impulses).
        private Vector3 _acceleration, _velocityChange, _angularAcceleration, _angularVelocityChange;

        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public RigidbodyConstraints constraints { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }

        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Quaternion rotation
        {
            get => transform.rotation;
            set => transform.rotation = value;
        }

        // The centre of the box round the body's solid colliders; its position without any.
        public Vector3 worldCenterOfMass => ColliderBounds()?.center ?? position;

        // A solid box of the colliders' size, about its centre.
        private float inertia => mass * Mathf.Max((ColliderBounds()?.extents.sqrMagnitude ?? 0f) * 2f / 9f, 0.001f);

        private Bounds? ColliderBounds()
        {
            Bounds? all = null;
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                if (all == null)
                {
                    all = b;
                    continue;
                }
                Bounds a = all.Value;
                a.Encapsulate(b.min);
                a.Encapsulate(b.max);
                all = a;
            }
            return all;
        }

        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) => Add(ref _acceleration, ref _velocityChange, force, mode, mass);

        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => Add(ref _angularAcceleration, ref _angularVelocityChange, torque, mode, inertia);

        private static void Add(ref Vector3 perSecond, ref Vector3 atOnce, Vector3 v, ForceMode mode, float m)
        {
            if (mode == ForceMode.Force || mode == ForceMode.Impulse) v /= m;
            if (mode == ForceMode.Force || mode == ForceMode.Acceleration) perSecond += v;
            else atOnce += v;
        }

        public void MoveRotation(Quaternion rot) => transform.rotation = rot;

        // Bodies never sleep here.
        public void WakeUp()
        {
        }

        // The centre of mass and the inertia always come from the colliders here: nothing to reset.
        public void ResetCenterOfMass()
        {
        }

        public void ResetInertiaTensor()
        {
        }

        // One step of a free body: forces, gravity, drag, frozen axes, the joint's allowed motion,
        // then velocity into position and angular velocity into rotation.
        internal void Step(float dt, Joint joint)
        {
            Vector3 pushed = _acceleration * dt + _velocityChange;
            if (useGravity) pushed.y -= 9.81f * dt;
            Vector3 w = angularVelocity + _angularAcceleration * dt + _angularVelocityChange;
            ClearForces();
            velocity = (velocity + pushed) * Mathf.Clamp01(1f - drag * dt);
            angularVelocity = Freeze(w * Mathf.Clamp01(1f - angularDrag * dt), 16);
            if (joint != null) joint.Constrain(this, pushed);
            transform.position += velocity * dt;
            float speed = angularVelocity.magnitude;
            if (speed > 0f) transform.rotation = Quaternion.AngleAxis(speed * dt * Mathf.Rad2Deg, angularVelocity / speed) * transform.rotation;
        }

        internal void ClearForces()
        {
            _acceleration = _velocityChange = _angularAcceleration = _angularVelocityChange = Vector3.zero;
        }

        // Zeroes the world axes the constraints freeze; xFlag is the flag of the x axis.
        private Vector3 Freeze(Vector3 v, int xFlag)
        {
            int c = (int)constraints;
            return new Vector3((c & xFlag) != 0 ? 0f : v.x, (c & xFlag * 2) != 0 ? 0f : v.y, (c & xFlag * 4) != 0 ? 0f : v.z);
        }
    }
}
