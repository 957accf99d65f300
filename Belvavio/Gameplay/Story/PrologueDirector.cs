using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Unity.Cinemachine;
using UnityEngine.AI;
using Belvavio.Core.Save;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Audio;
using Belvavio.Gameplay.Localization;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Story
{
    /// <summary>
    /// The opening chapter, played once per save. It takes over an already-built world: you wake as a
    /// child on the island, a Guardian of light comes down to you and raises eggs from the earth.
    /// You pick one, it hatches, and it becomes your Partner.
    /// </summary>
    public class PrologueDirector : MonoBehaviour
    {
        [SerializeField] private StoryUI uiPrefab;
        [SerializeField] private GuardianOfLight guardian;
        [SerializeField] private PrologueEgg[] eggs;
        [SerializeField] private Transform wakePoint;
        [SerializeField] private Transform guardianPoint;
        [SerializeField] private ParticleSystem hatchBurst;

        private StoryUI ui;
        private Camera cam;
        private CinemachineBrain brain;
        private Transform tamer, visual;
        private TamerAppearance appearance;
        private TamerInputController input;
        private PartyFieldController party;
        private Canvas hud;
        private TamerGetUp getUp;
        private bool getUpActive;
        private float groundY;

        // ---- the shot ----
        // The director owns the camera outright: LateUpdate sets position/rotation after the brain has
        // updated, and the brain is switched off, so nothing else can move it.
        private Vector3 camPos, camLook;
        private float camFov = 50f;
        private bool camActive;
        private Coroutine camRoutine;

        private AudioSource audioSource;
        private AudioClip chimeSoft, chimeRise, chimeBurst;

        /// <summary>Skipping compresses time — every wait and every tween reads this.</summary>
        float Dur(float seconds) { return ui != null && ui.Skipping ? seconds * 0.15f : seconds; }

        bool male;

        // The male child's rig may carry a "StandUp" state, flagged by a HasStandUp parameter.
        // Driving that clip directly tracks the animation's own hips exactly; without it the body
        // is posed by hand instead.
        Animator riseAnim;
        float riseT;
        string tamerName;
        // Every gameplay root we hid to build the scene is recorded here and put back in Release.
        // Nothing is destroyed.
        readonly List<GameObject> hiddenWild = new List<GameObject>();
        readonly List<ParticleSystemRenderer> hiddenFx = new List<ParticleSystemRenderer>();

        // The measured body — its stored corners, currently posed.
        Vector3[] corners = new Vector3[0];
        TamerGetUp.Pose pose = TamerGetUp.Lying;

        IEnumerator Start()
        {
            // One frame's wait before any checks.
            yield return null; // let the scene settle: NavMesh, wild spawns, the resting pass
            SaveSession session = SaveSession.Instance;
            // Leaves the world untouched when the prologue is done, cannot run, or there is no
            // character yet.
            if (session == null || session.Data == null || session.Data.prologueDone
                || uiPrefab == null || !session.Data.characterCreated)
            {
                Destroy(gameObject);
                yield break;
            }
            yield return Run(session);
        }

        IEnumerator Run(SaveSession session)
        {
            SaveData data = session.Data;
            male = data.gender == "male";
            tamerName = AccountService.PlayerName;
            if (string.IsNullOrEmpty(tamerName)) tamerName = Loc.T("เทมเมอร์", "Tamer");

            // A failed takeover still marks the prologue done and saves, so a scene missing its
            // pieces doesn't retry on every launch.
            if (!TakeOver())
            {
                Release();
                session.Data.prologueDone = true;
                session.Persist();
                Destroy(gameObject);
                yield break;
            }

            Vector3 home = wakePoint.position;           // on the ground already (sampled in TakeOver)
            Vector3 guardianSpot = guardianPoint.position;
            guardian.Hide();

            // the eggs stay hidden until they rise from the earth
            foreach (PrologueEgg e in eggs) e.HideNow();

            // all of this happens in the dark — you are asleep, your eyes shut
            ui.SetBlackout(1f);
            // a low camera from the side, like a close relative kneeling down — not a drone shot
            SetCam(home + new Vector3(2.9f, 1.0f, 0.2f), home + new Vector3(0, 0.0f, 0.1f), 38f);
            PoseLying();
            yield return Pause(0.8f);

            // ---- the old world, narrated in the dark ----
            ui.ShowSkip(true);
            yield return ui.Title(Loc.T("เวลดารา", "Belvavio"), Loc.T("พันธะแห่งป่า", "Bond of the Wild"), 1.6f);
            foreach (string line in PrologueScript.OldWorld(male)) yield return ui.Narrate(line);

            // a flash of light, and the dark lifts
            PlayChime(chimeBurst, 0.8f);
            yield return ui.Flash(0.9f, 2.2f, () => ui.SetBlackout(0f));

            // ---- waking ----
            StartCoroutine(ui.Letterbox(true, 0.8f));
            string[] waking = PrologueScript.Waking(male);
            CamGo(home + new Vector3(2.9f, 1.0f, 0.2f), home + new Vector3(0, 0.0f, 0.1f), 38f, 0.1f);
            yield return Pause(1.2f);           // lie still a moment before speaking
            // Waking must hold at least three lines. Indices 0–2 are read below.
            yield return ui.Say(tamerName, waking[0]);
            // with the rig's own stand-up clip the body follows it; otherwise the hand-posed fallback
            if (riseAnim != null)
            {
                // rising seen whole: clip start shot, then up and around as he gets to his feet
                CamGo(home + new Vector3(3.0f, 1.2f, -1.1f), home + new Vector3(0, 0.0f, 0.3f), 42f, 2.4f);
                // RiseTo doesn't apply Dur itself, so the durations are passed through Dur here.
                yield return RiseTo(0.5f, Dur(5.6f));
                yield return Pause(0.25f);
                yield return ui.Say(tamerName, waking[1]);
                ui.HideDialogue();
                CamGo(home + new Vector3(3.3f, 1.5f, -2.2f), home + new Vector3(0, 0.3f, 0.5f), 44f, 2.2f);
                yield return RiseTo(1.0f, Dur(5.4f));
            }
            else
            {
                CamGo(home + new Vector3(3.0f, 1.2f, -1.1f), home + new Vector3(0, 0.0f, 0.3f), 42f, 2.4f);
                yield return GetUpTo(TamerGetUp.Sitting, Dur(2.3f));
                yield return Pause(0.25f);
                yield return ui.Say(tamerName, waking[1]);
                ui.HideDialogue();
                yield return GetUpTo(TamerGetUp.Tucked, Dur(1.0f));
                CamGo(home + new Vector3(3.3f, 1.5f, -2.2f), home + new Vector3(0, 0.3f, 0.5f), 44f, 2.2f);
                yield return GetUpTo(TamerGetUp.Standing, Dur(1.8f));
            }
            // Ends the clip or the hand pose before the camera leaves the boy.
            ReleasePose();

            // ---- the tree: your eye runs its whole length, then on up into the canopy ----
            yield return Pause(0.5f);
            // The tree shots are fixed world x and z. Only the height follows the sampled ground.
            Vector3 treeBase = new Vector3(0f, groundY + 4.0f, 52f);      // high on the trunk, setting the scale
            Vector3 treeTop = new Vector3(0f, groundY + 78f, 62f);        // into the leaves, in the sun
            SetCam(home + new Vector3(0, 1.6f, -1.4f), treeBase, 62f);    // standing, big moment, wide
            ui.HideDialogue();
            // the pan is driven here, frame by frame, so the caption can't end it early
            camActive = true;
            float tt = 0f, treeTime = Dur(5.5f);
            while (tt < treeTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, tt / treeTime);
                camLook = Vector3.Lerp(treeBase, treeTop, k);
                camPos = Vector3.Lerp(home + new Vector3(0, 1.6f, -1.4f), home + new Vector3(0f, 2.6f, -1.0f), k);
                yield return null;
                tt += Time.deltaTime;
            }
            yield return ui.Say(tamerName, waking[2]);
            ui.HideDialogue();

            // ---- the Guardian appears, far up, and drifts down to you before she speaks ----
            guardian.transform.position = guardianSpot + new Vector3(0, 17f, 15f);
            guardian.transform.rotation = Quaternion.LookRotation(Vector3.back);
            CamGo(home + new Vector3(3.8f, 1.9f, -1.8f), guardianSpot + new Vector3(0, 10f, 5f), 52f, 1.5f);
            yield return CamWait();
            PlayChime(chimeSoft, 0.9f);
            // Appear runs alongside the descent instead of before it.
            StartCoroutine(guardian.Appear(Dur(3.2f)));
            guardian.SetGesture(GuardianGesture.Welcome);
            Vector3 guardianStart = guardian.transform.position;
            for (float fall = 0f, fallTime = Dur(5.2f); fall < fallTime; fall += Time.deltaTime)
            {
                // Ease-out: at half the time she has covered 1 − 0.5^2.2 ≈ 78% of the way.
                float kf = 1f - Mathf.Pow(1f - fall / fallTime, 2.2f);
                guardian.transform.position = Vector3.Lerp(guardianStart, guardianSpot, kf);
                // The look point chases her at 4 × deltaTime per frame, so the camera trails
                // slightly behind.
                camLook = Vector3.Lerp(camLook, guardian.transform.position + Vector3.up * 2.4f, 4f * Time.deltaTime);
                yield return null;
            }
            guardian.transform.position = guardianSpot;
            List<PrologueScript.Beat> meeting = PrologueScript.Meeting(male);
            for (int i = 0; i < meeting.Count; i++)
            {
                PrologueScript.Beat line = meeting[i];
                // The last meeting beat is the one that brings in the eggs.
                if (i == meeting.Count - 1)
                {
                    // mentions the eggs: swing to an overview and let them rise from the earth
                    CamGo(EggOverviewPos(), EggOverviewLook(), 52f, 1.8f);
                    yield return Pause(0.5f);
                    StartCoroutine(RaiseEggs());
                    guardian.SetGesture(GuardianGesture.Present);
                }
                else
                {
                    CamSpeaker(line.guardian);
                }
                yield return ui.Say(line.guardian ? PrologueScript.Guardian : tamerName, line.text);
            }
            yield return CamWait();
            // Skip ends before the choice, which always waits for the player.
            ui.EndSkip();
            ui.ShowSkip(false);

            // ---- the choice: tap an egg or its tag, look closer, then confirm ----
            CamGo(EggOverviewPos(), EggOverviewLook(), 52f, 1.8f);
            yield return Pause(0.6f);
            yield return ui.Say(PrologueScript.Guardian, PrologueScript.ChooseLine);
            ui.HideDialogue();
            int chosen = -1;
            string[] names = new string[eggs.Length];
            Color[] colors = new Color[eggs.Length];
            for (int n = 0; n < eggs.Length; n++)
            {
                names[n] = SceneTextLocalizer.Translate(eggs[n].displayName);
                colors[n] = eggs[n].color;
            }
            ui.SetupTags(names, colors);
            ui.ShowHint(PrologueScript.ChooseHint);
            while (chosen < 0)
            {
                ui.ShowTags(true);
                CamGo(EggOverviewPos(), EggOverviewLook(), 52f, 1.0f);
                int pick = -1;
                // A tag tap is checked first. An egg tap counts only if no tag was hit that frame.
                while (pick < 0)
                {
                    PlaceTags();
                    pick = ui.PollTag();
                    if (pick < 0) pick = PollEggTap();
                    yield return null;
                }
                ui.ShowTags(false);
                ui.ShowHint(null);
                for (int p = 0; p < eggs.Length; p++) eggs[p].SetHighlight(p == pick ? 1f : 0f);
                Vector3 c = eggs[pick].CenterPoint;
                // The side offset points back toward x = 0, capped at 0.4. An egg at x = 5 gets
                // −0.3.
                CamGo(c + new Vector3(Mathf.Clamp(-c.x * 0.06f, -0.4f, 0.4f), 0.55f, -3.4f), c + new Vector3(0f, 0.1f, 0f), 38f, 1.0f);
                yield return CamWait();
                bool yes = false;
                PrologueEgg looked = eggs[pick];
                yield return ui.Confirm(
                    Loc.T(looked.displayName + "  ·  ธาตุ" + looked.elementName,
                          SceneTextLocalizer.Translate(looked.displayName) + "  ·  " + SceneTextLocalizer.Translate(looked.elementName)),
                    SceneTextLocalizer.Translate(looked.blurb),
                    Loc.T("เลือกไข่ฟองนี้", "Choose this egg"),
                    Loc.T("ดูฟองอื่น", "See another"),
                    r => yes = r);
                for (int q = 0; q < eggs.Length; q++) eggs[q].SetHighlight(0f);
                // "See another" returns to the overview and the tags, with the previous pick
                // forgotten.
                if (yes) chosen = pick;
                else ui.ShowHint(PrologueScript.ChooseHint);
            }
            ui.ShowHint(null);
            PrologueEgg egg = eggs[chosen];

            // ---- the chosen one stays; the others sink back into the earth ----
            guardian.SetGesture(GuardianGesture.Welcome);
            foreach (PrologueEgg other in eggs)
                if (other != egg) StartCoroutine(other.Sink(1.1f));
            yield return Pause(1.2f);

            // ---- hatching: the egg floats to the boy, shakes, and bursts into the Partner ----
            Vector3 hatchAt = home + new Vector3(0f, 1.45f, 2.5f);
            Vector3 from = egg.Visual.position;
            CamGo(hatchAt + new Vector3(3.3f, 0.2f, -1.6f), hatchAt + new Vector3(-0.3f, -0.6f, 0f), 40f, 2.0f);
            PlayChime(chimeRise, 0.8f);
            // Skipping has ended by now, so these timings are fixed rather than passed through
            // Dur.
            for (float ft = 0f; ft < 2f; ft += Time.deltaTime)
            {
                egg.SetWorldPosition(Vector3.Lerp(from, hatchAt, Mathf.SmoothStep(0f, 1f, ft / 2f)));
                yield return null;
            }
            guardian.SetGesture(GuardianGesture.Present);
            guardian.Flourish();
            yield return ui.Say(PrologueScript.Guardian, PrologueScript.HatchLine);
            ui.HideDialogue();
            PlayChime(chimeRise, 1f);
            for (float ht = 0f; ht < 3.2f; ht += Time.deltaTime)
            {
                float w = ht / 3.2f;
                // Shake rises from 0.15 to 1 on w², while the boost stays low until late on w³.
                egg.SetShake(Mathf.Lerp(0.15f, 1f, w * w));
                egg.SetBoost(w * w * w);
                yield return null;
            }
            string memberId = egg.memberId;
            // The egg vanishes and the member is added inside the flash, so the swap is never
            // seen.
            yield return ui.Flash(0.35f, 1.6f, () =>
            {
                egg.HideNow();
                if (hatchBurst != null)
                {
                    hatchBurst.transform.position = hatchAt;
                    hatchBurst.Play();
                }
                if (party != null) party.AddMember(memberId);
                PlayChime(chimeBurst, 1f);
            });
            // The party gets two frames after AddMember before its active body is read.
            yield return null;
            yield return null;
            GameObject body = party != null ? party.ActiveBody : null;
            if (body != null)
            {
                NavMeshAgent bodyAgent = body.GetComponent<NavMeshAgent>();
                Vector3 spot = new Vector3(hatchAt.x, groundY, hatchAt.z);
                // Snaps to the NavMesh within 4 m. Otherwise the raw point at ground height is
                // used.
                if (NavMesh.SamplePosition(spot, out NavMeshHit hit, 4f, NavMesh.AllAreas)) spot = hit.position;
                // Warp keeps an on-mesh agent consistent. A plain transform write is only used
                // when there is no live agent.
                if (bodyAgent != null && bodyAgent.isOnNavMesh) bodyAgent.Warp(spot);
                else body.transform.position = spot;
                body.transform.rotation = Quaternion.LookRotation(new Vector3(0.6f, 0f, -1f), Vector3.up);
            }
            // Without a party, the egg's own display name stands in for the species.
            string partner = party != null ? party.SpeciesName(memberId) : egg.displayName;

            // ---- you together, and the Guardian leaves ----
            CamGo(home + new Vector3(3.2f, 1.5f, -0.4f), home + new Vector3(0.3f, 0.1f, 2.4f), 44f, 1.8f);
            yield return Pause(1.4f);             // let the companion arrive beside the boy
            List<PrologueScript.Beat> after = PrologueScript.After(male, partner);
            guardian.SetGesture(GuardianGesture.Welcome);
            for (int i = 0; i < after.Count; i++)
            {
                CamSpeaker(after[i].guardian);
                yield return ui.Say(after[i].guardian ? PrologueScript.Guardian : tamerName, after[i].text);
                // The Guardian leaves after the third beat. With fewer beats she stays until
                // Release hides her.
                if (i == 2)
                {
                    ui.HideDialogue();
                    StartCoroutine(GuardianLeaves());
                }
            }
            ui.HideDialogue();
            yield return ui.FadeBlack(1f, 0.8f);
            // every egg out of sight for good
            foreach (PrologueEgg e in eggs) e.HideNow();
            Release();
            // Marked done only after the world is handed back, and saved before fading in.
            session.Data.prologueDone = true;
            session.Persist();
            yield return ui.Letterbox(false, 0.01f);
            yield return ui.FadeBlack(0f, 1.0f);
            GameMessages.Post(PrologueScript.Goal);
            Destroy(ui.gameObject);
            Destroy(gameObject);
        }

        // The Guardian rises up and away, fading out as she goes.
        IEnumerator GuardianLeaves()
        {
            Vector3 a = guardian.transform.position;
            // Rises 26 and recedes 30 over 2.8 s. Vanish takes 2.6 s, so she is gone just before
            // the move ends.
            Vector3 b = a + new Vector3(0f, 26f, 30f);
            guardian.SetGesture(GuardianGesture.Present);
            PlayChime(chimeSoft, 0.8f);
            StartCoroutine(guardian.Vanish(2.6f));
            for (float t = 0f; t < 2.8f; t += Time.deltaTime)
            {
                guardian.transform.position = Vector3.Lerp(a, b, Mathf.SmoothStep(0f, 1f, t / 2.8f));
                yield return null;
            }
        }

        // The eggs rise from the earth one after another — the moment the choice exists at all.
        IEnumerator RaiseEggs()
        {
            PlayChime(chimeRise, 0.7f);
            for (int i = 0; i < eggs.Length; i++)
            {
                StartCoroutine(eggs[i].Rise(1.2f));
                // Each egg starts its rise 0.35 s after the previous one, shortened by skipping.
                yield return new WaitForSeconds(Dur(0.35f));
            }
        }

        // A pull-back that holds all the eggs, framed on the centre one. The picking shot returns to this.
        Vector3 EggOverviewPos()
        {
            // The middle egg is index Length / 2, so index 1 of 3 or 2 of 4. The camera stays at x
            // = 0 regardless.
            Vector3 mid = eggs[eggs.Length / 2].CenterPoint;
            return new Vector3(0f, mid.y + 3.4f, mid.z - 13.5f);
        }

        Vector3 EggOverviewLook()
        {
            return eggs[eggs.Length / 2].CenterPoint + new Vector3(0f, -1.0f, 0.5f);
        }

        // Either side of the exchange — the Guardian speaks to your face, you to the Guardian's.
        void CamSpeaker(bool guardianSpeaks)
        {
            if (guardianSpeaks)
            {
                Vector3 face = guardian.FacePoint;
                CamGo(face + new Vector3(1.6f, -0.2f, -7.4f), face + new Vector3(0, -0.85f, 0), 34f, 1.0f);
            }
            else
            {
                Vector3 home = wakePoint.position;
                CamGo(home + new Vector3(0.9f, 1.1f, 3.4f), home + new Vector3(0, 0.7f, 0), 34f, 1.0f);
            }
        }

        // hold a shot, so lines read without the camera drifting
        void SetCam(Vector3 pos, Vector3 look, float fov)
        {
            camPos = pos; camLook = look; camFov = fov;
            camActive = true;
            ApplyCam();
        }

        void CamGo(Vector3 pos, Vector3 look, float fov, float seconds)
        {
            // Only one move runs at a time. The new one starts from wherever the stopped one left
            // camPos.
            if (camRoutine != null) StopCoroutine(camRoutine);
            camRoutine = StartCoroutine(CamMove(pos, look, fov, Dur(seconds)));
        }
        /// <summary>
        /// Returns at once if no move is running.
        /// </summary>
        IEnumerator CamWait() { while (camRoutine != null) yield return null; }

        IEnumerator CamMove(Vector3 pos, Vector3 look, float fov, float seconds)
        {
            // Starts from the current values, so an interrupted move hands over without a jump.
            Vector3 p0 = camPos, l0 = camLook;
            float f0 = camFov;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                float k = Mathf.SmoothStep(0f, 1f, t / seconds);
                camPos = Vector3.Lerp(p0, pos, k);
                camLook = Vector3.Lerp(l0, look, k);
                camFov = Mathf.Lerp(f0, fov, k);
                yield return null;
            }
            camPos = pos; camLook = look; camFov = fov;
            // Clearing this is what releases CamWait.
            camRoutine = null;
        }

        // A read-pause that the skip shortens.
        IEnumerator Pause(float seconds)
        {
            for (float t = 0f, d = Dur(seconds); t < d; t += Time.deltaTime) yield return null;
        }

        // The hand-held drift is applied to the final pose, after every animation and look,
        // so nothing overwrites it.
        void ApplyCam()
        {
            if (cam == null) return;
            float t = Time.time;
            // About 5 cm of slow drift, at periods too long to read as shake.
            Vector3 sway = new Vector3(Mathf.Sin(t * 0.31f), Mathf.Sin(t * 0.23f) * 0.6f, Mathf.Sin(t * 0.17f)) * 0.05f;
            Vector3 dir = camLook - camPos;
            // A zero direction would make LookRotation degenerate.
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            cam.transform.SetPositionAndRotation(camPos + sway, Quaternion.LookRotation(dir, Vector3.up));
            cam.fieldOfView = camFov;
        }

        void LateUpdate()
        {
            // posed after everything else has written the body — the animation clips would
            // otherwise put him back on his feet mid-scene.
            if (getUpActive && visual != null) PoseBody();
            if (camActive) ApplyCam();
            // the tags ride over the eggs as the choice camera moves
            if (ui != null && eggs != null && eggs.Length > 0 && ui.TagsVisible) PlaceTags();
        }

        // Which egg the player touches, if any — nearest on screen. Plain pointer maths; the eggs have
        // no colliders and the mouse belongs to the game elsewhere.
        int PollEggTap()
        {
            Pointer ptr = Pointer.current;
            // Only a press that began this frame counts, so a held press picks nothing.
            if (cam == null || ptr == null || !ptr.press.wasPressedThisFrame) return -1;
            Vector2 at = ptr.position.ReadValue();
            int best = -1; float bestD = float.MaxValue;
            for (int i = 0; i < eggs.Length; i++)
            {
                Vector3 c = eggs[i].CenterPoint;
                Vector3 sp = cam.WorldToScreenPoint(c);
                // Skips eggs within 0.3 of the camera plane or behind it, and eggs scaled below
                // 0.05.
                if (sp.z <= 0.3f || eggs[i].Visual.localScale.x < 0.05f) continue;   // behind, or sunk
                // the egg's own screen width, a little further out — so a tap on the shell counts
                float half = Mathf.Abs(cam.WorldToScreenPoint(c + cam.transform.right * 0.5f).x - sp.x) + 24f;
                float d = Vector2.Distance(at, new Vector2(sp.x, sp.y));
                if (d <= half && d < bestD) { best = i; bestD = d; }
            }
            return best;
        }

        // Tags sit high, just above each egg.
        void PlaceTags()
        {
            for (int i = 0; i < eggs.Length; i++)
            {
                Vector3 sp = cam.WorldToScreenPoint(eggs[i].CenterPoint + Vector3.up * 0.95f);
                // A tag shows only when its point is at least 0.5 in front of the camera.
                ui.PlaceTag(i, new Vector2(sp.x, sp.y), sp.z > 0.5f);
            }
        }

        // ---- the boy's body ----

        static bool HasParam(Animator a, string name)
        {
            foreach (AnimatorControllerParameter p in a.parameters)
                if (p.name == name) return true;
            return false;
        }

        // Time along the rig's "StandUp" state (0 lying, 1 standing) —
        // frozen, so the director owns the body and nothing else drives it.
        void RisePose(float t)
        {
            riseT = Mathf.Clamp01(t);
            // Speed 0 freezes the state at riseT. Update(0) applies the pose this frame.
            riseAnim.speed = 0f;
            riseAnim.Play("StandUp", 0, riseT);
            riseAnim.Update(0f);
        }

        IEnumerator RiseTo(float target, float seconds)
        {
            float from = riseT;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                RisePose(Mathf.Lerp(from, target, t / seconds));
                yield return null;
            }
            RisePose(target);
        }

        void EndRise()
        {
            if (riseAnim == null) return;
            riseAnim.speed = 1f;
            riseAnim.CrossFade("Locomotion", 0.35f);
            // Cleared so RisePose is not called again after control returns to locomotion.
            riseAnim = null;
        }

        // Start of the act: lying where he fell. With the stand-up clip the rig holds its first frame;
        // otherwise the prone pose lives on the body visual itself.
        void PoseLying()
        {
            if (riseAnim != null)
            {
                getUpActive = false;
                // The clip moves the whole body, so the hand-pose offsets are cleared.
                if (visual != null) { visual.localRotation = Quaternion.identity; visual.localPosition = Vector3.zero; }
                RisePose(0f);
                return;
            }
            pose = TamerGetUp.Lying;
            getUpActive = true;
            if (visual != null) visual.localRotation = Quaternion.Euler(pose.pitch, 0f, 0f);
        }

        // Ease only the sagittal flex — the part that reads as him coming up off the grass.
        IEnumerator GetUpTo(TamerGetUp.Pose target, float seconds)
        {
            TamerGetUp.Pose from = pose;
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                pose = TamerGetUp.Pose.Lerp(from, target, Mathf.SmoothStep(0f, 1f, t / seconds));
                if (visual != null) visual.localRotation = Quaternion.Euler(pose.pitch, 0f, 0f);
                yield return null;
            }
            pose = target;
            if (visual != null) visual.localRotation = Quaternion.Euler(pose.pitch, 0f, 0f);
        }

        // The whole body: posed on its own transform, then dropped onto the grass by its lowest point.
        void PoseBody()
        {
            visual.localPosition = Vector3.zero;
            if (getUp != null && getUp.Valid)
            {
                // The heading is the tamer's right, read live each frame.
                getUp.Apply(pose, tamer != null ? tamer.right : Vector3.right);
                float lowest = getUp.LowestY();
                // An infinite lowest point means nothing was measured, so the corner-based
                // fallback is used.
                if (!float.IsInfinity(lowest))
                {
                    // 1 cm clearance here, against 3 cm for the corner fallback.
                    visual.position += Vector3.up * (groundY + 0.01f - lowest);
                    return;
                }
            }
            PoseVisual(Quaternion.Euler(pose.pitch, 0f, 0f));
        }

        void ReleasePose()
        {
            EndRise();                     // leave the stand-up clip, back to locomotion
            getUpActive = false;
            // Keep the grounding offset so Settle can ease it out instead of snapping.
            Vector3 drop = visual != null ? visual.localPosition : Vector3.zero;
            if (visual != null) { visual.localRotation = Quaternion.identity; visual.localPosition = drop; }
            if (appearance != null) appearance.enabled = true;
            // Resting grounded leaves the visual a little off the capsule's feet;
            // close the gap quickly so the handoff looks like the body stood up — and be sure it does
            // END at zero, or the field boy is drawn a step away from his capsule the whole game.
            if (visual != null && drop.sqrMagnitude > 1e-6f && isActiveAndEnabled) StartCoroutine(Settle(drop));
            else if (visual != null) visual.localPosition = Vector3.zero;
        }

        IEnumerator Settle(Vector3 from)
        {
            float t = 0f;
            while (t < 0.35f && visual != null)
            {
                visual.localPosition = Vector3.Lerp(from, Vector3.zero, Mathf.SmoothStep(0f, 1f, t / 0.35f));
                yield return null; t += Time.deltaTime;
            }
            if (visual != null) visual.localPosition = Vector3.zero;
        }

        IEnumerator TweenPose(float fromDeg, float toDeg, float seconds)
        {
            for (float t = 0f; t < seconds; t += Time.deltaTime)
            {
                PoseVisual(Quaternion.Euler(Mathf.Lerp(fromDeg, toDeg, Mathf.SmoothStep(0f, 1f, t / seconds)), 0f, 0f));
                yield return null;
            }
            PoseVisual(Quaternion.Euler(toDeg, 0f, 0f));
        }

        void PoseVisual(Quaternion rot)
        {
            if (visual == null || corners.Length == 0) return;
            visual.localRotation = rot;
            visual.localPosition = Vector3.zero;
            float lowest = float.MaxValue;
            foreach (Vector3 c in corners) lowest = Mathf.Min(lowest, visual.TransformPoint(c).y);
            // set the lowest corner a few centimetres above the ground
            visual.position += Vector3.up * (groundY + 0.03f - lowest);
        }

        // Record the bounding corners of every mesh in the body's own space, while it is still upright.
        void MeasureBody()
        {
            List<Vector3> pts = new List<Vector3>();
            // Measured upright at the origin, so the corners are valid for any pose later.
            visual.localRotation = Quaternion.identity;
            visual.localPosition = Vector3.zero;
            Renderer[] bodies = visual.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer r in bodies)
            {
                Mesh m = null;
                if (r is SkinnedMeshRenderer sr) m = sr.sharedMesh;
                else if (r is MeshRenderer) { MeshFilter f = r.GetComponent<MeshFilter>(); if (f != null) m = f.sharedMesh; }
                if (m == null) continue;
                Bounds b = m.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The three low bits of i pick each axis sign. i = 5 (101) gives +x, −y, +z.
                    Vector3 corner = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Stored in the visual's own space, so they follow it through any rotation.
                    pts.Add(visual.InverseTransformPoint(r.transform.TransformPoint(corner)));
                }
            }
            corners = pts.ToArray();
        }

        // ---- housekeeping ----

        bool TakeOver()
        {
            cam = Camera.main;
            tamer = FindAnyObjectByType<TamerMotor>() != null ? FindAnyObjectByType<TamerMotor>().transform : null;
            party = FindAnyObjectByType<PartyFieldController>();
            // Every check comes before any change, so returning false leaves the scene as it was.
            if (cam == null || tamer == null || guardian == null
                || wakePoint == null || guardianPoint == null || eggs == null || eggs.Length == 0)
                return false;
            visual = tamer.Find("Visual");
            appearance = tamer.GetComponent<TamerAppearance>();
            input = tamer.GetComponent<TamerInputController>();
            brain = cam.GetComponent<CinemachineBrain>();
            GameObject hudObj = GameObject.Find("HUD_Canvas");
            hud = hudObj != null ? hudObj.GetComponent<Canvas>() : null;

            ui = Instantiate(uiPrefab);
            ui.name = "~StoryUI";

            // the story owns the world until it is over
            if (hud != null) hud.enabled = false;
            if (input != null) input.enabled = false;
            if (brain != null) brain.enabled = false;
            // hide the wild animals' roots, so none stands by the boy; Release puts them back
            foreach (GameObject wild in gameObject.scene.GetRootGameObjects())
                if (wild.activeSelf && wild.name.StartsWith("Wild_")) { wild.SetActive(false); hiddenWild.Add(wild); }
            // he sleeps — appearance off until he has stood up
            if (appearance != null) appearance.enabled = false;
            // and the blossom, so the act has one clear light
            foreach (ParticleSystem ps in UnityEngine.Object.FindObjectsByType<ParticleSystem>())
                if (ps.name == "BlossomPetals")
                {
                    ParticleSystemRenderer r = ps.GetComponent<ParticleSystemRenderer>();
                    if (r != null && r.enabled) { r.enabled = false; hiddenFx.Add(r); }
                }

            // the world is already built — stand the boy on its ground and remember that height
            groundY = SampleGround(wakePoint.position);
            NavMeshAgent agent = tamer.GetComponent<NavMeshAgent>();
            Vector3 stand = new Vector3(wakePoint.position.x, groundY, wakePoint.position.z);
            // A NavMesh point within 8 m overrides the raycast height.
            if (NavMesh.SamplePosition(stand, out NavMeshHit nh, 8f, NavMesh.AllAreas))
            {
                stand = nh.position;
                groundY = nh.position.y;
            }
            if (agent != null && agent.isOnNavMesh) { agent.ResetPath(); agent.Warp(stand); }
            else tamer.position = stand;
            tamer.rotation = Quaternion.identity;
            TamerMotor motor = tamer.GetComponent<TamerMotor>();
            if (motor != null) motor.Stop();

            if (visual != null)
            {
                MeasureBody();              // corners while he is upright, for the hand-posed fallback
                // the get-up poses, bound once against this body while he still stands
                getUp = new TamerGetUp();
                getUp.Bind(visual);
            }
            riseAnim = null;                 // the male child's own rise-from-lying clip, if the rig has one
            // Only the male rig is checked for a stand-up clip.
            if (male && appearance != null && appearance.CurrentAnimator != null
                && HasParam(appearance.CurrentAnimator, "HasStandUp"))
                riseAnim = appearance.CurrentAnimator;
            // the Guardian's mark: the ground under it, plus her hover height
            {
                Vector3 g = guardianPoint.position;
                // Moves the scene's marker itself. 1.15 matches the hover the Guardian falls back
                // to when its own ray finds no floor.
                guardianPoint.position = new Vector3(g.x, SampleGround(g) + 1.15f, g.z);
            }
            // each egg stands on the ground under it — the ground is not flat
            foreach (PrologueEgg egg in eggs)
            {
                Transform et = egg.transform;
                Vector3 ep = et.position;
                et.position = new Vector3(ep.x, SampleGround(ep), ep.z);
            }

            audioSource = gameObject.AddComponent<AudioSource>();
            audioSource.spatialBlend = 0f;
            audioSource.playOnAwake = false;
            // Frequencies in Hz. The last argument is the delay in seconds between note onsets.
            chimeSoft = MakeChime(new[] { 523.25f, 783.99f, 1046.5f }, 2.4f, 0.16f);
            chimeRise = MakeChime(new[] { 392f, 523.25f, 659.25f, 783.99f, 1046.5f }, 2.8f, 0.20f);
            chimeBurst = MakeChime(new[] { 523.25f, 659.25f, 783.99f, 1046.5f, 1318.5f }, 2.2f, 0.06f);
            return true;
        }

        void Release()
        {
            ReleasePose();              // left him lying posed; the game wants him on his feet
            camActive = false;
            if (camRoutine != null) StopCoroutine(camRoutine);
            if (brain != null) brain.enabled = true;
            if (hud != null) hud.enabled = true;
            if (input != null) input.enabled = true;
            if (appearance != null) appearance.enabled = true;   // the boy is awake
            foreach (GameObject wild in hiddenWild) if (wild != null) wild.SetActive(true);
            hiddenWild.Clear();
            foreach (ParticleSystemRenderer r in hiddenFx) if (r != null) r.enabled = true;
            hiddenFx.Clear();
            if (guardian != null) guardian.Hide();
        }

        float SampleGround(Vector3 p)
        {
            float best = float.MinValue;
            // The ray runs from y = 120 down to −120 and drops layer 2. With no hit, p.y is
            // returned unchanged.
            RaycastHit[] hits = Physics.RaycastAll(new Vector3(p.x, 120f, p.z), Vector3.down, 240f, ~(1 << 2),
                QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (tamer != null && h.collider.transform.IsChildOf(tamer)) continue;
                if (h.collider.transform.IsChildOf(transform)) continue;
                if (h.point.y > best) best = h.point.y;   // highest surface — not the ones below it
            }
            return best > float.MinValue ? best : p.y;
        }

        void PlayChime(AudioClip clip, float volume)
        {
            if (audioSource != null && clip != null)
                audioSource.PlayOneShot(clip, volume * GameAudio.SfxVolume);
        }

        // Little bell-like chimes made in code, so the cutscene needs no shipped audio.
        static AudioClip MakeChime(float[] freqs, float seconds, float spread)
        {
            const int rate = 44100;
            // Example: 2.4 s at 44100 Hz is 105840 samples.
            int length = Mathf.RoundToInt(rate * seconds);
            float[] data = new float[length];
            for (int note = 0; note < freqs.Length; note++)
            {
                // Notes are staggered. With a 0.16 s spread, the third note starts at 0.32 s,
                // sample 14112.
                int start = Mathf.RoundToInt(rate * spread * note);
                for (int i = start; i < length; i++)
                {
                    float t = (i - start) / (float)rate;
                    // A 1/60 s attack, then decay to about 9% after one second.
                    float env = Mathf.Exp(-2.4f * t) * Mathf.Min(1f, t * 60f);
                    // The fundamental plus its octave at 0.35, each note at 0.18 of full scale.
                    data[i] += (Mathf.Sin(Mathf.PI * 2f * freqs[note] * t)
                                + 0.35f * Mathf.Sin(Mathf.PI * 4f * freqs[note] * t)) * env * 0.18f;
                }
            }
            // Mono and not streamed, so SetData can fill it at once.
            AudioClip clip = AudioClip.Create("chime", length, 1, rate, false);
            clip.SetData(data, 0);
            return clip;
        }
    }
}
