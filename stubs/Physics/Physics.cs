// Stand-in for Unity's physics queries and step (UnityEngine.Physics): rays, sphere casts and
// overlaps against boxes, and the fixed step that moves the bodies.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, 0f, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(start, 0f, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            return Cast(origin, radius, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int count = 0;
            foreach (Collider c in Colliders(layerMask, queryTriggerInteraction))
            {
                if (count < results.Length && c.GetBox(0f).Overlaps(position, radius)) results[count++] = c;
            }
            return count;
        }

        // Enabled colliders on active objects in the mask; triggers unless told to ignore them.
        private static IEnumerable<Collider> Colliders(int layerMask, QueryTriggerInteraction query)
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy || (layerMask & (1 << go.layer)) == 0) continue;
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    if (c.enabled && !(c.isTrigger && query == QueryTriggerInteraction.Ignore)) yield return c;
                }
            }
        }

        // A sphere of the radius (0: a ray) swept along the direction: the ray against each box
        // grown by the radius; the nearest hit wins.
        private static bool Cast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            hitInfo = default;
            Vector3 d = direction.normalized;
            foreach (Collider c in Colliders(layerMask, query))
            {
                if (!c.GetBox(radius).Cast(origin, d, out float t, out Vector3 n) || t > maxDistance) continue;
                if (hitInfo.collider == null || t < hitInfo.distance) hitInfo = new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c };
            }
            return hitInfo.collider != null;
        }

        // One fixed step. Each free body moves (Rigidbody.Step), is pushed out of the solid
        // colliders it went into (half the way when the other is a free body too) and told of the
        // touch; a body's overlaps with triggers are told to both sides; a joint then puts its
        // body back where the joint allows.
        public static void Simulate(float step)
        {
            var colliders = new List<(Collider collider, Rigidbody body)>();
            var bodies = new List<Rigidbody>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                bodies.AddRange(go.GetComponents<Rigidbody>());
                foreach (Collider c in go.GetComponents<Collider>())
                {
                    if (c.enabled) colliders.Add((c, c.attachedRigidbody));
                }
            }

            foreach (Rigidbody rb in bodies)
            {
                if (rb == null || !rb.gameObject.activeInHierarchy) continue;
                Joint joint = rb.GetComponent<Joint>();
                if (joint != null) joint.Begin();
                if (rb.isKinematic) rb.ClearForces();
                else rb.Step(step, joint);

                foreach ((Collider c, Rigidbody cBody) in colliders)
                {
                    if (cBody != rb || c == null || !c.enabled) continue;
                    foreach ((Collider o, Rigidbody oBody) in colliders)
                    {
                        if (oBody == rb || o == null || !o.enabled || c == null) continue;
                        if (joint != null && oBody != null && oBody == joint.connectedBody) continue;
                        if (!c.GetBox(0f).Penetrates(o.GetBox(0f), out Vector3 push)) continue;
                        if (!c.isTrigger && !o.isTrigger)
                        {
                            if (rb.isKinematic) continue;
                            if (oBody != null && !oBody.isKinematic) push *= 0.5f;
                            rb.transform.position += push;
                            Vector3 n = push.normalized;
                            float into = Vector3.Dot(rb.velocity, n);
                            if (into < 0f) rb.velocity -= n * into;
                            Tell(c, "OnCollisionStay", new Collision(o));
                        }
                        else if (oBody == null || rb.GetInstanceID() < oBody.GetInstanceID())
                        {
                            // A pair of two bodies is seen from both; it is told once.
                            Tell(c, "OnTriggerStay", o);
                            Tell(o, "OnTriggerStay", c);
                        }
                    }
                }
                if (joint != null && !rb.isKinematic) joint.Correct();
            }
        }

        // The behaviours on the collider's object and on its body's object hear the message.
        private static void Tell(Collider c, string message, object arg)
        {
            if (c == null) return;
            c.gameObject.SendMessage(message, arg);
            Rigidbody rb = c.attachedRigidbody;
            if (rb != null && rb.gameObject != c.gameObject) rb.gameObject.SendMessage(message, arg);
        }
    }
}
