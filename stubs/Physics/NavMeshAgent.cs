// Stand-in for Unity's navigation agent (UnityEngine.AI.NavMeshAgent): there is no mesh here, so
// the agent walks straight toward its destination, keeping its own height.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
        private Vector3 _destination;
        private bool _moving;

        public float speed { get; set; } = 3.5f;

        public bool isOnNavMesh => enabled && gameObject.activeInHierarchy;

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) return false;
            _destination = target;
            _moving = true;
            return true;
        }

        internal override void EngineUpdate()
        {
            if (!_moving) return;
            Vector3 target = new Vector3(_destination.x, transform.position.y, _destination.z);
            transform.position = Vector3.MoveTowards(transform.position, target, speed * Time.deltaTime);
            _moving = transform.position != target;
        }
    }
}
