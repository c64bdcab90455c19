// Stand-in for UnityEngine.AI: the NavMesh is flat walkable ground at height 0, and the agent walks its
// transform straight toward its destination, facing where it goes.
namespace UnityEngine.AI {
    public enum NavMeshPathStatus { PathComplete, PathPartial, PathInvalid }

    public struct NavMeshHit {
        public Vector3 position { get; internal set; }
    }

    public class NavMeshPath {
        public NavMeshPathStatus status { get; internal set; } = NavMeshPathStatus.PathInvalid;
    }

    public static class NavMesh {
        // A point within maxDistance of the ground samples onto it.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask) {
            hit = new NavMeshHit { position = new Vector3(sourcePosition.x, 0f, sourcePosition.z) };
            return Mathf.Abs(sourcePosition.y) <= maxDistance;
        }
    }

    public class NavMeshAgent : Behaviour {
        private float currentSpeed;

        public float speed = 3.5f;
        public float acceleration = 8f;
        public int areaMask = -1;
        public bool pathPending => false;
        public bool hasPath { get; private set; }
        public Vector3 destination { get; private set; }
        public Vector3 velocity { get; private set; }

        // A path to a point on the ground is complete, to anything else partial.
        public bool CalculatePath(Vector3 targetPosition, NavMeshPath path) {
            path.status = Mathf.Abs(targetPosition.y) < 0.01f ? NavMeshPathStatus.PathComplete : NavMeshPathStatus.PathPartial;
            return true;
        }

        // The agent goes as near as the ground allows: beneath the target.
        public bool SetDestination(Vector3 target) {
            destination = new Vector3(target.x, 0f, target.z);
            hasPath = true;
            return true;
        }

        private void Update() {
            Vector3 toDestination = destination - transform.position;
            toDestination.y = 0f;
            float remaining = toDestination.magnitude;
            if (!hasPath || remaining < 0.01f) {
                hasPath = false;
                currentSpeed = 0f;
                velocity = Vector3.zero;
                return;
            }

            currentSpeed = Mathf.MoveTowards(currentSpeed, speed, acceleration * Time.deltaTime);
            float step = Mathf.Min(currentSpeed * Time.deltaTime, remaining);
            Vector3 direction = toDestination / remaining;
            transform.position += direction * step;
            transform.rotation = Quaternion.LookRotation(direction);
            velocity = direction * (step / Time.deltaTime);
        }
    }
}
