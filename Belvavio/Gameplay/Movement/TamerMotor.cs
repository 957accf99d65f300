using PrimeTween;
using System;
using UnityEngine;
using UnityEngine.AI;

namespace Belvavio.Gameplay.Movement
{
    /// <summary>
    /// The Tamer's body lives on the NavMesh agent, walk or free-steer alike.
    /// A wall that blocks a unit blocks her the same way.
    /// </summary>
    [RequireComponent(typeof(NavMeshAgent))]
    public class TamerMotor : MonoBehaviour, IMover
    {
        [SerializeField, Tooltip("Run speed (walk / run button on the HUD)")] private float moveSpeed = 4.4f;
        [SerializeField, Tooltip("Default walking speed")] private float walkSpeed = 1.4f;
        [SerializeField] private float turnSpeedDegrees = 720f;
        [SerializeField] private float acceleration = 40f;
        [SerializeField, Tooltip("How far a tapped point may be from the NavMesh and still count")]
        private float sampleRadius = 2f;

        private NavMeshAgent agent;

        public float MoveSpeed => moveSpeed;
        public float WalkSpeed => walkSpeed;
        /// <summary>Kept for HUD back-compat; always true.</summary>
        public bool Running { get => true; set { } }
        /// <summary>
        /// Running is always true, so this is always moveSpeed × GearSpeedMultiplier: 4.4 × 1.5 =
        /// 6.6.
        /// </summary>
        public float CurrentSpeed
            => (Running || CatchUp ? moveSpeed : walkSpeed) * GearSpeedMultiplier;
        /// <summary>
        /// Measured against the base moveSpeed, so a gear multiplier above 1 can push this past 1.
        /// </summary>
        public float NormalizedSpeed
            => agent != null && moveSpeed > 0f ? agent.velocity.magnitude / moveSpeed : 0f;
        public bool HasDestination => agent != null && agent.hasPath;

        /// <summary>Follow catch-up flag; counts as running.</summary>
        public bool CatchUp { get; set; }

        public event Action<Vector3> DestinationSet;
        /// <summary>Gear multiplier on run/walk speed.</summary>
        public float GearSpeedMultiplier { get; set; } = 1f;

        private void Awake()
        {
            agent = GetComponent<NavMeshAgent>();
            // Overwritten every Update by CurrentSpeed.
            agent.speed = walkSpeed;
            agent.angularSpeed = turnSpeedDegrees;
            agent.acceleration = acceleration;
            agent.stoppingDistance = 0.1f;
            agent.autoBraking = true;
        }

        public bool MoveTo(Vector3 worldPoint, out Vector3 destination)
        {
            // The out parameter must be assigned, so failure still reports the raw point.
            destination = worldPoint;
            if (!agent.isOnNavMesh) return false;
            // A tap more than sampleRadius from the NavMesh is rejected.
            if (!NavMesh.SamplePosition(worldPoint, out var hit, sampleRadius, NavMesh.AllAreas))
                return false;
            destination = hit.position;
            // Clears any stop left by other code so the new path is followed.
            agent.isStopped = false;
            if (!agent.SetDestination(destination)) return false;
            // Raised only after the agent accepts the destination.
            DestinationSet?.Invoke(destination);
            return true;
        }

        public void MoveDirection(Vector3 direction)
        {
            // Flattened before the zero check, so purely vertical input does nothing.
            direction.y = 0f;
            if (direction.sqrMagnitude < 0.0001f || !agent.isOnNavMesh)
                return;

            direction = Vector3.ClampMagnitude(direction, 1f);
            if (agent.hasPath) agent.ResetPath(); // manual steering overrides a tap target

            // agent.Move: never zero the agent's velocity every frame or the Tamer stalls.
            agent.speed = CurrentSpeed;
            agent.Move(direction * (CurrentSpeed * Time.deltaTime));

            // Direction is known to be non-zero here, so LookRotation has a valid forward.
            var targetRot = Quaternion.LookRotation(direction.normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, targetRot, turnSpeedDegrees * Time.deltaTime);
        }

        // Keeps the agent's speed in step with the current gait for agent-driven movement.
        private void Update()
        {
            if (agent != null) agent.speed = CurrentSpeed;
        }

        public void Stop()
        {
            if (agent.isOnNavMesh && agent.hasPath) agent.ResetPath();
        }
    }
}
