/*
 * Exercises the Tamer's movement and camera stack in one play session of the capital scene. The
 * boot callback wires the motor, iso camera rig, world camera and input controller together before
 * the first step. The checks then run in order: a key walk, a camera zoom, a map-click walk,
 * minimap follow, and overlapping camera focus. Each check starts from the state the one before it
 * left.
 */
using Belvavio.Gameplay.Cameras;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;
using Belvavio.UI.HUD;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using static Belvavio.Tests.World.Build;

namespace Belvavio.Tests.World
{
    public class MovementTests
    {
        [Fact]
        public void TamerWalksByKeysAndByMapClickWhileCameraZoomsAndMinimapFollows()
        {
            TamerMotor motor = null;
            IsoCameraRig rig = null;
            WorldMapPanel map = null;
            Button open = null, zoomIn = null;
            Camera mini = null;
            Play.Boot("Belvavio_Capital", () =>
            {
                motor = new GameObject("Tamer", typeof(NavMeshAgent)).AddComponent<TamerMotor>();
                rig = new GameObject("CM Camera").AddComponent<IsoCameraRig>();
                var cam = Add<Camera>("Main Camera");
                Add<TamerInputController>("Input", "motor", motor, "cameraRig", rig, "worldCamera", cam);
                var minimap = new GameObject("Minimap");
                // The minimap object stays inactive while its camera and MinimapFollow are added
                // and their fields set. This way MinimapFollow's Awake and OnEnable run only after
                // target and zoomIn are assigned.
                minimap.SetActive(false);
                (mini = minimap.AddComponent<Camera>()).orthographicSize = 20f;
                minimap.AddComponent<MinimapFollow>().Set("target", motor.transform).Set("zoomIn", zoomIn = Add<Button>("ZoomIn"));
                minimap.SetActive(true);
                map = Add<WorldMapPanel>("WorldMap", "window", new GameObject("Window"), "mapImage", Add<RawImage>("Map"), "openButton", open = Add<Button>("MapButton"),
                    "mapCamera", Add<Camera>("MapCam"), "tamer", motor.transform, "motor", motor);
            });
            EngineHost.Step();
            var keys = new InputTestFixture();
            keys.Press(Keyboard.current.wKey);
            // The expected position in the assertion below is worked out from holding W for these
            // 30 steps.
            EngineHost.Step(30);
            keys.Release(Keyboard.current.wKey);
            Assert.True(Vector3.Distance(new Vector3(3.11f, 0f, 3.11f), motor.transform.position) < 0.01f); // 4.4 m/s for 1 s along the camera's 45° yaw

            rig.Zoom(10f);
            EngineHost.Run(1f);
            // The third argument is xUnit's decimal precision. After a second of easing, the
            // composer distance only has to round to 24 at one decimal place.
            Assert.Equal(24f, rig.GetComponent<CinemachinePositionComposer>().CameraDistance, 1);

            string toast = null;
            GameMessages.Posted += t => toast = t;
            open.onClick.Invoke();
            Assert.True(GameObject.Find("Window"));
            // This one click inside the open map both posts the walking message and closes the
            // window. The Tamer then gets up to 30 seconds to come within 0.2 m of the spot the
            // click maps to.
            map.OnPointerClick(new PointerEventData(EventSystem.current) { position = new Vector2(25f, 25f) });
            Assert.Equal("กำลังเดินไปยังจุดที่เลือก", toast);
            Assert.False(GameObject.Find("Window"));
            Assert.True(Play.Until(() => (motor.transform.position - new Vector3(75f, 0f, 75f)).magnitude < 0.2f, 30f));

            zoomIn.onClick.Invoke();
            EngineHost.Step();
            // One step later, the minimap camera should sit over the Tamer's x and z. Its
            // orthographic size should be down from 20 to 14.
            Assert.Equal((75f, 75f, 14f), (Mathf.Round(mini.transform.position.x), Mathf.Round(mini.transform.position.z), mini.orthographicSize));

            // A second capture's focus begins while the camera still glides back from the first: it comes back to the Tamer.
            var follow = rig.GetComponent<CinemachineCamera>();
            // Follow is set here explicitly, so the final Assert.Same shows the rig put back this
            // exact target.
            follow.Follow = motor.transform;
            var wild = motor.transform.position + new Vector3(6f, 0f, 0f);
            rig.BeginFocus(motor.transform.position, wild);
            EngineHost.Run(1f);
            rig.EndFocus();
            EngineHost.Step();
            rig.BeginFocus(motor.transform.position, wild);
            EngineHost.Run(1f);
            rig.EndFocus();
            EngineHost.Run(3f);
            Assert.Same(motor.transform, follow.Follow);
            Assert.Empty(Play.Errors);
        }
    }
}
