// Stand-in for UnityEngine.AI's NavMesh and agents (Unity is not available here): everywhere is walkable, agents move straight at their speed.
using System;

namespace UnityEngine.AI
{
    public enum ObstacleAvoidanceType { NoObstacleAvoidance = 0, HighQualityObstacleAvoidance = 4 }
    public enum NavMeshObstacleShape { Capsule = 0, Box = 1 }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest point on a mesh that covers everything is the point itself.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            // maxDistance and areaMask are ignored and the call always succeeds. In Unity it fails
            // when no NavMesh point lies within maxDistance of the source.
            hit = new NavMeshHit { position = sourcePosition, normal = Vector3.up, distance = 0f, mask = 1, hit = true };
            return true;
        }

        // Nothing bounds the mesh, so a ray along it never meets an edge.
        public static bool Raycast(Vector3 sourcePosition, Vector3 targetPosition, out NavMeshHit hit, int areaMask)
        {
            hit = new NavMeshHit { position = targetPosition, normal = Vector3.zero, distance = Vector3.Distance(sourcePosition, targetPosition), mask = 1, hit = false };
            return false;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        [NonSerialized] bool pathSet;
        [NonSerialized] Vector3 target;
        [NonSerialized] Vector3 currentVelocity;

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float acceleration { get; set; } = 8f;
        public float stoppingDistance { get; set; }
        public bool autoBraking { get; set; } = true;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int avoidancePriority { get; set; } = 50;
        public ObstacleAvoidanceType obstacleAvoidanceType { get; set; } = ObstacleAvoidanceType.HighQualityObstacleAvoidance;
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public bool isStopped { get; set; }

        /// <summary>
        /// True for any active, enabled agent. In Unity it is true only while the agent stands on a
        /// baked NavMesh.
        /// </summary>
        public bool isOnNavMesh => isActiveAndEnabled;
        public bool hasPath => pathSet;
        public bool pathPending => false;
        public float remainingDistance => pathSet ? Vector3.Distance(transform.position, target) : 0f;
        public Vector3 velocity { get => currentVelocity; set => currentVelocity = value; }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh)
            {
                Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh.");
                return false;
            }
            this.target = target;
            pathSet = true;
            return true;
        }

        public void ResetPath()
        {
            pathSet = false;
            currentVelocity = Vector3.zero;
        }

        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            pathSet = false;
            currentVelocity = Vector3.zero;
            return true;
        }

        public void Move(Vector3 offset) => transform.position += offset;

        /// <summary>
        /// The agent moves in a straight line at full speed from its first frame. Acceleration,
        /// autoBraking, radius and avoidance are stored but never used, unlike Unity's agent, which
        /// follows a computed path and speeds up gradually.
        /// </summary>
        void Update()
        {
            if (!pathSet || isStopped || !updatePosition) { if (isStopped || !pathSet) currentVelocity = Vector3.zero; return; }
            float dt = Time.deltaTime;
            var pos = transform.position;
            var to = target - pos;
            float dist = to.magnitude;
            if (dist <= stoppingDistance || dist < 1e-4f)
            {
                currentVelocity = Vector3.zero;
                if (dist < 1e-4f) pathSet = false;
                return;
            }
            float step = speed * dt;
            // Stop just inside the stopping distance, or on the destination itself when there is none.
            float travel = Mathf.Min(step, Mathf.Min(dist, dist - stoppingDistance + 1e-3f));
            var move = to / dist * travel;
            transform.position = pos + move;
            currentVelocity = dt > 0f ? move / dt : Vector3.zero;

            if (updateRotation)
            {
                var flat = new Vector3(move.x, 0f, move.z);
                if (flat.sqrMagnitude > 1e-8f)
                    transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat, Vector3.up), angularSpeed * dt);
            }
        }
    }

    public class NavMeshObstacle : Behaviour
    {
        public NavMeshObstacleShape shape { get; set; } = NavMeshObstacleShape.Box;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 1f;
        public bool carving { get; set; }
    }
}
