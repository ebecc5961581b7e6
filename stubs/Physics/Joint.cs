// Stand-in for Unity's joints (Joint, HingeJoint, ConfigurableJoint, JointLimits): a hinge turns
// its body only about its axis, a configurable joint lets it slide only along its axis.
namespace UnityEngine
{
    public struct JointLimits
    {
        public float min;
        public float max;
    }

    public class Joint : Component
    {
        // The body's rotation in the connected body's space (world space without one) when the
        // joint started, and which joint started it: a clone starts afresh.
        private Quaternion _startRotation;
        private int _startedBy;

        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 axis { get; set; } = Vector3.right;
        public Vector3 connectedAnchor { get; set; }

        internal Quaternion frameRotation => connectedBody != null ? connectedBody.rotation : Quaternion.identity;

        // Where the anchor is held: the connected anchor, in world space.
        internal Vector3 pin => connectedBody != null ? connectedBody.transform.TransformPoint(connectedAnchor) : connectedAnchor;

        internal Quaternion startRotation
        {
            get
            {
                Begin();
                return _startRotation;
            }
        }

        internal void Begin()
        {
            if (_startedBy == GetInstanceID()) return;
            _startedBy = GetInstanceID();
            Vector3 world = transform.TransformPoint(anchor);
            connectedAnchor = connectedBody != null ? connectedBody.transform.InverseTransformPoint(world) : world;
            _startRotation = Quaternion.Inverse(frameRotation) * transform.rotation;
        }

        // Before the body moves: keeps only the velocities the joint allows; pushed is what this
        // step's forces and gravity added to the velocity.
        internal virtual void Constrain(Rigidbody body, Vector3 pushed)
        {
        }

        // After it moved and was pushed out: puts it back on the joint.
        internal virtual void Correct()
        {
        }

        protected void MoveAnchorTo(Vector3 target) => transform.position += target - transform.TransformPoint(anchor);
    }

    public class HingeJoint : Joint
    {
        // Kept as data: the step does not hold the angle within them.
        public JointLimits limits { get; set; }
        public bool useLimits { get; set; }

        // Degrees turned about the axis since the joint started, -180 to 180.
        public float angle
        {
            get
            {
                Quaternion start = startRotation;
                Quaternion d = Quaternion.Inverse(frameRotation) * transform.rotation * Quaternion.Inverse(start);
                Vector3 a = (start * axis).normalized;
                float deg = 2f * Mathf.Atan2(d.x * a.x + d.y * a.y + d.z * a.z, d.w) * Mathf.Rad2Deg;
                return Mathf.Repeat(deg + 180f, 360f) - 180f;
            }
        }

        // The body's motion becomes a turn about the axis through the pin: this step's push on
        // it adds to the turn.
        internal override void Constrain(Rigidbody body, Vector3 pushed)
        {
            Vector3 a = transform.TransformDirection(axis).normalized;
            Vector3 r = Vector3.ProjectOnPlane(body.worldCenterOfMass - pin, a);
            float w = Vector3.Dot(body.angularVelocity, a);
            if (r.sqrMagnitude > 1e-6f) w += Vector3.Dot(Vector3.Cross(r, pushed), a) / r.sqrMagnitude;
            body.angularVelocity = a * w;
            body.velocity = Vector3.Cross(body.angularVelocity, r);
        }

        internal override void Correct()
        {
            Quaternion start = startRotation;
            transform.rotation = frameRotation * Quaternion.AngleAxis(angle, start * axis) * start;
            MoveAnchorTo(pin);
        }
    }

    public class ConfigurableJoint : Joint
    {
        internal override void Constrain(Rigidbody body, Vector3 pushed)
        {
            body.velocity = Vector3.Project(body.velocity, transform.TransformDirection(axis));
            body.angularVelocity = Vector3.zero;
        }

        internal override void Correct()
        {
            transform.rotation = frameRotation * startRotation;
            Vector3 p = pin;
            MoveAnchorTo(p + Vector3.Project(transform.TransformPoint(anchor) - p, transform.TransformDirection(axis)));
        }
    }
}
