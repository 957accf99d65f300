/*
 * Turns stick, keyboard, touch and mouse input into movement, camera control and world taps for
 * whichever unit the ControlSwitcher hands over, falling back to the motor. Each frame the move
 * axis steers the mover along the camera's planar axes, then either touches or, when no finger is
 * down, the mouse are processed. Two world fingers pinch-zoom. One finger or the left button goes
 * through BeginPress, UpdatePress and EndPress: travel past the threshold turns the press into a
 * camera drag, and a short, still press becomes TapWorld. TapWorld raycasts and then opens a shop
 * keeper, targets an enemy or walks to the ground point.
 */
using Belvavio.Gameplay.Cameras;
using PrimeTween;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.EnhancedTouch;
using Touch = UnityEngine.InputSystem.EnhancedTouch.Touch;

namespace Belvavio.Gameplay.Movement
{
    /// <summary>
    /// Routes input into <see cref="TamerMotor"/>:
    /// stick + WASD/arrows relative to the camera, tap on the ground to move,
    /// tap a foe to target it, tap a shop keeper to walk there and open it:
    ///   Drag = rotate / tilt the view
    ///   RMB + drag = rotate / tilt the view, pinch/wheel = zoom
    /// </summary>
    public class TamerInputController : MonoBehaviour
    {
        [Header("References")]
        [SerializeField] private TamerMotor motor;
        [SerializeField] private IsoCameraRig cameraRig;
        /// <summary>
        /// Falls back to Camera.main in Awake when left unassigned.
        /// </summary>
        [SerializeField] private Camera worldCamera;
        /// <summary>
        /// Optional; ShowMarker does nothing without it.
        /// </summary>
        [SerializeField] private Transform tapMarker;
        [SerializeField, Tooltip("Optional: tapping a wild monster locks it as the Tamer's target")]
        private Belvavio.Gameplay.Combat.TamerCombat combat;

        [Header("Gestures")]
        [SerializeField] private LayerMask groundMask = ~0;
        /// <summary>
        /// Distances are pixels divided by DpScale, so at 320 dpi (scale 2) a 12 dp limit is 24
        /// pixels.
        /// </summary>
        [SerializeField, Tooltip("Max finger travel (dp) for a press to count as a tap")] private float tapMaxTravelDp = 12f;
        /// <summary>
        /// Compared against unscaled time, so the time scale does not stretch or shrink the tap
        /// window.
        /// </summary>
        [SerializeField] private float tapMaxSeconds = 0.35f;
        [SerializeField] private float rotateDegreesPerDp = 0.35f;
        [SerializeField] private float tiltDegreesPerDp = 0.25f;
        /// <summary>
        /// Zoom equals the change in finger spread in dp times this, negated: spreading 20 dp gives
        /// Zoom(-1.4).
        /// </summary>
        [SerializeField] private float pinchZoomPerDp = 0.07f;
        /// <summary>
        /// Only the scroll's sign is used, so each scrolling frame zooms by this fixed step
        /// whatever the wheel's magnitude.
        /// </summary>
        [SerializeField] private float wheelZoomStep = 2.5f;

        private InputAction moveAction;
        /// <summary>
        /// Ids of fingers that began over UI; they are ignored for their whole life and dropped
        /// when they end or cancel.
        /// </summary>
        private readonly HashSet<int> uiTouchIds = new HashSet<int>();
        /// <summary>
        /// Both buffers are cleared and refilled rather than replaced on each use.
        /// </summary>
        private readonly List<Touch> worldTouches = new List<Touch>(4);
        private readonly List<RaycastResult> uiHits = new List<RaycastResult>(8);

        private bool pressing;
        private bool dragging;
        private Vector2 pressStart;
        private Vector2 lastPointer;
        private float pressStartTime;
        /// <summary>
        /// -1 means no previous pinch sample, so the first two-finger frame only records a
        /// distance.
        /// </summary>
        private float lastPinchDistance = -1f;

        // Manual movement on ground cancels an in-progress auto-approach.
        private void OnManualMove()
        {
            if (combat == null) return;
            // When a partner is steered, the target is cleared entirely; otherwise only the
            // approach is cancelled.
            if (SteeringPartner) combat.ClearTarget();   // partner = support mode
            else combat.CancelApproach();
        }

        /// <summary>
        /// Pixels per dp at 160 dpi; when the platform reports no dpi (0), pixels are treated as
        /// dp.
        /// </summary>
        private static float DpScale => Screen.dpi > 0f ? Screen.dpi / 160f : 1f;

        // The Tamer steers whichever unit ControlSwitcher hands over;
        // ControlSwitcher is authoritative.
        private static bool SteeringPartner
            => Party.ControlSwitcher.Instance != null && Party.ControlSwitcher.Instance.IsPartner;
        /// <summary>
        /// Moves go to the ControlSwitcher's mover whenever that singleton exists, and to the motor
        /// only when it does not.
        /// </summary>
        private IMover Mover => Party.ControlSwitcher.Instance != null
            ? Party.ControlSwitcher.Instance.Mover : motor;

        private void Awake()
        {
            if (worldCamera == null) worldCamera = Camera.main;

            // Built in code with three bindings: left stick, a WASD composite and an arrow-key
            // composite.
            moveAction = new InputAction("Move", InputActionType.Value, expectedControlType: "Vector2");
            moveAction.AddBinding("<Gamepad>/leftStick");
            moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            moveAction.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
        }

        private void OnEnable()
        {
            moveAction.Enable();
            // Enhanced touch must be enabled for Touch.activeTouches to report fingers.
            EnhancedTouchSupport.Enable();
        }

        private void OnDisable()
        {
            moveAction.Disable();
            EnhancedTouchSupport.Disable();
            // Dropping the press keeps a press that was cut off by disabling from completing as a
            // tap later.
            pressing = false;
            uiTouchIds.Clear();
        }

        private void OnDestroy() { moveAction?.Dispose(); }

        private void Update()
        {
            // All three references are required, even when the mover is the partner rather than
            // the motor.
            if (motor == null || cameraRig == null || worldCamera == null) return;

            HandleStick();

            // Touch takes precedence; the mouse is read only on frames with no active touches.
            if (Touch.activeTouches.Count > 0)
                HandleTouches();
            else
                HandleMouse();
        }

        private void HandleStick()
        {
            var axis = moveAction.ReadValue<Vector2>();
            // Dead zone: a squared length under 0.01 means a length under 0.1.
            if (axis.sqrMagnitude < 0.01f) return;

            // Keeps the combined input at most length 1 before it is mapped to world space.
            axis = Vector2.ClampMagnitude(axis, 1f);
            OnManualMove();
            Mover.MoveDirection(cameraRig.PlanarRight * axis.x + cameraRig.PlanarForward * axis.y);
        }

        // ------------------------------------------------------------------
        // Touch
        // ------------------------------------------------------------------

        private void HandleTouches()
        {
            worldTouches.Clear();
            foreach (var t in Touch.activeTouches)
            {
                // UI is checked only when a finger begins, so a finger that starts on the world
                // and slides over UI stays a world touch.
                if (t.phase == UnityEngine.InputSystem.TouchPhase.Began && IsOverUI(t.screenPosition))
                    uiTouchIds.Add(t.touchId);

                bool ended = t.phase == UnityEngine.InputSystem.TouchPhase.Ended
                          || t.phase == UnityEngine.InputSystem.TouchPhase.Canceled;
                if (uiTouchIds.Contains(t.touchId))
                {
                    // Removing ended ids lets a later finger that reuses the id reach the world.
                    if (ended) uiTouchIds.Remove(t.touchId);
                    continue;
                }
                worldTouches.Add(t);
            }

            if (worldTouches.Count >= 2)
            {
                // Two fingers = pinch zoom.
                pressing = false;
                float d = Vector2.Distance(worldTouches[0].screenPosition, worldTouches[1].screenPosition) / DpScale;
                if (lastPinchDistance > 0f)
                    cameraRig.Zoom(-(d - lastPinchDistance) * pinchZoomPerDp);
                lastPinchDistance = d;
                return;
            }

            // Fewer than two world fingers resets the pinch so the next pinch starts from a fresh
            // sample.
            lastPinchDistance = -1f;

            if (worldTouches.Count == 0) return;
            // Only the first world finger drives the press; any others are ignored.
            var t0 = worldTouches[0];

            switch (t0.phase)
            {
                case UnityEngine.InputSystem.TouchPhase.Began:
                    BeginPress(t0.screenPosition);
                    break;
                case UnityEngine.InputSystem.TouchPhase.Moved:
                case UnityEngine.InputSystem.TouchPhase.Stationary:
                    UpdatePress(t0.screenPosition);
                    break;
                case UnityEngine.InputSystem.TouchPhase.Ended:
                    EndPress(t0.screenPosition);
                    break;
                case UnityEngine.InputSystem.TouchPhase.Canceled:
                    // A cancelled finger drops the press without a tap.
                    pressing = false;
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Mouse (editor / desktop)
        // ------------------------------------------------------------------

        private void HandleMouse()
        {
            var mouse = Mouse.current;
            if (mouse == null) return;
            var pos = mouse.position.ReadValue();

            // Camera binds: wheel = zoom, RMB + drag = rotate / tilt.
            float scroll = mouse.scroll.ReadValue().y;
            // Wheel input over UI is ignored so scrolling a panel does not zoom.
            if (Mathf.Abs(scroll) > 0.01f && !IsOverUI(pos))
                cameraRig.Zoom(-Mathf.Sign(scroll) * wheelZoomStep);

            if (mouse.rightButton.isPressed)
            {
                // Right-drag rotates from the mouse delta in dp, independently of any left-button
                // press.
                var dm = mouse.delta.ReadValue() / DpScale;
                cameraRig.Rotate(dm.x * rotateDegreesPerDp);
                cameraRig.Tilt(-dm.y * tiltDegreesPerDp);
            }

            if (mouse.leftButton.wasPressedThisFrame)
            {
                // A left press that starts over UI never sets pressing, so the later UpdatePress
                // and EndPress calls return early.
                if (!IsOverUI(pos)) BeginPress(pos);
            }
            else if (mouse.leftButton.isPressed)
            {
                UpdatePress(pos);
            }

            // Checked separately from the branch above so a release is still seen in the same
            // frame as a press.
            if (mouse.leftButton.wasReleasedThisFrame)
                EndPress(pos);
        }

        // ------------------------------------------------------------------
        // Tap vs drag-to-rotate
        // ------------------------------------------------------------------

        private void BeginPress(Vector2 pos)
        {
            pressing = true;
            dragging = false;
            pressStart = lastPointer = pos;
            // Unscaled time, matching the check in EndPress.
            pressStartTime = Time.unscaledTime;
        }

        private void UpdatePress(Vector2 pos)
        {
            if (!pressing) return;

            if (!dragging)
            {
                // Travel is measured from the press start, and once past the limit the press stays
                // a drag until it ends.
                float travelDp = (pos - pressStart).magnitude / DpScale;
                if (travelDp > tapMaxTravelDp) dragging = true;
            }

            if (dragging)
            {
                // The delta is taken from the last pointer position, so on the frame the threshold
                // is crossed the camera turns only by that frame's motion, not by the whole
                // travel.
                var delta = pos - lastPointer;
                cameraRig.Rotate(delta.x / DpScale * rotateDegreesPerDp);
                cameraRig.Tilt(-delta.y / DpScale * tiltDegreesPerDp);
            }
            lastPointer = pos;
        }

        private void EndPress(Vector2 pos)
        {
            if (!pressing) return;
            pressing = false;

            // A tap needs no drag and a duration within tapMaxSeconds; a 0.5 s hold without
            // movement does nothing with the default 0.35 s.
            if (!dragging && Time.unscaledTime - pressStartTime <= tapMaxSeconds)
                TapWorld(pos);
        }

        private void TapWorld(Vector2 screenPos)
        {
            var ray = worldCamera.ScreenPointToRay(screenPos);
            // Triggers are ignored and the ray reaches at most 300 units; a miss does nothing.
            if (!Physics.Raycast(ray, out var hit, 300f, groundMask, QueryTriggerInteraction.Ignore))
                return;

            // NPC tap → walk to the shop keeper and open it. Done before the
            // enemy branch so an NPC collider never falls through to attack.
            var shopKeeper = hit.collider.GetComponentInParent<Belvavio.Gameplay.World.ShopKeeper>();
            if (shopKeeper != null)
            {
                if (combat != null) combat.ClearTarget();
                // The marker shows only when MoveTo succeeds, but RequestOpen is called either
                // way.
                if (Mover.MoveTo(shopKeeper.transform.position, out var npcDest)) ShowMarker(npcDest);
                shopKeeper.RequestOpen(transform);  // walk-then-open
                return;
            }

            // Own-faction units are not auto-attack targets:
            // a tapped ally falls through to movement like plain ground.
            var foe = hit.collider.GetComponentInParent<Belvavio.Gameplay.Combat.Combatant>();
            // A hit counts as a target only when combat is set and the hit unit is hostile to the
            // Tamer's own combatant.
            if (combat != null && foe != null && combat.Self.IsEnemyOf(foe))
            {
                combat.SetTarget(foe);
                return;
            }
            // Plain ground counts as manual movement, so it cancels an approach or clears a
            // partner's target before moving.
            OnManualMove();
            if (Mover.MoveTo(hit.point, out var dest)) ShowMarker(dest);
        }

        private void ShowMarker(Vector3 at)
        {
            if (tapMarker == null) return;
            tapMarker.gameObject.SetActive(true);
            // Lifted slightly above the hit point.
            tapMarker.position = at + Vector3.up * 0.03f;
            // Stopping earlier tweens keeps a previous tween's OnComplete from hiding the newly
            // placed marker.
            Tween.StopAll(tapMarker);
            // Shrinks from 1.2 to 0.2 across the ground plane over 0.45 s while keeping a flat
            // 0.02 height, then hides.
            Tween.Scale(tapMarker, new Vector3(1.2f, 0.02f, 1.2f), new Vector3(0.2f, 0.02f, 0.2f),
                duration: 0.45f, ease: Ease.OutQuad)
                .OnComplete(tapMarker, m => m.gameObject.SetActive(false));
        }

        private bool IsOverUI(Vector2 screenPos)
        {
            var es = EventSystem.current;
            if (es == null) return false;
            uiHits.Clear();
            // A hit from any of the EventSystem's raycasters counts as being over UI.
            es.RaycastAll(new PointerEventData(es) { position = screenPos }, uiHits);
            return uiHits.Count > 0;
        }
    }
}
