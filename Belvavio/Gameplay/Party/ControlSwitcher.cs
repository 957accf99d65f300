using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;
using Belvavio.Core.Party;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Party
{
    /// <summary>
    /// Who the left stick steers: the Tamer, or the creature it tamed.
    ///
    /// The whole screen turns together: whatever moves the player's body reads
    /// <see cref="Mover"/> and <see cref="ControlledTransform"/>. Only the keyboard shortcut to
    /// change it lives here — every other button belongs to the screen it works in.
    /// </summary>
    public class ControlSwitcher : MonoBehaviour
    {
        [SerializeField] TamerMotor tamerMotor;
        [SerializeField] PartyFieldController party;
        [SerializeField] CinemachineCamera followCamera;

        [SerializeField] float tamerFollowDistance = 2.4f;
        [Tooltip("The Tamer runs when it is farther than this from the partner")]
        [SerializeField] float tamerRunGap = 5f;
        [SerializeField] float tamerWarpGap = 18f;

        [Tooltip("Flat ring under the partner while the player steers it")]
        [SerializeField] Transform controlRing;

        GameObject partnerBody;
        PartnerMover partnerMover;
        InputAction toggleKey;

        public ControlTarget Current { get; private set; }

        /// <summary>True while the player is steering the partner body.</summary>
        public bool IsPartner => Current == ControlTarget.Partner;

        public GameObject PartnerBody => partnerBody;

        public static ControlSwitcher Instance { get; private set; }

        public event System.Action<ControlTarget> Changed;

        /// <summary>True while the partner is steerable: its body is there, free, and able to act.</summary>
        public bool CanControlPartner
        {
            get
            {
                GameObject body = party != null ? party.ActiveBody : null;
                // party is non-null past the body check, since body is only set when party exists.
                if (body == null || !body.activeInHierarchy || party.IsSwapping) return false;
                var c = body.GetComponent<Combatant>();
                return c != null && !c.IsDead && !c.IsExhausted;
            }
        }

        void Awake()
        {
            // The last ControlSwitcher to wake becomes Instance. OnDestroy clears it only if it
            // still points here.
            Instance = this;
            // The action is created once here, enabled with the component, and disposed in
            // OnDestroy.
            toggleKey = new InputAction("ToggleControl", InputActionType.Button, "<Keyboard>/q");
            toggleKey.performed += _ => Toggle();
            if (controlRing != null) controlRing.gameObject.SetActive(false);
        }

        void OnEnable()  => toggleKey.Enable();
        void OnDisable() => toggleKey.Disable();

        void OnDestroy()
        {
            toggleKey?.Dispose();
            if (Instance == this) Instance = null;
        }

        public bool Toggle() => SetControl(Current == ControlTarget.Tamer ? ControlTarget.Partner : ControlTarget.Tamer);

        public bool SetControl(ControlTarget to)
        {
            // Asking for the current target succeeds without raising Changed.
            if (to == Current) return true;

            if (to == ControlTarget.Partner)
            {
                if (!CanControlPartner)
                {
                    GameMessages.Post(Loc.T("ตอนนี้ยังควบคุมคู่หูไม่ได้", "You can't control your partner right now"));
                    return false;
                }
                // Bind releases any earlier body first, so only one partner is ever under the
                // stick.
                Bind(party.ActiveBody);
                // The Tamer's own path is dropped so it does not keep walking while the stick
                // drives the partner.
                tamerMotor.Stop();
            }
            else
            {
                Release();
            }

            // Current must change before the camera line, because ControlledTransform reads
            // IsPartner.
            Current = to;
            if (followCamera != null) followCamera.Follow = ControlledTransform;
            Changed?.Invoke(Current);
            return true;
        }

        void Bind(GameObject body)
        {
            // Release hands the previous body its follower and AI back before the new one is
            // taken.
            Release();
            partnerBody = body;

            // The stick moves this body now: following the Tamer would fight it.
            // Release turns the follower back on.
            var follower = body.GetComponent<CompanionFollower>();
            if (follower != null) follower.enabled = false;

            var ai = body.GetComponent<CompanionCombatAI>();
            if (ai != null) ai.PlayerControlled = true;

            // A partner that was mid-run on its own setting off would fight the stick.
            var agent = body.GetComponent<NavMeshAgent>();
            if (agent != null && agent.isOnNavMesh && agent.hasPath) agent.ResetPath();

            // A fresh mover caches the components of this body only.
            partnerMover = new PartnerMover(body, tamerMotor);
        }

        void Release()
        {
            if (partnerBody != null)
            {
                var ai = partnerBody.GetComponent<CompanionCombatAI>();
                if (ai != null) ai.PlayerControlled = false;

                var follower = partnerBody.GetComponent<CompanionFollower>();
                if (follower != null) follower.enabled = true;
            }

            partnerBody = null;
            partnerMover = null;

            // A dash must not leak into the Tamer's next step.
            if (tamerMotor != null) tamerMotor.CatchUp = false;

            if (controlRing != null) controlRing.gameObject.SetActive(false);
        }

        void Update()
        {
            if (!IsPartner) return;
            // During a swap the partner is neither ticked nor checked for loss of control.
            if (party != null && party.IsSwapping) return;

            // The front creature changed while the player was stepping — move the marker onto
            // the new mover rather than steering a body that has just stopped fighting.
            GameObject front = party != null ? party.ActiveBody : null;
            // This rebinds without going through SetControl, so the camera has to be repointed
            // here.
            if (front != partnerBody && front != null && front.activeInHierarchy)
            {
                Bind(front);
                if (followCamera != null) followCamera.Follow = front.transform;
            }

            var c = partnerBody != null ? partnerBody.GetComponent<Combatant>() : null;
            // SetControl(Tamer) runs Release, which turns the follower and AI back on for the lost
            // body.
            if (partnerBody == null || !partnerBody.activeInHierarchy || c == null || c.IsDead || c.IsExhausted)
            {
                SetControl(ControlTarget.Tamer);
                GameMessages.Post(Loc.T("คู่หูหมดแรง กลับมาควบคุมเทมเมอร์", "Your partner is exhausted. Back to controlling the Tamer"));
                return;
            }

            // partnerMover is always set while partnerBody is non-null, because both are assigned
            // together in Bind and cleared together in Release.
            partnerMover.Tick();
            TamerFollowsPartner();

            if (controlRing != null)
            {
                if (!controlRing.gameObject.activeSelf) controlRing.gameObject.SetActive(true);
                controlRing.position = partnerBody.transform.position + Vector3.up * 0.03f;
                // 90° per second, one full turn every 4 seconds.
                controlRing.Rotate(0f, 90f * Time.deltaTime, 0f, Space.World);
            }
        }

        /// <summary>The tamer keeps pace behind the creature it is walking in: it closes in when it falls behind, and idles when close.</summary>
        void TamerFollowsPartner()
        {
            Transform leash = partnerBody.transform;
            Transform tamer = tamerMotor.transform;
            Vector3 gap = leash.position - tamer.position;
            gap.y = 0f;
            float dist = gap.magnitude;

            Vector3 behind = -leash.forward;
            behind.y = 0f;
            // A partner facing straight up or down has no flat back. World back stands in.
            behind = behind.sqrMagnitude > 0.001f ? behind.normalized : Vector3.back;
            Vector3 dest = leash.position + behind * tamerFollowDistance;

            // Beyond the warp gap the Tamer is placed behind the partner, within 3 m of the
            // NavMesh point. If no point is found it stays put this frame.
            if (dist > tamerWarpGap)
            {
                var tamerAgent = tamer.GetComponent<NavMeshAgent>();
                if (tamerAgent != null && tamerAgent.isOnNavMesh && NavMesh.SamplePosition(dest, out NavMeshHit warp, 3f, NavMesh.AllAreas))
                    tamerAgent.Warp(warp.position);
            }
            else
            {
                // Chase the partner's own speed. Holding a walk while it runs away is
                // how the tamer ended up far behind — and far behind reads as lost.
                float dt = Mathf.Max(Time.deltaTime, 1e-4f);
                Vector3 raw = (leash.position - lastPartnerPos) / dt;
                lastPartnerPos = leash.position;
                raw.y = 0f;
                // 20 m/s is the same teleport cap the follower uses.
                if (raw.sqrMagnitude > 20f * 20f) raw = Vector3.zero;   // a teleport is not a run
                partnerVelocity = Vector3.Lerp(partnerVelocity, raw, 1f - Mathf.Exp(-12f * dt));

                Vector3 toSpot = dest - tamer.position;
                toSpot.y = 0f;

                // Close by, with a clear line, and the partner on the move: step along with it
                // rather than path to a spot it is already leaving.
                if (partnerVelocity.sqrMagnitude > 0.3f * 0.3f && toSpot.magnitude < tamerRunGap &&
                    !NavMesh.Raycast(tamer.position, dest, out _, NavMesh.AllAreas))
                {
                    // Step it with the partner itself: the partner is on the move, so the best the
                    // tamer can do is move the way it moves.
                    Vector3 push = partnerVelocity + toSpot * 2.5f;
                    // The Tamer runs once the push exceeds 1.15 times its walk speed.
                    tamerMotor.CatchUp = push.magnitude > tamerMotor.WalkSpeed * 1.15f;
                    if (tamerMotor.HasDestination) tamerMotor.Stop();
                    // The push in m/s is divided by the Tamer's current speed before it is passed
                    // on. The 0.01 floor keeps a stopped Tamer from dividing by zero.
                    tamerMotor.MoveDirection(push / Mathf.Max(0.01f, tamerMotor.CurrentSpeed));
                }
                else
                {
                    tamerMotor.CatchUp = dist > tamerRunGap;
                    // Hysteresis. At a follow distance of 2.4, the Tamer starts moving beyond 3.0
                    // m and stops under 2.4; in between it keeps what it was doing.
                    if (dist > tamerFollowDistance + 0.6f)
                    {
                        // Throttle the repath so a long straight doesn't recompute every frame.
                        if (Time.time >= nextTamerRepath || (dest - lastTamerGoal).sqrMagnitude > 1f)
                        {
                            nextTamerRepath = Time.time + 0.3f;
                            // lastTamerGoal only moves when MoveTo succeeds, so a failed sample is
                            // retried on the next pass.
                            if (tamerMotor.MoveTo(dest, out Vector3 d)) lastTamerGoal = d;
                        }
                    }
                    else if (dist < tamerFollowDistance && tamerMotor.HasDestination)
                    {
                        tamerMotor.Stop();
                    }
                }
            }
        }

        Vector3 lastTamerGoal;             // so a long catch-up doesn't re-path every frame
        Vector3 lastPartnerPos;            // to measure how fast the partner is running
        Vector3 partnerVelocity;           // smoothed
        float nextTamerRepath;

        // ── the partner's body as the thing the stick drives ────────────────────

        /// <summary>What the camera follows — the partner's body while it is steered,
        /// otherwise the Tamer.</summary>
        public Transform ControlledTransform =>
            IsPartner && partnerBody != null ? partnerBody.transform : tamerMotor.transform;

        public IMover Mover =>
            IsPartner && partnerMover != null ? (IMover)partnerMover : tamerMotor;

        /// <summary>Walks the partner's own body along the NavMesh on its stats.</summary>
        sealed class PartnerMover : IMover
        {
            const float TurnDegrees = 720f;
            readonly NavMeshAgent agent;
            readonly Transform transform;
            readonly TamerMotor gait;
            readonly Combatant self;
            readonly CompanionCombatAI ai;

            public PartnerMover(GameObject body, TamerMotor gait)
            {
                agent = body.GetComponent<NavMeshAgent>();
                transform = body.transform;
                this.gait = gait;
                self = body.GetComponent<Combatant>();
                ai = body.GetComponent<CompanionCombatAI>();
            }

            /// <summary>
            /// The partner walks or runs with the Tamer's gait, scaled by its own speed multiplier.
            /// </summary>
            float Speed => (gait.Running ? gait.MoveSpeed : gait.WalkSpeed) *
                           (self != null ? self.SpeedMultiplier : 1f);

            bool CanMove => agent != null && agent.isOnNavMesh &&
                            (self == null || (!self.IsDead && !self.IsExhausted));

            public bool MoveTo(Vector3 worldPoint, out Vector3 destination)
            {
                destination = worldPoint;
                // A point more than 2 m from the NavMesh fails. destination then still holds the
                // raw input.
                if (!CanMove || !NavMesh.SamplePosition(worldPoint, out NavMeshHit hit, 2f, NavMesh.AllAreas))
                    return false;
                destination = hit.position;
                // The agent may have been stopped elsewhere. Clearing isStopped lets the new
                // destination take effect.
                agent.isStopped = false;
                agent.speed = Speed;
                return agent.SetDestination(destination);
            }

            public void MoveDirection(Vector3 direction)
            {
                direction.y = 0f;
                if (direction.sqrMagnitude < 0.0001f || !CanMove) return;
                // Capped at length 1, so a long input never moves it faster than Speed.
                direction = Vector3.ClampMagnitude(direction, 1f);

                if (agent.hasPath) agent.ResetPath();
                agent.speed = Speed;
                agent.Move(direction * (Speed * Time.deltaTime));
                Quaternion look = Quaternion.LookRotation(direction.normalized, Vector3.up);
                transform.rotation = Quaternion.RotateTowards(transform.rotation, look, TurnDegrees * Time.deltaTime);
            }

            public void Stop()
            {
                if (agent != null && agent.isOnNavMesh && agent.hasPath) agent.ResetPath();
            }

            /// <summary>The agent is the thing moving, so its speed has to track the gait and any
            /// speed change on the creature while it is not engaged in a fight.</summary>
            public void Tick()
            {
                // While the AI is engaged, it keeps control of the agent's speed.
                if (agent != null && (ai == null || !ai.Engaged)) agent.speed = Speed;
            }
        }
    }
}
