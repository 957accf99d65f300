/*
 * Runs one boss encounter per matching zone scene. A static hook creates a single hidden component
 * whenever a scene listed in the config table loads, and that component builds the arena once the
 * NavMesh can be sampled. Each frame it measures the tamer's flat distance to the arena centre,
 * animates the fog curtains, warns on approach and starts the fight inside the start distance.
 * During a fight the active partner is handed to a boss-control component and both bodies are
 * leashed inside the ring; boss death leads to the victory coroutine and partner knockout to the
 * defeat coroutine. Victory pays rewards, after server approval when sync is active, and a HUD
 * built in code shows stamina, a dodge button, banners and a screen fade.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using Unity.Cinemachine;
using Belvavio.Core.Save;
using Belvavio.Core.Boss;
using Belvavio.Gameplay.Account;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Cameras;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Quests;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Boss
{
    /// <summary>
    /// Boss arena. Each zone scene gets its own boss by matching scene name
    /// in the Configs table; a single active instance is kept per scene.
    ///
    /// ZONE CONTENT: SecretForest → Sperm Cell (Lv 50). Volcano → Pyroclast
    /// Drake mini-boss (Lv 99).
    /// </summary>
    public sealed class BossArena : MonoBehaviour
    {
        /// <summary>
        /// Per-zone tuning, picked by exact scene name. Angles are degrees measured clockwise from
        /// world +Z (sin gives X, cos gives Z), which is how BuildScenery and DefeatRoutine turn
        /// them into positions.
        /// </summary>
        internal sealed class Config
        {
            public string scene, prefab, bossId, bossName;
            public string warn, warnEn;
            public Vector3 centerXZ;
            public int level, hp, defense;
            /// <summary>
            /// Defaults used when a table entry leaves these out: the ring, the leash that
            /// ClampInside enforces (a little wider than the ring), and the flat distance at which
            /// approaching starts the fight.
            /// </summary>
            public float arenaRadius = 13f, leashRadius = 14.5f, startDistance = 11f;
            /// <summary>
            /// A gate curtain is placed at each angle, and the first entry also sets where
            /// DefeatRoutine returns the party.
            /// </summary>
            public float[] gateAngles = { 135f, 225f };
            /// <summary>
            /// fightYaw is the camera heading that ZoomForFight turns to; spawnYaw is the facing
            /// passed to the boss's Spawn.
            /// </summary>
            public float fightYaw = 180f, spawnYaw = 180f;
            public SpermCellBoss.Variant variant;
            public Color stone, rune, runeGlow, accent, curtain, light;
        }

        /// <summary>
        /// OnLoaded searches this in order and takes the first entry whose scene equals the loaded
        /// scene's name; a scene with no entry gets no arena.
        /// </summary>
        static readonly Config[] Configs =
        {
            new Config
            {
                // Here spawnYaw differs from fightYaw, so the boss's initial facing is not the
                // camera heading used during the fight.
                scene = "Belvavio_SecretForest", prefab = "SpermCellBoss",
                bossId = "sperm_cell", bossName = "Sperm Cell",
                level = 50, hp = 10400, defense = 55,
                centerXZ = new Vector3(72f, 0f, -142f),
                // Gates sit just outside the arena ring (radius + 1.5).
                arenaRadius = 13f, leashRadius = 14.5f, startDistance = 11f,
                gateAngles = new float[] { 250f, 325f },
                fightYaw = 180f, spawnYaw = 285f,
                variant = SpermCellBoss.Variant.Sperm,
                stone = new Color(0.42f, 0.44f, 0.5f),
                rune = new Color(0.5f, 0.35f, 0.9f),
                runeGlow = new Color(0.5f, 0.35f, 1f),
                accent = new Color(0.65f, 0.45f, 1f),
                curtain = new Color(0.75f, 0.65f, 1f),
                light = new Color(0.65f, 0.5f, 1f),
                warn = "ลานบอส Sperm Cell (Lv 50) อยู่ข้างหน้า อันตรายมาก เหมาะกับคู่หูเลเวล 20 ขึ้นไป · ถอยกลับได้ก่อนเข้าหมอก",
                warnEn = "Sperm Cell boss arena (Lv 50) ahead. Very dangerous, best for partners Lv 20+ · You can still turn back before the mist"
            },
            new Config
            {
                scene = "Belvavio_Volcano",
                prefab = "DragonBoss",
                bossId = "pyroclast",
                bossName = "Pyroclast Drake",
                level = 99, hp = 24000, defense = 110,
                centerXZ = new Vector3(0f, 0f, 150f),
                arenaRadius = 14f, leashRadius = 15.5f, startDistance = 12f,
                gateAngles = new float[] { 150f, 210f },
                fightYaw = 180f, spawnYaw = 180f,
                variant = SpermCellBoss.Variant.Dragon,
                stone = new Color(0.2f, 0.16f, 0.16f),
                rune = new Color(1f, 0.38f, 0.08f),
                runeGlow = new Color(1f, 0.42f, 0.08f),
                accent = new Color(1f, 0.5f, 0.2f),
                curtain = new Color(0.85f, 0.32f, 0.1f),
                light = new Color(1f, 0.5f, 0.2f),
                warn = "ปากปล่องภูเขาไฟ: ลานมินิบอสมังกร Pyroclast Drake (Lv 99) อันตรายถึงตาย เหมาะกับคู่หูเลเวล 55 ขึ้นไป · ถอยกลับได้ก่อนเข้าม่านไฟ",
                warnEn = "Volcano crater: Pyroclast Drake mini-boss arena (Lv 99). Deadly, best for partners Lv 55+ · You can still turn back before the fire curtain"
            },
        };

        /// <summary>
        /// Filled by BuildScenery with one renderer per gate angle, then retinted every frame by
        /// AnimateGate.
        /// </summary>
        readonly List<Renderer> gateRenderers = new List<Renderer>();
        /// <summary>
        /// Camera distance and yaw from before the fight. -1 and NaN mean nothing is saved, so a
        /// repeated ZoomForFight(true) keeps the first values and ZoomForFight(false) restores them
        /// only once.
        /// </summary>
        float savedDistance = -1f;
        float savedYaw = float.NaN;
        // Curtain visibility, smoothed toward its target each frame.
        float gateAlpha = 0.35f;

        /// <summary>
        /// Set by OnLoaded straight after AddComponent, before the first Update; the shorthand
        /// properties below all read through it.
        /// </summary>
        Config cfg;
        Vector3 CenterXZ => cfg.centerXZ;
        float ArenaRadius => cfg.arenaRadius;
        float LeashRadius => cfg.leashRadius;
        float StartDistance => cfg.startDistance;
        float[] GateAngles => cfg.gateAngles;
        float FightYaw => cfg.fightYaw;

        /// <summary>
        /// NavMesh-snapped arena centre from TryBuild. Every distance, gate, light and leash is
        /// measured from this point, not from the raw configured position.
        /// </summary>
        Vector3 center;
        SpermCellBoss boss;
        /// <summary>
        /// Also set when the boss prefab is missing, which leaves boss null and the arena idle for
        /// good.
        /// </summary>
        bool built;
        /// <summary>
        /// fighting covers the whole encounter; ending blocks UpdateFight and a second end routine
        /// while victory or defeat plays out.
        /// </summary>
        bool fighting;
        bool ending;
        /// <summary>
        /// Set by the boss's Died event and never cleared here. After a win, this instance fades
        /// the curtains and offers no new fight until the scene loads again.
        /// </summary>
        bool bossDead;
        /// <summary>
        /// Time.time when the fight began; VictoryRoutine turns it into the duration sent with the
        /// reward claim.
        /// </summary>
        float fightStart;
        /// <summary>
        /// Before this Time.time, approaching neither warns nor starts a fight. It is set after a
        /// refused start (6 s) or a defeat (4 s).
        /// </summary>
        float cooldownUntil;
        PartyFieldController party;
        ControlSwitcher switcher;
        TamerCombat tamerCombat;
        TamerMotor tamerMotor;
        PartnerBossControl control;
        /// <summary>
        /// partnerBody, partnerAi and control are set together by BindPartner and cleared together
        /// by ReleasePartner. While a partner is bound, its AI is disabled and the control
        /// component is attached.
        /// </summary>
        GameObject partnerBody;
        CompanionCombatAI partnerAi;
        Combatant tamerCombatant;
        Light mood;
        Hud hud;

        // ---- Cinematic zoom -----------------------------------------------

        IsoCameraRig camRig;

        /// <summary>
        /// Compass heading of the rig's flat forward. Atan2(x, z) gives 0° for +Z and 90° for +X,
        /// the same convention as the config angles.
        /// </summary>
        static float YawOf(IsoCameraRig rig)
        {
            return Mathf.Atan2(rig.PlanarForward.x, rig.PlanarForward.z) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Entering a fight saves the pre-fight distance and yaw once, pulls the camera to at least
        /// 19 and turns it to FightYaw by the shortest signed angle. For example, distance 14 and
        /// yaw 170 with FightYaw 180 pass Zoom(5) and Rotate(10).
        /// </summary>
        void ZoomForFight(bool on)
        {
            // The rig is found on first use and cached; with none in the scene, the fight runs
            // with no camera changes.
            if (camRig == null) camRig = FindAnyObjectByType<IsoCameraRig>();
            if (camRig == null) return;
            if (on)
            {
                if (savedDistance < 0f) savedDistance = camRig.Distance;
                if (float.IsNaN(savedYaw)) savedYaw = YawOf(camRig);
                // Pull in to fight distance and turn the camera toward the fight.
                if (camRig.Distance < 19f) camRig.Zoom(19f - camRig.Distance);
                camRig.Rotate(Mathf.DeltaAngle(YawOf(camRig), FightYaw));
            }
            else
            {
                // Restores by passing the difference back, e.g. saved 14 at current 19 gives
                // Zoom(-5), then clears the saved values.
                if (savedDistance >= 0f) { camRig.Zoom(savedDistance - camRig.Distance); savedDistance = -1f; }
                if (!float.IsNaN(savedYaw)) { camRig.Rotate(Mathf.DeltaAngle(YawOf(camRig), savedYaw)); savedYaw = float.NaN; }
            }
        }

        // ---- scene wiring -------------------------------------------------

        Belvavio.Core.Save.SaveData Save =>
            SaveSession.Instance != null ? SaveSession.Instance.Data : null;

        /// <summary>
        /// Runs once after the first scene loads. Removing before adding keeps a single handler,
        /// and the direct OnLoaded call covers the scene that was already loaded when the hook ran.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            SceneManager.sceneLoaded -= OnLoaded;
            SceneManager.sceneLoaded += OnLoaded;
            OnLoaded(SceneManager.GetActiveScene(), LoadSceneMode.Single);
        }

        /// <summary>
        /// The load mode is ignored, and a scene without a config leaves any existing arena
        /// untouched. Destroy is deferred, so the old arena's OnDestroy runs after the new instance
        /// is stored, which is why OnDestroy checks instance == this.
        /// </summary>
        static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            Config match = null;
            for (int i = 0; i < Configs.Length; i++)
            {
                if (Configs[i].scene == scene.name) { match = Configs[i]; break; }
            }
            if (match == null) return;
            if (instance != null) Destroy(instance.gameObject);
            var go = new GameObject("~BossArena");
            instance = go.AddComponent<BossArena>();
            instance.cfg = match;
        }

        static BossArena instance;
        /// <summary>
        /// True only while a live arena is mid-fight.
        /// </summary>
        public static bool Fighting => instance != null && instance.fighting;

        /// <summary>
        /// Routes an attack to the bound partner's boss control. Returns false outside a fight or
        /// when no partner is bound, leaving the caller to handle the input.
        /// </summary>
        public static bool TryBossAttack()
        {
            if (instance == null || !instance.fighting || instance.control == null) return false;
            instance.control.TryAttack();
            return true;
        }

        /// <summary>
        /// Starts the defeat sequence only while a fight is running and no ending is playing;
        /// DefeatRoutine checks ending again itself.
        /// </summary>
        public static void NotifyPartnerDown(Combatant who)
        {
            if (instance != null && instance.fighting && !instance.ending)
                instance.StartCoroutine(instance.DefeatRoutine());
        }

        /// <summary>
        /// Restores normal time scale if destroyed mid-fight, since the victory slow motion may be
        /// running, and unhooks the HUD from language changes.
        /// </summary>
        void OnDestroy()
        {
            if (instance == this) instance = null;
            if (fighting) Time.timeScale = 1f;
            if (hud != null) hud.Dispose();
        }

        // ---- lifecycle ----------------------------------------------------

        // Set once the approach warning has been shown; cleared when the
        // tamer walks well away from the arena.
        bool warnedLevel;

        /// <summary>
        /// The order matters: build first, then wait for the prologue flag in the save, then find
        /// the tamer. All distances are flat (XZ only), so height never affects the triggers.
        /// </summary>
        void Update()
        {
            if (!built) { TryBuild(); return; }
            if (Save == null || !Save.prologueDone) return;
            if (tamerMotor == null)
            {
                tamerMotor = FindAnyObjectByType<TamerMotor>();
                if (tamerMotor != null)
                {
                    tamerCombat = tamerMotor.GetComponent<TamerCombat>();
                    tamerCombatant = tamerMotor.GetComponent<Combatant>();
                }
            }
            // Without a tamer or a spawned boss nothing below runs, which is the permanent state
            // when the boss prefab failed to load.
            if (tamerMotor == null || boss == null) return;

            Vector3 tp = tamerMotor.transform.position;
            float tDist = Vector2.Distance(new Vector2(tp.x, tp.z),
                new Vector2(center.x, center.z));

            AnimateGate(tDist);
            if (dressing != null)
                dressing.Tick(fighting, boss.Phase2, bossDead, boss.transform);

            // With the first table entry (ring 13, start 11), the warning posts once inside 22 and
            // the fight starts inside 11. StartFight has no yield return, so StartCoroutine runs
            // it to completion at once and fighting is already true next frame. The reset beyond
            // ring + 14 (27 here) is an else branch, reached only while this one is skipped:
            // during cooldown or after the boss died.
            if (!fighting && !bossDead && Time.time > cooldownUntil)
            {
                if (tDist < ArenaRadius + 9f && !warnedLevel)
                {
                    warnedLevel = true;
                    GameMessages.Post(Loc.T(cfg.warn, cfg.warnEn));
                }
                if (tDist < StartDistance) StartCoroutine(StartFight());
            }
            else if (!fighting && tDist > (ArenaRadius + 14f)) warnedLevel = false;

            // Skipped while ending, so the victory and defeat coroutines alone drive the final
            // seconds.
            if (fighting && !ending) UpdateFight();
        }

        /// <summary>
        /// The banner ticks in LateUpdate on unscaled time, so it keeps animating during the
        /// victory slow motion.
        /// </summary>
        void LateUpdate()
        {
            if (hud != null) hud.Tick();
        }

        /// <summary>
        /// A missing prefab marks the arena built with no boss. A failed NavMesh sample just
        /// returns, and Update calls this again next frame.
        /// </summary>
        void TryBuild()
        {
            var prefab = Resources.Load<GameObject>("Boss/" + cfg.prefab);
            if (prefab == null) { built = true; return; }

            // Wait until the zone's NavMesh is alive before locking the
            // fight position.
            if (!UnityEngine.AI.NavMesh.SamplePosition(CenterXZ, out var hit, 12f,
                UnityEngine.AI.NavMesh.AllAreas)) return;

            // The centre becomes the nearest NavMesh point within 12 of the configured spot.
            center = hit.position;
            party = FindAnyObjectByType<PartyFieldController>();
            switcher = ControlSwitcher.Instance != null ? ControlSwitcher.Instance
                                                        : FindAnyObjectByType<ControlSwitcher>();

            BuildScenery();
            // Scenery is built before the boss spawns. The boss then gets the ring radius, a
            // callback for its current target and a death hook.
            boss = SpermCellBoss.Spawn(prefab, center, cfg.spawnYaw,
                cfg.level, cfg.hp, cfg.defense, cfg.bossName, cfg.variant);
            boss.ArenaRadius = cfg.arenaRadius;
            boss.TargetProvider = GetTarget;
            boss.Self.Died += _ => bossDead = true;
            hud = new Hud(this);
            built = true;
        }

        /// <summary>
        /// The boss's target is always the bound partner's Combatant; it is null between fights or
        /// when no partner is bound.
        /// </summary>
        Combatant GetTarget() => partnerBody != null
            ? partnerBody.GetComponent<Combatant>() : null;

        // ---- scenery ------------------------------------------------------
        BossArenaDressing dressing;

        /// <summary>
        /// Builds the decor, one collider-less quad curtain per gate angle facing the centre, and a
        /// point light that starts dark until AnimateGate brings it up. For example, ring 13 and
        /// angle 250° put a curtain 14.5 out at about (-13.6, 0, -5.0) from the centre, raised by
        /// 3.
        /// </summary>
        void BuildScenery()
        {
            var root = new GameObject("BossArenaScenery").transform;
            root.SetParent(transform, false);

            dressing = BossArenaDressing.Build(root, center, cfg);

            for (int i = 0; i < GateAngles.Length; i++)
            {
                float a = GateAngles[i] * Mathf.Deg2Rad;
                Vector3 dir = new Vector3(Mathf.Sin(a), 0f, Mathf.Cos(a));
                Vector3 pos = center + dir * (ArenaRadius + 1.5f);
                var g = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // Without a collider the curtain never blocks movement; the leash alone confines
                // the fight.
                Destroy(g.GetComponent<Collider>());
                g.name = "FogCurtain" + i;
                g.transform.SetParent(root, false);
                g.transform.position = pos + Vector3.up * 3f;
                g.transform.rotation = Quaternion.LookRotation(center - pos);
                g.transform.localScale = new Vector3(7.6f, 6.5f, 1f);
                var r = g.GetComponent<Renderer>();
                // Dedicated curtain material; falls back to the telegraph
                // material if that asset isn't present.
                var curMat = Resources.Load<Material>("Boss/Arena/ArenaCurtain");
                r.sharedMaterial = curMat != null
                    ? curMat
                    : Resources.Load<Material>("Boss/Telegraph");
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                // Registered before its first tint so AnimateGate can retint it every frame.
                gateRenderers.Add(r);
                SetCurtain(r, new Color(cfg.curtain.r, cfg.curtain.g, cfg.curtain.b, 0.3f));
            }

            var ln = new GameObject("ArenaLight");
            ln.transform.SetParent(root, false);
            ln.transform.position = center + Vector3.up * 9f;
            mood = ln.AddComponent<Light>();
            mood.type = LightType.Point;
            mood.color = cfg.light;
            mood.range = 34f;
            mood.intensity = 0f;
            mood.shadows = LightShadows.None;
        }

        /// <summary>
        /// The property ID is looked up once. The block is shared by all curtains and refilled from
        /// each renderer before writing, so values stay per renderer.
        /// </summary>
        static readonly int CurtainTintId = Shader.PropertyToID("_TintColor");
        MaterialPropertyBlock curtainBlock;

        // The dedicated curtain shader has its own tint property; the
        // fallback material uses Telegraph's SetColor helper.
        void SetCurtain(Renderer r, Color c)
        {
            if (!r.sharedMaterial.HasProperty(CurtainTintId))
            {
                Telegraph.SetColor(r, c);
                return;
            }
            // The curtain shader gets the tint at half strength.
            const float emphasis = 0.5f;
            if (curtainBlock == null) curtainBlock = new MaterialPropertyBlock();
            // Reading the block first keeps any other values already set on this renderer. Writing
            // through a block leaves the shared material unchanged.
            r.GetPropertyBlock(curtainBlock);
            // Multiplying the whole Color also halves alpha, so a fight alpha of 0.78 arrives as
            // 0.39.
            curtainBlock.SetColor(CurtainTintId, c * emphasis);
            r.SetPropertyBlock(curtainBlock);
        }

        // Curtains breathe softly while idle, close brightly during the
        // fight and fade out once the boss is beaten.
        void AnimateGate(float tamerDist)
        {
            // The idle target swings between 0.26 and 0.42 with the sine, the fight target is 0.78
            // and the target after victory is 0.
            float targetAlpha = fighting ? 0.78f
                              : bossDead ? 0f
                              : 0.34f + 0.08f * Mathf.Sin(Time.time * 1.8f);
            // 1 − exp(−3·dt) makes the easing frame-rate independent: at 60 fps about 4.9% of the
            // gap closes per frame, and about 95% closes within one second.
            gateAlpha = Mathf.Lerp(gateAlpha, targetAlpha,
                1f - Mathf.Exp(-3f * Time.deltaTime));

            for (int i = 0; i < gateRenderers.Count; i++)
            {
                if (gateRenderers[i] == null) continue;
                // Hide once fully faded.
                gateRenderers[i].enabled = gateAlpha > 0.02f;
                // Each curtain pulses ±12% at its own speed and phase (from index i), so the
                // curtains don't flicker in step.
                float pulse = 1f + 0.12f * Mathf.Sin(Time.time * (2f + i) + i);
                SetCurtain(gateRenderers[i],
                    new Color(cfg.curtain.r, cfg.curtain.g, cfg.curtain.b, gateAlpha * pulse));
            }
            // The light eases toward 1.6 during a fight and toward 0 otherwise, more slowly than
            // the curtains.
            if (mood != null)
                mood.intensity = Mathf.Lerp(mood.intensity, fighting ? 1.6f : 0f,
                    1f - Mathf.Exp(-2f * Time.deltaTime));
        }

        // ---- encounter ----------------------------------------------------

        IEnumerator StartFight()
        {
            // Refuses to start without a targetable active partner. The 6 s cooldown stops the
            // refusal message from reposting every frame while the tamer stands inside the start
            // distance.
            if (fighting || ending) yield break;
            var active = party != null ? party.ActiveBody : null;
            var activeCombat = GetActiveCombatant();
            if (party == null || active == null || activeCombat == null || !activeCombat.IsTargetable)
            {
                GameMessages.Post(Loc.T("ต้องมีคู่หูพร้อมสู้อยู่ในสนามก่อนท้าบอส",
                    "You need a partner ready to fight in the field before challenging the boss"));
                cooldownUntil = Time.time + 6f;
                yield break;
            }
            fighting = true;
            ending = false;
            fightStart = Time.time;

            if (dressing != null)
            {
                Vector3 fromBoss = tamerMotor != null
                    ? tamerMotor.transform.position - center : Vector3.back;
                // The decor is lit from the tamer's bearing relative to the centre, using the same
                // Atan2(x, z) convention; with no tamer it uses −Z, which is 180°.
                dressing.Ignite(Mathf.Atan2(fromBoss.x, fromBoss.z) * Mathf.Rad2Deg);
            }

            // Binding before BeginFight means the boss's target callback already returns the
            // partner when the fight starts.
            BindPartner();
            ZoomForFight(true);
            hud.Show(true);
            hud.Banner(cfg.bossName + "  Lv " + cfg.level, new Color(1f, 0.82f, 0.4f), 2.2f);
            boss.BeginFight();
        }

        Combatant GetActiveCombatant()
        {
            var active = party != null ? party.ActiveBody : null;
            return active != null ? active.GetComponent<Combatant>() : null;
        }

        /// <summary>
        /// Does nothing when the same body is already bound with a control. Otherwise it releases
        /// the old partner, disables the new body's companion AI so only the control component
        /// drives it, and hands input to the partner when the switcher allows it. It also drops the
        /// tamer's target.
        /// </summary>
        void BindPartner()
        {
            var body = party != null ? party.ActiveBody : null;
            if (body == null) return;
            if (partnerBody == body && control != null) return;
            ReleasePartner();
            partnerBody = body;
            partnerAi = body.GetComponent<CompanionCombatAI>();
            if (partnerAi != null) partnerAi.enabled = false;
            control = body.GetComponent<PartnerBossControl>();
            if (control == null) control = body.AddComponent<PartnerBossControl>();
            control.Boss = boss;
            if (switcher != null && switcher.CanControlPartner && !switcher.IsPartner)
                switcher.SetControl(ControlTarget.Partner);
            if (tamerCombat != null) tamerCombat.ClearTarget();
        }

        /// <summary>
        /// Undoes BindPartner by removing the control component and re-enabling the companion AI;
        /// with nothing bound it only resets the fields.
        /// </summary>
        void ReleasePartner()
        {
            if (control != null) Destroy(control);
            control = null;
            if (partnerAi != null) partnerAi.enabled = true;
            partnerAi = null;
            partnerBody = null;
        }

        /// <summary>
        /// Follows party swaps by rebinding, leashes both bodies and refreshes the HUD. It then
        /// checks boss death before partner knockout, so if both happen in the same frame the
        /// result is a victory.
        /// </summary>
        void UpdateFight()
        {
            if (party != null && party.ActiveBody != null && party.ActiveBody != partnerBody)
                BindPartner();
            ClampInside(partnerBody != null ? partnerBody.transform : null);
            ClampInside(tamerMotor != null ? tamerMotor.transform : null);
            hud.Refresh();

            Combatant target = GetTarget();
            if (boss.Self.IsDead && !ending)
            {
                StartCoroutine(VictoryRoutine());
                return;
            }
            if (target != null && target.IsDead && !ending)
            {
                // Active partner was knocked out — fight ends in defeat.
                StartCoroutine(DefeatRoutine());
            }
        }

        /// <summary>
        /// For example, with leash 14.5 a body 20 out along +X is sent to 13.9 out, snapped to the
        /// NavMesh within 3. Bodies without an agent on the NavMesh, or with no nearby NavMesh
        /// point, are left where they are.
        /// </summary>
        void ClampInside(Transform t)
        {
            if (t == null) return;
            Vector3 rel = t.position - center; rel.y = 0f;
            if (rel.magnitude <= LeashRadius) return;
            // Warp agents past the leash back to just inside its edge.
            Vector3 edge = center + rel.normalized * (LeashRadius - 0.6f);
            var agent = t.GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null && agent.isOnNavMesh
                && UnityEngine.AI.NavMesh.SamplePosition(edge, out var hit, 3f,
                        UnityEngine.AI.NavMesh.AllAreas))
                agent.Warp(hit.position);
        }

        /// <summary>
        /// ending stays true throughout, which blocks UpdateFight and DefeatRoutine. Waits use real
        /// time because timeScale is 0.35 for the first 1.3 s. The reward is claimed after normal
        /// speed returns, the fight state is released 2.4 s later, and the dead boss is hidden
        /// after a further 6 s.
        /// </summary>
        IEnumerator VictoryRoutine()
        {
            ending = true;
            // Measured before the slow motion, so the celebration isn't counted in the reported
            // time.
            float secs = Time.time - fightStart;
            if (dressing != null) dressing.Victory();
            hud.Banner(Loc.T("พิชิตสำเร็จ!", "Victory!"), new Color(1f, 0.85f, 0.35f), 3.5f);
            Time.timeScale = 0.35f;
            yield return new WaitForSecondsRealtime(1.3f);
            Time.timeScale = 1f;
            ClaimReward(secs);

            yield return new WaitForSecondsRealtime(2.4f);
            fighting = false;
            ReleasePartner();
            ZoomForFight(false);
            hud.Show(false);
            yield return new WaitForSecondsRealtime(6f);

            // The boss is hidden only if it is still dead after the last wait, so its body stays
            // visible during the celebration.
            if (boss != null && boss.Self.IsDead) boss.gameObject.SetActive(false);
            ending = false;
        }

        /// <summary>
        /// Fades to black over 0.7 s after the banner, resets the boss and the party while the
        /// screen is dark, then fades back over 0.8 s. ending holds from the first step to the
        /// last, so a second call returns at once.
        /// </summary>
        IEnumerator DefeatRoutine()
        {
            if (ending) yield break;
            ending = true;
            hud.Banner(Loc.T("พ่ายแพ้", "Defeated"), new Color(0.9f, 0.2f, 0.2f), 3f);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return hud.Fade(1f, 0.7f);

            // Soft reset at the zone gate (NOT the egg lifecycle).
            Combatant target = GetTarget();
            boss.ResetFight();
            float a0 = GateAngles[0] * Mathf.Deg2Rad;
            // The return point lies on the first gate's bearing at ring + 7, e.g. 20 out for ring
            // 13, snapped to the NavMesh within 6 when possible. The partner lands 1.2 toward −Z
            // of the tamer.
            Vector3 gate = center + new Vector3(Mathf.Sin(a0), 0f, Mathf.Cos(a0)) * (ArenaRadius + 7f);
            if (UnityEngine.AI.NavMesh.SamplePosition(gate, out var hit, 6f,
                UnityEngine.AI.NavMesh.AllAreas)) gate = hit.position;

            // The target was captured before ReleasePartner clears partnerBody. Its exhausted
            // flag, status, health, invulnerability and the tilt of its child Visual are restored.
            if (target != null)
            {
                target.IsExhausted = false;
                target.ClearStatus();
                target.HealFull();
                target.Invulnerable = false;
                var vis = target.transform.Find("Visual");
                if (vis != null) vis.localRotation = Quaternion.identity;
            }
            if (tamerCombatant != null) tamerCombatant.HealFull();
            Warp(partnerBody != null ? partnerBody.transform : null,
                 gate + Vector3.back * 1.2f);
            Warp(tamerMotor != null ? tamerMotor.transform : null, gate);
            // Input returns to the tamer before the control component is removed.
            if (switcher != null && switcher.IsPartner)
                switcher.SetControl(ControlTarget.Tamer);

            ReleasePartner();
            ZoomForFight(false);
            fighting = false;
            if (dressing != null) dressing.ResetToIdle();
            hud.Show(false);
            // The cooldown starts before the 0.8 s fade-back, so about 3.2 s of it remains once
            // the screen is clear.
            cooldownUntil = Time.time + 4f;
            yield return hud.Fade(0f, 0.8f);
            GameMessages.Post(Loc.T(
                "พักก่อน แล้วลองใหม่ได้ บอสฟื้นเต็มและเริ่มใหม่ (คู่หูไม่กลายเป็นไข่)",
                "Rest up and try again. The boss is back to full HP and starts over (your partner doesn't turn into an egg)"));
            ending = false;
        }

        /// <summary>
        /// Agents on the NavMesh move via Warp and anything else by setting position. The delta
        /// given to the camera is taken from the transform's actual position after the move.
        /// </summary>
        void Warp(Transform t, Vector3 to)
        {
            if (t == null) return;
            var agent = t.GetComponent<UnityEngine.AI.NavMeshAgent>();
            Vector3 from = t.position;
            if (agent != null && agent.isOnNavMesh) agent.Warp(to);
            else t.position = to;
            // Tell Cinemachine about the jump so the camera follows without
            // damping across the whole distance.
            var vcam = FindAnyObjectByType<CinemachineCamera>();
            if (vcam != null) vcam.OnTargetObjectWarped(t, t.position - from);
        }

        // First-win flag, catalog rewards, counters.

        void ClaimReward(float seconds)
        {
            // Nothing is paid without a save session.
            var save = Save;
            if (save == null) return;
            // The day value and the boss's stored counters decide the tier that BossRewards.For
            // returns; Record stores the same day inside pay.
            int day = BossRewards.ThaiDay(SaveSession.Instance.Now);
            BossRewards.Lookup(save, cfg.bossId, out int first, out int daily);
            BossReward r = BossRewards.For(cfg.bossId, first, daily, day);

            // Wrapped so it can run at once offline or later from the server callback, only on
            // approval. It adds gold and EXP, adds each item with the count at the same index,
            // records the tier, bumps the boss counter, persists, then posts a summary.
            System.Action pay = () =>
            {
                save.purse.Add(r.gold);
                if (r.exp > 0)
                {
                    // Grant through ProgressionService when it is present.
                    if (ProgressionService.Instance != null)
                        ProgressionService.Instance.GrantTamerExp(r.exp);
                    else save.tamer.AddExp(r.exp);
                }
                for (int i = 0; i < r.items.Length; i++)
                    SaveSession.Instance.Inventory.Add(r.items[i], r.counts[i]);
                BossRewards.Record(save, cfg.bossId, r.tier, day);
                save.stats.bosses++;
                // Only for this boss id, and only on a first or daily tier, the day is also stored
                // in bossDay.
                if (cfg.bossId == "sperm_cell" && r.tier != "repeat")
                    save.bossDay = day;
                SaveSession.Instance.Persist();   // manual save = milestone
                string tag = r.tier == "first" ? Loc.T("รางวัลชัยชนะครั้งแรก", "First victory reward")
                          : r.tier == "daily" ? Loc.T("รางวัลประจำวัน", "Daily reward")
                          : Loc.T("รางวัลซ้ำ (วันนี้รับรางวัลหลักแล้ว)", "Repeat reward (today's main reward already claimed)");
                GameMessages.Post(tag + ": " + r.gold.ToString("N0") + Loc.T(" เหรียญ", " coins")
                    + (r.exp > 0 ? " · " + r.exp.ToString("N0") + " EXP" : "")
                    + (r.items.Length > 0 ? Loc.T(" + ไอเทม", " + items") : ""));
            };

            // When the server is active it must accept the win before the
            // reward is paid.
            string data = "{\"t\":\"boss_defeat\",\"id\":\"" + cfg.bossId + "\",\"secs\":"
                + Mathf.FloorToInt(seconds) + "}";
            // The payload carries the boss id and whole seconds, so 83.7 s is sent as 83. A
            // rejected result pays nothing and only posts a message.
            if (ServerSync.Active)
            {
                ServerSync.Request("boss_defeat", data, ok =>
                {
                    if (ok) pay();
                    else GameMessages.Post(Loc.T(
                        "เซิร์ฟเวอร์ไม่รับผลการต่อสู้ครั้งนี้ (ชนะเร็วผิดปกติหรือชนะถี่เกินไป)",
                        "The server rejected this fight result (won unusually fast or too often)"));
                });
            }
            else pay();
        }

        // ---- hud (built from code: no prefab dependency on scene side) ----

        sealed class Hud
        {
            readonly BossArena arena;
            readonly GameObject root;
            readonly GameObject staminaGroup;
            readonly GameObject dodgeButton;
            readonly Image staminaFill;
            readonly Image fade;
            readonly Text banner;
            readonly Text staminaLabel;
            readonly Text dodgeLabel;
            float bannerUntil;
            Color bannerColor;
            readonly RectTransform bannerRt;
            /// <summary>
            /// Generated once and shared by every Hud instance.
            /// </summary>
            static Sprite circle;

            /// <summary>
            /// Builds a screen-space overlay canvas scaled from 1920×1080, weighted evenly between
            /// width and height. It holds the stamina bar, dodge button, banner and full-screen
            /// fade, starts with the controls hidden and listens for language changes; Dispose
            /// removes that listener.
            /// </summary>
            public Hud(BossArena arena)
            {
                this.arena = arena;
                var go = new GameObject("BossHud");
                go.transform.SetParent(arena.transform, false);
                var canvas = go.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                canvas.sortingOrder = 260;
                var scaler = go.AddComponent<CanvasScaler>();
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
                go.AddComponent<GraphicRaycaster>();
                root = go;

                staminaGroup = new GameObject("Stamina", typeof(RectTransform));
                staminaGroup.transform.SetParent(go.transform, false);
                var sgRt = (RectTransform)staminaGroup.transform;
                sgRt.anchorMin = sgRt.anchorMax = new Vector2(.5f, 0f);
                sgRt.pivot = new Vector2(.5f, 0f);
                sgRt.anchoredPosition = new Vector2(0f, 190f);
                sgRt.sizeDelta = new Vector2(420f, 16f);
                staminaLabel = MakeText("Label", staminaGroup.transform, Loc.T("พลังกาย", "Stamina"), 24,
                    TextAnchor.LowerLeft,
                    new Vector2(0f, 1f), new Vector2(0f, 1f),
                    new Vector2(0f, 2f), new Vector2(300f, 30f));
                staminaLabel.color = new Color(0.8f, 1f, 0.8f);
                var back = Rect("StaBack", staminaGroup.transform,
                    new Color(0f, 0f, 0f, 0.65f), new Vector2(0f, 0f),
                    new Vector2(0f, 0f), new Vector2(420f, 16f));
                // The fill sits 2 units inside the 420×16 back and is 416×12 at full stamina. Its
                // left pivot lets Refresh shrink it from the right.
                staminaFill = Rect("StaFill", back.transform, new Color(0.35f, 0.9f, 0.4f),
                    new Vector2(0f, .5f), new Vector2(2f, 0f), new Vector2(416f, 12f));
                staminaFill.rectTransform.pivot = new Vector2(0f, .5f);
                staminaFill.rectTransform.anchorMin = staminaFill.rectTransform.anchorMax = new Vector2(0f, .5f);

                // Round dodge button; Layout() re-anchors it (and the stamina
                // bar) to live screen rects.
                dodgeButton = new GameObject("Dodge",
                    typeof(RectTransform), typeof(Image), typeof(Button));
                dodgeButton.transform.SetParent(go.transform, false);
                var ddRt = (RectTransform)dodgeButton.transform;
                ddRt.anchorMin = ddRt.anchorMax = new Vector2(0f, 0f);
                ddRt.pivot = new Vector2(.5f, .5f);
                // Fallback position, kept when Layout can't find the control switch.
                ddRt.anchoredPosition = new Vector2(540f, 470f);
                ddRt.sizeDelta = new Vector2(124f, 124f);
                var ddImg = dodgeButton.GetComponent<Image>();
                ddImg.sprite = CircleSprite();
                ddImg.color = new Color(0.10f, 0.25f, 0.45f, 0.9f);
                dodgeButton.GetComponent<Button>().targetGraphic = ddImg;
                // Dodge is forwarded only while a partner is bound.
                dodgeButton.GetComponent<Button>().onClick.AddListener(() =>
                {
                    if (arena.control != null) arena.control.TryDodge();
                });
                dodgeLabel = MakeText("Label", dodgeButton.transform, Loc.T("หลบ", "Dodge"), 40, TextAnchor.MiddleCenter,
                    Vector2.zero, Vector2.one, Vector2.zero, Vector2.zero);
                var dlRt = dodgeLabel.rectTransform;
                dlRt.offsetMin = dlRt.offsetMax = Vector2.zero;

                banner = MakeText("Banner", go.transform, "", 110, TextAnchor.MiddleCenter,
                    new Vector2(.5f, .5f), new Vector2(.5f, .5f),
                    new Vector2(0f, 120f), new Vector2(1500f, 200f));
                banner.gameObject.AddComponent<Outline>().effectColor = new Color(0f, 0f, 0f, 0.9f);
                bannerRt = banner.rectTransform;

                var f = new GameObject("Fade", typeof(RectTransform), typeof(Image));
                f.transform.SetParent(go.transform, false);
                var fRt = (RectTransform)f.transform;
                fRt.anchorMin = Vector2.zero; fRt.anchorMax = Vector2.one;
                fRt.offsetMin = fRt.offsetMax = Vector2.zero;
                fade = f.GetComponent<Image>();
                fade.color = new Color(0, 0, 0, 0);
                // The fade image never blocks clicks, even when opaque.
                fade.raycastTarget = false;

                Show(false);
                Loc.Changed += ApplyTexts;
            }

            /// <summary>
            /// Draws a 64×64 white disc whose alpha is 32 minus the distance to the centre at
            /// (31.5, 31.5), clamped to 0–1. Pixels within 31 are opaque and the last pixel ramps
            /// off; a distance of 31.5 gives alpha 0.5.
            /// </summary>
            static Sprite CircleSprite()
            {
                if (circle != null) return circle;
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        float d = Vector2.Distance(new Vector2(x, y), new Vector2(32f, 32f) - new Vector2(0.5f, 0.5f));
                        tex.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(32f - d)));
                    }
                tex.Apply();
                circle = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 100f);
                return circle;
            }

            /// <summary>
            /// The anchor doubles as the pivot, so pos is measured from that anchor point.
            /// </summary>
            static Image Rect(string name, Transform parent, Color c, Vector2 anchor, Vector2 pos, Vector2 size)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Image));
                go.transform.SetParent(parent, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = rt.anchorMax = anchor;
                rt.pivot = anchor;
                rt.anchoredPosition = pos;
                rt.sizeDelta = size;
                var img = go.GetComponent<Image>();
                img.color = c;
                img.raycastTarget = false;
                return img;
            }

            /// <summary>
            /// Overflow on both axes means the text never wraps or clips to its rect.
            /// </summary>
            static Text MakeText(string name, Transform parent, string text, int size,
                TextAnchor align, Vector2 aMin, Vector2 aMax, Vector2 pos, Vector2 sizeDelta)
            {
                var go = new GameObject(name, typeof(RectTransform), typeof(Text));
                go.transform.SetParent(parent, false);
                var rt = (RectTransform)go.transform;
                rt.anchorMin = aMin; rt.anchorMax = aMax; rt.pivot = new Vector2(.5f, .5f);
                // Point anchors also become the pivot; stretched anchors keep a centred pivot.
                if (aMin == aMax) rt.pivot = aMin;
                rt.anchoredPosition = pos; rt.sizeDelta = sizeDelta;
                var txt = go.GetComponent<Text>();
                txt.font = QuestFont.Get();
                txt.fontSize = size;
                txt.alignment = align;
                txt.text = text;
                txt.color = Color.white;
                txt.raycastTarget = false;
                txt.horizontalOverflow = HorizontalWrapMode.Overflow;
                txt.verticalOverflow = VerticalWrapMode.Overflow;
                return txt;
            }

            void ApplyTexts()
            {
                if (staminaLabel != null) staminaLabel.text = Loc.T("พลังกาย", "Stamina");
                if (dodgeLabel != null) dodgeLabel.text = Loc.T("หลบ", "Dodge");
            }

            public void Dispose()
            {
                Loc.Changed -= ApplyTexts;
            }

            /// <summary>
            /// Only the boss controls are toggled; the banner and fade stay active. Showing re-runs
            /// Layout against the current screen.
            /// </summary>
            public void Show(bool on)
            {
                staminaGroup.SetActive(on);
                dodgeButton.SetActive(on);
                if (on) Layout();
            }

            // Lay the boss controls out from live screen rects of the other
            // HUD elements.
            int layoutW, layoutH;

            /// <summary>
            /// Records the screen size so Refresh can detect a resize, and forces a canvas update
            /// so the other HUD elements report current rects. Any element it can't find keeps its
            /// default anchoring.
            /// </summary>
            void Layout()
            {
                layoutW = Screen.width; layoutH = Screen.height;
                var canvas = (RectTransform)root.transform;
                Canvas.ForceUpdateCanvases();

                // Dodge: RIGHT of the control switch, vertically centred with it.
                if (ScreenRect("ControlSwitch", out Rect sw))
                {
                    var dd = (RectTransform)dodgeButton.transform;
                    // lossyScale converts canvas units to screen pixels. At scale 0.5, the 22-unit
                    // gap is 11 px and the 124-unit button is 62 px wide, so its centre lands 31
                    // px past the gap.
                    float sc = canvas.lossyScale.x > 0 ? canvas.lossyScale.x : 1f;
                    float gap = 22f * sc;
                    Vector2 want = new Vector2(sw.xMax + gap + dd.sizeDelta.x * 0.5f * sc, sw.center.y);
                    // No camera is passed because the canvas is a screen-space overlay.
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, want, null, out Vector2 lp))
                    {
                        dd.anchorMin = dd.anchorMax = new Vector2(.5f, .5f);
                        dd.anchoredPosition = lp;
                    }
                }
                // Stamina: just ABOVE the quick item bar.
                if (ScreenRect("QuickItemBar", out Rect qb))
                {
                    var st = (RectTransform)staminaGroup.transform;
                    float sc = canvas.lossyScale.x > 0 ? canvas.lossyScale.x : 1f;
                    // The bar's bottom edge sits 14 canvas units above the item bar's top.
                    Vector2 want = new Vector2(qb.center.x, qb.yMax + 14f * sc);
                    if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvas, want, null, out Vector2 lp))
                    {
                        st.anchorMin = st.anchorMax = new Vector2(.5f, .5f);
                        st.pivot = new Vector2(.5f, 0f);
                        st.anchoredPosition = lp;
                    }
                }
            }

            /// <summary>
            /// GameObject.Find only sees active objects. On an overlay canvas the world corners are
            /// screen pixels, with corner 0 bottom-left and corner 2 top-right; rects of 1 pixel or
            /// less count as not found.
            /// </summary>
            static bool ScreenRect(string name, out Rect r)
            {
                r = default;
                var go = GameObject.Find(name);
                var rt = go != null ? go.transform as RectTransform : null;
                if (rt == null) return false;
                var c = new Vector3[4]; rt.GetWorldCorners(c);
                r = UnityEngine.Rect.MinMaxRect(c[0].x, c[0].y, c[2].x, c[2].y);
                return r.width > 1f && r.height > 1f;
            }

            /// <summary>
            /// The colour is set at full alpha here; Tick then fades and scales the banner each
            /// frame on unscaled time.
            /// </summary>
            public void Banner(string text, Color c, float seconds)
            {
                banner.text = text;
                bannerColor = c;
                bannerUntil = Time.unscaledTime + seconds;
                banner.color = c;
            }

            /// <summary>
            /// Lerps the overlay's alpha from its current value in real time, then sets the exact
            /// target, so a zero-length fade just snaps.
            /// </summary>
            public IEnumerator Fade(float to, float seconds)
            {
                float from = fade.color.a;
                for (float t = 0f; t < seconds; t += Time.unscaledDeltaTime)
                {
                    fade.color = new Color(0, 0, 0, Mathf.Lerp(from, to, t / seconds));
                    yield return null;
                }
                fade.color = new Color(0, 0, 0, to);
            }

            /// <summary>
            /// For example, stamina at a quarter of MaxStamina gives a 104-wide amber fill, since
            /// 0.25 is below 0.28. While Time.time is before the control's EmptyFlashUntil, the
            /// fill is red instead.
            /// </summary>
            public void Refresh()
            {
                if (Screen.width != layoutW || Screen.height != layoutH) Layout();
                if (arena.control != null)
                {
                    float pct = arena.control.Stamina / PartnerBossControl.MaxStamina;
                    staminaFill.rectTransform.sizeDelta = new Vector2(416f * pct, 12f);
                    bool flash = Time.time < arena.control.EmptyFlashUntil;
                    staminaFill.color = flash
                        ? new Color(1f, .25f, .2f)
                        : pct < 0.28f
                            ? new Color(.95f, .75f, .2f)
                            : new Color(.35f, .9f, .4f);
                }
            }

            /// <summary>
            /// Alpha fades over the last 0.6 s and scale grows from 1 to 1.06 across the last 3 s;
            /// with 1.5 s left, the scale is 1.03 at full alpha. An expired banner's text is
            /// blanked once.
            /// </summary>
            public void Tick()
            {
                float left = bannerUntil - Time.unscaledTime;
                if (left <= 0f)
                {
                    if (banner.text.Length > 0) banner.text = "";
                    return;
                }
                float a = Mathf.Clamp01(left / 0.6f);
                banner.color = new Color(bannerColor.r, bannerColor.g, bannerColor.b, a);
                bannerRt.localScale = Vector3.one
                    * (1f + (1f - Mathf.Clamp01(left / 3f)) * 0.06f);
            }
        }
    }
}
