/*
 * Runs the Tamer's side of a fight: choosing a target, walking up to it, spending SP on three
 * support skills and on a bond capture, and respawning on death. Targets come from SetTarget,
 * AttackNearest, the Damaged handler or the Full Auto scan in Update. Update then walks the Tamer
 * toward the target until it is within command range, and keeps the ring drawn under it. Skills
 * and capture share one SP pool, and both are refused while the capturing flag is set.
 * CaptureRoutine holds that flag from start to end and settles the outcome with a server roll when
 * synced, or a local roll otherwise.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.AI;
using Belvavio.Gameplay.Boss;
using Belvavio.Gameplay.Party;
using Belvavio.Gameplay.Vfx;
using Belvavio.Core.Combat;
using Belvavio.Core.Party;
using Belvavio.Gameplay.Appearance;
using Belvavio.Gameplay.Movement;
using Belvavio.Gameplay.Save;
using Belvavio.Gameplay.Careers;

namespace Belvavio.Gameplay.Combat
{
    /// <summary>
    /// The Tamer fights with the starting party. Modes:
    /// Commanded — the partner fights what the Tamer picks;
    /// Assisted — being hit locks the Tamer onto the attacker;
    /// Full Auto — the Tamer picks a foe within range by itself.
    /// Death respawns at the respawn point with HP and SP refilled.
    /// </summary>
    [RequireComponent(typeof(Combatant))]
    public class TamerCombat : MonoBehaviour
    {
        [SerializeField] private TamerMotor motor;
        [SerializeField, Tooltip("The Tamer walks this close to a target it points at, then stays back")]
        private float commandRange = 7f;
        [SerializeField, Tooltip("Flat ring shown under the locked target")]
        private Transform targetRing;
        [SerializeField, Tooltip("Walking this far from the target calls the partner off")]
        private float disengageDistance = 18f;
        [SerializeField] private PartyFieldController party;
        [SerializeField] private Vector3 respawnPoint = new Vector3(0f, 0.1f, -8f);
        [SerializeField, Tooltip("Glowing orb thrown at the monster (inactive in the scene)")]
        private Transform captureOrb;
        [SerializeField] private float attackButtonRadius = 10f;
        [SerializeField] private float fullAutoSearchRadius = 12f;

        [Header("Support skills (SP / cooldown s)")]
        [SerializeField] private int cheerSpCost = 20;
        [SerializeField] private float cheerCooldown = 14f;
        [SerializeField] private int guardSpCost = 25;
        [SerializeField] private float guardCooldown = 20f;
        [SerializeField] private int hexSpCost = 25;
        [SerializeField] private float hexCooldown = 18f;
        [SerializeField] private float hexRange = 10f;
        [SerializeField, Tooltip("Evolve Energy the partner gains from a cheer")]
        private float cheerEnergy = 10f;
        /// <summary>
        /// Ready times for the support skills, indexed by (int)TamerSkill, so each skill value must
        /// cast to 0, 1 or 2. A skill is ready once Time.time reaches its slot, and every slot
        /// starts at zero, so all skills are ready at load.
        /// </summary>
        private readonly float[] skillReadyAt = new float[3];

        /// <summary>Fired when a skill actually fires.</summary>
        public event Action<TamerSkill> SkillUsed;

        [Header("Bond Capture (skill จับ)")]
        [SerializeField] private int captureSpCost = 25;
        [SerializeField] private float captureCooldownSeconds = 6f;
        [SerializeField] private float captureRange = 9f;
        /// <summary>
        /// Set when a capture starts rather than when it ends, so the cooldown runs during the
        /// capture animation.
        /// </summary>
        private float captureReadyAt;
        /// <summary>
        /// Stays true for the whole of CaptureRoutine; UseSkill, UseCapture and the approach step
        /// in Update all do nothing while it is set.
        /// </summary>
        private bool capturing;
        private SpPool spPool;
        private Combatant self;
        private Combatant target;
        /// <summary>
        /// A target can stay locked with this false, as after a hit or a Full Auto pick: the
        /// partner fights it while the Tamer stays where it is.
        /// </summary>
        private bool approaching;
        private float nextRepathTime;
        private float nextScanTime;
        /// <summary>
        /// Kept so a new cheer can stop a hop that is still running before starting its own.
        /// </summary>
        private Coroutine cheerPose;

        public Combatant Self => self;
        public Combatant Target => target;

        /// <summary>
        /// While the player steers the partner, Update skips both the disengage check and the walk
        /// toward the target.
        /// </summary>
        private static bool SteeringPartner =>
            ControlSwitcher.Instance != null && ControlSwitcher.Instance.IsPartner;

        private void Awake()
        {
            self = GetComponent<Combatant>();
            if (motor == null) motor = GetComponent<TamerMotor>();
            // These subscriptions are undone in OnDestroy.
            self.Damaged += OnDamaged;
            self.Died += OnDied;
            if (targetRing != null) targetRing.gameObject.SetActive(false);
            VfxHub.AttachOrbGlow(captureOrb);
        }

        private void OnDestroy()
        {
            // The Combatant may already be gone; never touch a null reference.
            if (self == null) return;
            self.Damaged -= OnDamaged;
            self.Died -= OnDied;
        }

        /// <summary>Lock onto an enemy: the Tamer walks to it and the Partner fights it.</summary>
        public void SetTarget(Combatant c)
        {
            if (c == null || !self.IsEnemyOf(c) || !c.IsTargetable) return;
            target = c;
            approaching = true;
            // Zeroing the repath time lets the next Update issue a move at once instead of waiting
            // out the 0.25 s repath gap.
            nextRepathTime = 0f;
        }

        public void ClearTarget()
        {
            target = null;
            approaching = false;
        }

        /// <summary>Stop walking to the target but keep fighting it.</summary>
        public void CancelApproach() => approaching = false;

        /// <summary>
        /// The Tamer's own attack: keeps the locked target if there is one, else
        /// locks onto the nearest live enemy. False signals "nothing to hit".
        /// </summary>
        public bool AttackNearest()
        {
            // A boss fight takes priority.
            if (BossArena.TryBossAttack()) return true;
            // A live locked target already counts as something to hit, so no new search runs and
            // the lock is kept.
            if (target != null && target.IsTargetable) return true;
            // The search is centred on whichever body is being controlled, so when steering the
            // partner the nearest enemy is found around the partner.
            var e = Combatant.FindNearestEnemy(
                ControlSwitcher.Instance != null ? ControlSwitcher.Instance.ControlledTransform.position : transform.position,
                self.Faction, attackButtonRadius);
            if (e == null)
            {
                GameMessages.Post(Loc.T("ไม่มีมอนสเตอร์อยู่ใกล้ ๆ", "No monsters nearby"));
                return false;
            }
            SetTarget(e);
            return true;
        }

        /// <summary>
        /// Looked up lazily and cached. With no SpPool component every SP check passes and nothing
        /// is spent, and MaxSp and Sp read as zero.
        /// </summary>
        public SpPool SpPool => spPool != null ? spPool : spPool = GetComponent<SpPool>();
        public int MaxSp => SpPool != null ? SpPool.Max : 0;
        public float Sp => SpPool != null ? SpPool.Current : 0f;

        public string SkillName(TamerSkill s) =>
            s == TamerSkill.Guard ? Loc.T("ปราการ", "Guard") :
            s == TamerSkill.Hex ? Loc.T("สาปอ่อน", "Hex") :
            Loc.T("เชียร์", "Cheer");

        public int SkillSpCost(TamerSkill s) =>
            s == TamerSkill.Cheer ? cheerSpCost : s == TamerSkill.Guard ? guardSpCost : hexSpCost;

        // The career's support factor scales the cheer and guard cooldowns.
        public float SkillCooldownSeconds(TamerSkill s) =>
            s == TamerSkill.Hex ? hexCooldown
            : (s == TamerSkill.Cheer ? cheerCooldown : guardCooldown) * (float)CareerService.SupportCooldownFactor;

        /// <summary>
        /// Zero once the skill is ready; for example, a ready time of 30.0 at Time.time 24.5 leaves
        /// 5.5 s.
        /// </summary>
        public float SkillCooldownRemaining(TamerSkill s) =>
            Mathf.Max(0f, skillReadyAt[(int)s] - Time.time);

        public bool SkillHasSp(TamerSkill s) => SpPool == null || SpPool.Has(SkillSpCost(s));

        private Combatant ActivePartner
        {
            get
            {
                GameObject body = party != null ? party.ActiveBody : null;
                // Yields null when there is no party, no body, an inactive body, no Combatant or a
                // dead one, so the skills treat each of these as no partner in the field.
                Combatant c = body != null && body.activeInHierarchy ? body.GetComponent<Combatant>() : null;
                return c != null && !c.IsDead ? c : null;
            }
        }

        public bool UseSkill(TamerSkill s)
        {
            // Checks run from cheapest to costliest. SP is spent only after every other check
            // passes, and the cooldown starts only after SP is taken, so a refusal costs nothing.
            if (self.IsDead || capturing || SkillCooldownRemaining(s) > 0f) return false;
            Combatant partner = ActivePartner;
            Combatant foe = null;
            // Hex needs a foe but no partner, while Cheer and Guard need a live partner and no
            // foe.
            if (s == TamerSkill.Hex)
            {
                foe = HexTarget();
                if (foe == null)
                {
                    GameMessages.Post(Loc.T("ไม่มีมอนสเตอร์ในระยะสาป", "No monster in Hex range"));
                    return false;
                }
            }
            else if (partner == null)
            {
                GameMessages.Post(Loc.T("ไม่มีคู่หูอยู่ในสนาม", "No partner in the field"));
                return false;
            }
            if (SpPool != null && !SpPool.TrySpend(SkillSpCost(s)))
            {
                GameMessages.Post(Loc.T("SP ไม่พอสำหรับ" + SkillName(s), "Not enough SP for " + SkillName(s)));
                return false;
            }
            skillReadyAt[(int)s] = Time.time + SkillCooldownSeconds(s);
            TamerFace face = GetComponent<TamerFace>();
            switch (s)
            {
                case TamerSkill.Cheer:
                    partner.ApplyStatus(TamerSupportRules.Cheer);
                    // The heal rounds up: with MaxHp 130 and a fraction of 0.15, 19.5 becomes 20
                    // HP.
                    partner.Heal(Mathf.CeilToInt(partner.MaxHp * (float)TamerSupportRules.CheerHealFraction));
                    MonsterForms forms = partner.GetComponent<MonsterForms>();
                    if (forms != null && forms.Energy != null)
                        forms.Energy.Gain(cheerEnergy * (float)CareerService.CheerEnergyFactor);
                    Face(partner.transform.position);
                    if (face != null) face.Show(FaceExpression.Happy, 1.8f);
                    // Restarting the hop from its own base position avoids two hops fighting over
                    // the model's offset.
                    if (cheerPose != null) StopCoroutine(cheerPose);
                    cheerPose = StartCoroutine(CheerHop());
                    break;
                case TamerSkill.Guard:
                    partner.ApplyStatus(TamerSupportRules.Guard);
                    Face(partner.transform.position);
                    if (face != null) face.Show(FaceExpression.Determined, 1.5f);
                    break;
                case TamerSkill.Hex:
                    foe.ApplyStatus(TamerSupportRules.Hex);
                    Face(foe.transform.position);
                    if (face != null) face.Show(FaceExpression.Angry, 1.2f);
                    // Hex locks onto its foe only when nothing is locked yet, so an existing lock
                    // is never replaced.
                    if (target == null) SetTarget(foe);
                    break;
            }
            // Only Cheer and Guard are reported to the career service; Hex is not.
            if (s == TamerSkill.Cheer) CareerService.SkillUsed("cheer");
            else if (s == TamerSkill.Guard) CareerService.SkillUsed("guard");
            SkillUsed?.Invoke(s);

            return true;
        }

        private Combatant HexTarget()
        {
            // The locked target is preferred when it lies within hexRange, compared as squared
            // distances in 3D; otherwise the nearest enemy in range is used.
            float sq = hexRange * hexRange;
            if (target != null && target.IsTargetable &&
                (target.transform.position - transform.position).sqrMagnitude <= sq)
                return target;
            return Combatant.FindNearestEnemy(transform.position, self.Faction, hexRange);
        }

        private void Face(Vector3 at)
        {
            Vector3 d = at - transform.position;
            // Height is dropped so the Tamer only turns about its vertical axis. The 0.01 squared
            // threshold skips targets closer than 0.1 units, where the direction is unstable.
            d.y = 0f;
            // Never turn the Tamer while it has somewhere to walk.
            if (d.sqrMagnitude > 0.01f && (motor == null || !motor.HasDestination))
                transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
        }

        /// <summary>Short celebratory hop of the Tamer's model.</summary>
        private IEnumerator CheerHop()
        {
            TamerAppearance appearance = GetComponent<TamerAppearance>();
            Transform model = appearance != null && appearance.CurrentAnimator != null
                ? appearance.CurrentAnimator.transform : null;
            if (model == null) yield break;
            Vector3 basePos = model.localPosition;
            const float dur = 0.7f, hop = 0.16f;
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                // Dividing by 0.35 makes the absolute sine complete two arcs in the 0.7 s run. The
                // model peaks 0.16 units up near t = 0.175 and t = 0.525.
                float u = t / 0.35f;
                model.localPosition = basePos +
                    Vector3.up * (Mathf.Abs(Mathf.Sin(u * Mathf.PI)) * hop);
                yield return null;
            }
            // The last frame leaves a small offset, so the exact base position is put back.
            model.localPosition = basePos;
            cheerPose = null;
        }

        /// <summary>
        /// The career factor scales the cost, with a floor of 1 SP; for example, 25 × 0.8 = 20 SP.
        /// </summary>
        public int CaptureSpCost => Mathf.Max(1, Mathf.RoundToInt(captureSpCost * (float)CareerService.CaptureSpFactor));
        public float CaptureCooldownRemaining => Mathf.Max(0f, captureReadyAt - Time.time);
        public float CaptureCooldownSeconds => captureCooldownSeconds;
        public bool IsCapturing => capturing;

        /// <summary>The capturable monster to aim the capture at: the locked target if it can be bonded, else the nearest one in range.</summary>
        public Capturable FindCaptureTarget()
        {
            // A locked target is returned without a range or BeingCaptured check; UseCapture
            // checks the range afterwards.
            if (target != null && target.IsTargetable)
            {
                var tc = target.GetComponent<Capturable>();
                if (tc != null) return tc;
            }
            Capturable best = null;
            float bestSq = captureRange * captureRange;
            foreach (var c in Combatant.All)
            {
                if (c == null || !c.IsTargetable || !self.IsEnemyOf(c)) continue;
                var cap = c.GetComponent<Capturable>();
                if (cap == null || cap.BeingCaptured) continue;
                float sq = (c.transform.position - transform.position).sqrMagnitude;
                // The comparison is strict and starts at captureRange squared, so a monster
                // exactly at the range edge is never picked.
                if (sq < bestSq) { bestSq = sq; best = cap; }
            }
            return best;
        }

        /// <summary>Start the bond-capture bubble on the chosen capturable monster. False if there is no valid target in range or SP is short.</summary>
        public bool UseCapture()
        {
            if (capturing || CaptureCooldownRemaining > 0f || self.IsDead) return false;
            Capturable cap = FindCaptureTarget();
            if (cap == null)
            {
                GameMessages.Post(Loc.T("ไม่มีมอนสเตอร์ที่จับได้อยู่ใกล้ ๆ", "No capturable monster nearby"));
                return false;
            }
            string name = party != null ? party.SpeciesName(cap.MemberId) : cap.SpeciesName;
            // Checks run in order: already owned, species with no party slot, then distance. Each
            // returns before SP is touched.
            if (party != null && party.Owns(cap.MemberId))
            {
                GameMessages.Post(Loc.T("มี " + name + " อยู่ในทีมแล้ว", name + " is already in your team"));
                return false;
            }
            if (party != null && party.SlotOfSpecies(cap.MemberId) < 0)
            {
                GameMessages.Post(Loc.T("มอนสเตอร์ชนิดนี้ยังผูกพันไม่ได้", "This kind of monster can't be bonded yet"));
                return false;
            }
            if (Vector3.Distance(cap.transform.position, transform.position) > captureRange)
            {
                GameMessages.Post(Loc.T("เข้าไปใกล้อีกนิด", "Get a little closer"));
                return false;
            }
            // SP is the last gate, so a refused capture never charges SP or starts the cooldown.
            if (SpPool != null && !SpPool.TrySpend(CaptureSpCost))
            {
                GameMessages.Post(Loc.T("SP ไม่พอสำหรับการจับ", "Not enough SP to capture"));
                return false;
            }
            captureReadyAt = Time.time + captureCooldownSeconds;
            StartCoroutine(CaptureRoutine(cap, name));
            return true;
        }

        // Outside Commanded mode, being hit by a monster locks the Tamer onto it.
        private void OnDamaged(Combatant source, int damage)
        {
            // In Manual mode hits never change the target. Otherwise only the first attacker is
            // taken, and only while nothing is locked, with approaching left false so the Tamer
            // stays put.
            if (BattleSettings.Mode == AutoMode.Manual) return;
            if (target == null && source != null && source.IsTargetable)
            {
                target = source;
                approaching = false;
            }
        }

        private void OnDied(Combatant a)
        {
            // The Tamer re-takes control to respawn.
            if (ControlSwitcher.Instance != null)
                ControlSwitcher.Instance.SetControl(ControlTarget.Tamer);
            ClearTarget();
            Vector3 dest = respawnPoint;
            // Respawns at the nearest NavMesh point within 15 units of respawnPoint, or at the raw
            // point when none is found.
            if (NavMesh.SamplePosition(respawnPoint, out var nh, 15f, NavMesh.AllAreas)) dest = nh.position;
            var agent = GetComponent<NavMeshAgent>();
            // Warp keeps an on-mesh agent's internal position in step; a plain transform move is
            // used only when there is no agent on the mesh.
            if (agent != null && agent.isOnNavMesh) agent.Warp(dest);
            else transform.position = dest;
            self.HealFull();
            if (SpPool != null) SpPool.Refill();
        }

        private void Update()
        {
            // A target that dies or stops being targetable is dropped before anything else this
            // frame reads it.
            if (target != null && !target.IsTargetable) ClearTarget();

            // Full Auto: find foes within range on its own.
            if (target == null && BattleSettings.Mode == AutoMode.FullAuto && Time.time >= nextScanTime)
            {
                // The scan runs at most twice a second. A miss leaves the target null, so the next
                // scan comes 0.5 s later.
                nextScanTime = Time.time + 0.5f;
                Vector3 origin = ControlSwitcher.Instance != null
                    ? ControlSwitcher.Instance.ControlledTransform.position : transform.position;
                target = Combatant.FindNearestEnemy(origin, self.Faction, fullAutoSearchRadius);
                approaching = false;
            }

            // Walked the Tamer out of the target's reach: drop the target instead
            // of chasing across the map. Skipped while the partner is steered.
            if (target != null && !SteeringPartner)
            {
                Vector3 away = target.transform.position - transform.position;
                // Squared distance in 3D: with disengageDistance 18 the target is dropped once it
                // is more than √324 = 18 units away.
                if (away.sqrMagnitude > disengageDistance * disengageDistance) ClearTarget();
            }

            UpdateRing();

            // Walking happens only for a live, non-capturing Tamer under its own control that
            // still has approaching set.
            if (target == null || self.IsDead || capturing || SteeringPartner || !approaching) return;

            Vector3 d = target.transform.position - transform.position;
            d.y = 0f;
            // Height is ignored so a raised or sunken target doesn't keep the Tamer walking. With
            // commandRange 7, a target 9 units away is chased and one 6 units away stops the walk.
            if (d.magnitude > commandRange)
            {
                // Repath a few times a second while walking up.
                if (Time.time >= nextRepathTime)
                {
                    nextRepathTime = Time.time + 0.25f;
                    // The move result is discarded; the next repath 0.25 s later simply tries
                    // again.
                    motor.MoveTo(target.transform.position, out _);
                }
            }
            else
            {
                motor.Stop();
                approaching = false;
                // Once within range the Tamer stops, clears approaching so it will not walk again
                // on its own, and turns to face the target.
                if (d.sqrMagnitude > 0.001f)
                    transform.rotation = Quaternion.LookRotation(d.normalized, Vector3.up);
            }
        }

        private void UpdateRing()
        {
            if (targetRing == null) return;
            bool show = target != null;
            if (targetRing.gameObject.activeSelf != show) targetRing.gameObject.SetActive(show);
            // Lifted 0.03 units above the target's pivot so the flat ring sits just over the
            // ground.
            if (show) targetRing.position = target.transform.position + Vector3.up * 0.03f;
        }

        /// <summary>
        /// Capture move: the Tamer raises a hand, charges up an orb, throws it over
        /// the target; the monster trembles in the bubble; then it either pops back
        /// out with a "weaken it and try again" line or shrinks into the orb and
        /// vanishes with a success burst. The roll comes from the server when
        /// synced, else from HP and level locally.
        /// </summary>
        private IEnumerator CaptureRoutine(Capturable cap, string name)
        {
            capturing = true;
            Combatant wild = cap.GetComponent<Combatant>();
            // Clearing the target stops both the walk and the ring for the whole capture; a failed
            // capture locks the monster again at the end.
            ClearTarget();
            motor.Stop();
            // The monster is flagged as being captured, so FindCaptureTarget's nearest-monster
            // search skips it while the bubble lasts.
            cap.SetCapturing(true);

            Vector3 toWild = wild.transform.position - transform.position;
            toWild.y = 0f;
            if (toWild.sqrMagnitude > 0.001f)
                transform.rotation = Quaternion.LookRotation(toWild.normalized, Vector3.up);

            bool ok = false;
            // Stays null when offline, which is how the wait loop below knows to skip waiting.
            System.Threading.Tasks.Task<bool> serverRoll = null;
            if (Account.ServerSync.Active)
            {
                // The roll is computed server-side; the local formula is only
                // used while Offline / signed out.
                serverRoll = Account.ServerSync.RequestCapture(cap.MemberId, wild.Hp01, wild.Level);
            }
            else
            {
                // The offline roll uses the monster's HP fraction and level, the Tamer's level and
                // a random value, and is known before any animation plays.
                ok = CaptureRules.Roll(wild.Hp01, wild.Level, self.Level, UnityEngine.Random.value);
            }

            Transform vis = wild.transform.Find("Visual");
            // A child named Visual is animated when present, so only the model moves and not the
            // Combatant root.
            if (vis == null) vis = wild.transform;
            Vector3 visScale = vis.localScale;
            Vector3 visPos = vis.localPosition;
            TamerRaiseHand hand = GetComponent<TamerRaiseHand>();
            // The raise-hand component is added on demand when the Tamer lacks one.
            if (hand == null) hand = gameObject.AddComponent<TamerRaiseHand>();

            // Raise the hand and the orb first, then freeze the monster into the bubble.
            yield return CaptureShow.Charge(hand, wild, vis, visPos);

            // While the roll is in flight, keep the trembling loop going: no beat gap.
            float clock = 0f;
            if (serverRoll != null)
            {
                // clock sums frame time, so the wait is capped at 30 s of play time while the
                // monster keeps pulsing.
                while (!serverRoll.IsCompleted && clock < 30f)
                {
                    clock += Time.deltaTime;
                    CaptureShow.Pulse(vis, visScale, visPos, clock);
                    yield return null;
                }
                // A timeout, a faulted task or a false result all count as a failed capture.
                ok = serverRoll.IsCompleted && !serverRoll.IsFaulted && serverRoll.Result;
            }

            // clock carries on from the wait loop, so the pulse continues without a jump between
            // the two loops.
            float beat = 0f;
            while (beat < 0.7f)
            {
                clock += Time.deltaTime;
                CaptureShow.Pulse(vis, visScale, visPos, clock);
                yield return null;
                beat += Time.deltaTime;
            }

            if (ok)
            {
                // Success: shrink the monster into the orb and let it vanish.
                beat = 0f;
                while (beat < 0.35f)
                {
                    vis.localScale = Vector3.Lerp(visScale, Vector3.zero, beat / 0.35f);
                    yield return null;
                    beat += Time.deltaTime;
                }
                // The scale is restored after the shrink so the monster is back at full size when
                // the success show and Kill run.
                vis.localScale = visScale;
                vis.localPosition = visPos;
                cap.SetCapturing(false);
                HatcheryController hub = HatcheryController.Instance;
                // Without a hatchery the bond still succeeds; laid only picks which message is
                // posted.
                bool laid = hub != null && hub.LayCapturedEgg(cap.MemberId, wild.Level);
                yield return CaptureShow.Success(hand, wild, name);
                wild.Kill();
                GameMessages.Post(laid
                    ? Loc.T("ผูกพันกับ " + name + " สำเร็จ!", "Bonded with " + name + "!")
                    : Loc.T("ผูกพันกับ " + name + " สำเร็จ", "Bonded with " + name));
            }
            else
            {
                // Fail: pop it back out and re-target it for the next bubble.
                vis.localScale = visScale;
                vis.localPosition = visPos;
                yield return CaptureShow.Fail(hand, wild);
                cap.SetCapturing(false);
                GameMessages.Post(Loc.T(name + " ทำลายบาเรียออกมา! ทำให้อ่อนแรงลงอีกแล้วลองใหม่", name + " broke through the barrier! Weaken it more and try again"));
                // The failed monster is locked again, so the Tamer and partner resume fighting it.
                SetTarget(wild);
            }

            CaptureShow.EndCamera();
            // Cleared last, after the camera ends, so no skill or capture can start during the
            // show.
            capturing = false;
        }
    }
}
