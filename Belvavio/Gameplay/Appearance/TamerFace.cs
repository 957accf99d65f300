/*
 * Chooses the tamer's facial expression each frame and shows it by moving the texture offset of a
 * face overlay renderer found under the current animator. LateUpdate rebinds when the appearance
 * swaps animators, follows the active partner's MonsterForms so a partner evolving causes
 * surprise, works out a base mood from the dance state, HP and combat target, lets a timed
 * expression from Show override it, and then may turn it into a blink. The combat and party event
 * handlers only call Show. Apply only runs when the chosen expression differs from the one shown.
 */
using UnityEngine;
using Belvavio.Core.Forms;
using Belvavio.Gameplay.Combat;
using Belvavio.Gameplay.Party;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// ใบหน้าของทาเมอร์ — แสดงอารมณ์จริงจากสถานการณ์ ไม่ใช่รอยยิ้มคงที่
    ///
    /// ทำงานใน LateUpdate หลัง Animator แล้วเลื่อนช่องภาพบนแผ่น FaceOverlay
    /// ด้วย MaterialPropertyBlock
    /// อารมณ์หลักมาจากสถานะที่คงอยู่ (เต้น/เลือดน้อย/อยู่ในการต่อสู้) แล้วปล่อยให้
    /// อารมณ์ชั่วคราว (เสียใจ/ตกใจ/ดีใจ/เจ็บ) ทับอยู่พักหนึ่ง
    /// กระพริบตาเป็นช่วงสุ่มเล็กน้อย
    /// </summary>
    public class TamerFace : MonoBehaviour
    {
        [SerializeField] TamerAppearance appearance;
        [SerializeField] Combatant self;
        [SerializeField] TamerCombat combat;
        [SerializeField] PartyFieldController party;
        [SerializeField] string overlayName = "FaceOverlay"; // ลูกของโมเดลตัวละคร
        [SerializeField] Vector2 blinkInterval = new Vector2(2.5f, 5.5f);
        [SerializeField] float blinkTime = 0.12f;
        [SerializeField, Range(0f, 1f)] float lowHp = 0.3f;

        Renderer overlay;
        Animator boundTo;
        MaterialPropertyBlock block;
        static readonly int BaseMapSt = Shader.PropertyToID("_BaseMap_ST");
        static readonly int MainTexSt = Shader.PropertyToID("_MainTex_ST");
        static readonly int DanceState = Animator.StringToHash("Dance");

        /// <summary>
        /// -1 is never a real expression, so the first chosen expression always gets applied; Bind
        /// resets it to force a reapply on a new overlay.
        /// </summary>
        FaceExpression shown = (FaceExpression)(-1);
        FaceExpression timed;
        float timedUntil;
        float nextBlink;
        float blinkUntil;
        MonsterForms watchedForms;

        public FaceExpression Current => shown;

        /// <summary>บังคับอารมณ์ชั่วคราว</summary>
        public void Show(FaceExpression e, float seconds)
        {
            timed = e;
            timedUntil = Time.time + seconds;
        }

        void Awake()
        {
            if (appearance == null) appearance = GetComponent<TamerAppearance>();
            if (self == null) self = GetComponent<Combatant>();
            if (combat == null) combat = GetComponent<TamerCombat>();
            if (party == null) party = FindAnyObjectByType<PartyFieldController>();
        }

        void OnEnable()
        {
            // The events are static, so each subscription here is undone in OnDisable.
            Combatant.AnyDamaged += OnDamaged;
            Combatant.AnyDied += OnDied;
            if (party != null) party.MemberFainted += OnFainted;
            // The first blink is scheduled from enable time, within blinkInterval.
            nextBlink = Time.time + Random.Range(blinkInterval.x, blinkInterval.y);
        }

        void OnDisable()
        {
            Combatant.AnyDamaged -= OnDamaged;
            Combatant.AnyDied -= OnDied;
            if (party != null) party.MemberFainted -= OnFainted;
            // Drops the FormChanged subscription on the partner that was being watched.
            WatchForms(null);
        }

        void OnDamaged(Combatant victim, Combatant source, int amount)
        {
            // Only positive damage to this tamer's own Combatant counts.
            if (victim != null && victim == self && amount > 0) Show(FaceExpression.Hurt, 0.6f);
        }

        void OnDied(Combatant who)
        {
            if (who == null || self == null || !self.IsEnemyOf(who)) return;
            // Happy only when the fallen enemy was the current target, or when there is no target.
            if (combat != null && (combat.Target == who || combat.Target == null))
                Show(FaceExpression.Happy, 1.6f);
        }

        void OnFainted(int slot, string memberId)
        {
            Show(FaceExpression.Sad, 3.5f);
        }

        /// <summary>
        /// Called on any form change of the watched partner; no surprise is shown while its stage
        /// is Sprout.
        /// </summary>
        void OnEvolved()
        {
            // เกิด = ไม่มีต้นแบบ (FormStage.Sprout)
            if (watchedForms != null && watchedForms.Stage != FormStage.Sprout) Show(FaceExpression.Surprised, 1.4f);
        }

        void WatchForms(MonsterForms f)
        {
            // Returning early for the same object keeps the handler from being added twice.
            if (f == watchedForms) return;
            if (watchedForms != null) watchedForms.FormChanged -= OnEvolved;
            watchedForms = f;
            if (watchedForms != null) watchedForms.FormChanged += OnEvolved;
        }

        void LateUpdate()
        {
            Animator a = appearance != null ? appearance.CurrentAnimator : null;
            if (a != boundTo) Bind(a);

            // ตามพาร์ทเนอร์ที่ตัวร่างเปลี่ยน เพื่ออ่านวิวัฒนาการของคู่หูไม่ใช่ของเรา
            if (party != null) WatchForms(party.ActiveBody != null ? party.ActiveBody.GetComponent<MonsterForms>() : null);

            if (overlay == null) return;

            FaceExpression e = Mood(a);
            // A timed expression wins over the mood until timedUntil passes.
            if (Time.time < timedUntil) e = timed;

            // กระพริบ ~ ทุก 2.5-5.5 วินาที
            if (Time.time >= nextBlink)
            {
                blinkUntil = Time.time + blinkTime;
                nextBlink = Time.time + Random.Range(blinkInterval.x, blinkInterval.y);
                // In 15% of cases the next blink follows after blinkTime × 2.5, which is 0.3 s
                // with the default 0.12 s, giving a double blink.
                if (Random.value < 0.15f) nextBlink = Time.time + blinkTime * 2.5f; // กระพริบสองครั้ง
            }
            // Blinking never hides the hurt or happy faces.
            if (Time.time < blinkUntil && e != FaceExpression.Hurt && e != FaceExpression.Happy)
                e = FaceExpression.Blink;

            if (e != shown) Apply(e);
        }

        FaceExpression Mood(Animator a)
        {
            // ท่าเต้นประกาศชัยชนะ
            if (a != null && a.GetCurrentAnimatorStateInfo(0).shortNameHash == DanceState)
                return FaceExpression.Happy;
            bool inBattle = combat != null && combat.Target != null;
            // With 25 of 100 HP the ratio is 0.25, below the default 0.3, so the face is angry in
            // battle and sad outside it; the MaxHp check prevents division by zero.
            if (self != null && self.MaxHp > 0 && self.Hp / (float)self.MaxHp < lowHp) return inBattle ? FaceExpression.Angry : FaceExpression.Sad;
            return inBattle ? FaceExpression.Determined : FaceExpression.Neutral;
        }

        void Bind(Animator a)
        {
            boundTo = a;
            overlay = null;
            shown = (FaceExpression)(-1);
            if (a == null) return;
            // Inactive children are searched too, and the first renderer with the overlay name is
            // used.
            foreach (Renderer r in a.GetComponentsInChildren<Renderer>(true))
                if (r.name == overlayName) { overlay = r; break; }
            // ไม่มีแผ่นหน้า ก็ไม่แสดงอารมณ์
        }

        void Apply(FaceExpression e)
        {
            shown = e;
            int i = (int)e;
            // The face sheet is 4 columns by 2 rows: indexes 0–3 use the upper row (y offset 0.5),
            // 4 and up the lower row. For example, index 5 gives x offset 0.25 and y offset 0.
            Vector4 st = new Vector4(0.25f, 0.5f, (i % 4) * 0.25f, i < 4 ? 0.5f : 0f);
            if (block == null) block = new MaterialPropertyBlock();
            // The current block is read first so other per-renderer properties survive; both the
            // _BaseMap_ST and _MainTex_ST names are set, covering shaders that use either.
            overlay.GetPropertyBlock(block);
            block.SetVector(BaseMapSt, st);
            block.SetVector(MainTexSt, st);
            overlay.SetPropertyBlock(block);
        }
    }
}
