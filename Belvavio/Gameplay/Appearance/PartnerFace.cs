using UnityEngine;
using Belvavio.Core.Combat;
using Belvavio.Gameplay.Combat;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Partner facial expressions via SHAPE KEYS on the head mesh
    /// (Blink / Happy / Angry / Sad / Wide).
    ///
    /// Shape keys are single-mesh morphs and cost nothing per frame beyond a
    /// few weight writes. They are resolved by NAME here so reordering channels
    /// cannot silently play the wrong expression.
    ///
    /// Blinking runs ON TOP of whatever mood is active, so combat reactions and
    /// the idle smile can drive moods without ever stopping a blink. A small
    /// chance of a DOUBLE blink reads as alive rather than robotic.
    /// </summary>
    public class PartnerFace : MonoBehaviour
    {
        public enum Mood { Neutral, Happy, Angry, Sad, Wide, Hurt }

        [SerializeField] private SkinnedMeshRenderer face;

        [Header("Blinking")]
        [SerializeField] private Vector2 blinkInterval = new Vector2(2.2f, 5.5f);
        [SerializeField] private float blinkClose = 0.06f;
        [SerializeField] private float blinkHold = 0.03f;
        [SerializeField] private float blinkOpen = 0.09f;
        [SerializeField, Range(0f, 1f)] private float doubleBlinkChance = 0.2f;

        [Header("Moods")]
        [SerializeField] private float moodBlend = 10f;        // per-second rate the mood weight eases in/out
        [SerializeField] private Vector2 idleSmileInterval = new Vector2(9f, 16f);

        private Combatant self;
        private CompanionCombatAI ai;

        // shape-key indices (-1 = not present on the mesh)
        private int iBlink = -1, iHappy = -1, iAngry = -1, iSad = -1, iWide = -1;

        /// <summary>
        /// Blink timeline: 0.06 s closing, 0.03 s shut, 0.09 s opening, 0.18 s in all with the
        /// defaults.
        /// </summary>
        float blinkT = -1f;              // -1 idle, >=0 seconds into the blink
        float nextBlink;
        bool doubleQueued;

        /// <summary>
        /// Play replaces any earlier one-shot; there is no queue.
        /// </summary>
        Mood shot;                       // one-shot mood (hurt / kill / victory…)
        float shotUntil;
        float shotStrength;

        /// <summary>What the face is doing right now (debug / tests).</summary>
        public Mood Current { get; private set; }

        private void Awake()
        {
            if (face == null) face = GetComponentInChildren<SkinnedMeshRenderer>(true);

            self = GetComponentInParent<Combatant>();
            ai = GetComponentInParent<CompanionCombatAI>();

            // Without a head mesh there is no face to animate.
            var mesh = face != null ? face.sharedMesh : null;
            if (mesh == null)
            {
                enabled = false;
                return;
            }
            // GetBlendShapeIndex returns -1 for a missing key, and Set skips -1, so any mood key
            // may be absent.
            iBlink = mesh.GetBlendShapeIndex("Blink");
            iHappy = mesh.GetBlendShapeIndex("Happy");
            iAngry = mesh.GetBlendShapeIndex("Angry");
            iSad = mesh.GetBlendShapeIndex("Sad");
            iWide = mesh.GetBlendShapeIndex("Wide");

            // No blink key -> nothing worth animating.
            if (iBlink < 0) enabled = false;
        }

        private void OnEnable()
        {
            Combatant.AnyDamaged += OnAnyDamaged;
            Combatant.AnyDied += OnAnyDied;
            Combatant.AnyStatusApplied += OnStatus;
            // The first blink comes sooner than the usual interval, between 0.6 s and the
            // interval's upper bound.
            nextBlink = Time.time + Random.Range(0.6f, blinkInterval.y);
            nextSmile = Time.time + Random.Range(idleSmileInterval.x, idleSmileInterval.y);
            blinkT = -1f;
            wHappy = wAngry = wSad = wWide = wSquint = 0f;

            // Arrival: wide eyes first, then a smile.
            Play(Mood.Wide, 0.55f, 1f);
            // 0.55 s matches the Wide one-shot's length, so the smile replaces it just as it ends.
            Invoke(nameof(SmileAfterAppear), 0.55f);
        }

        private void OnDisable()
        {
            Combatant.AnyDamaged -= OnAnyDamaged;
            Combatant.AnyDied -= OnAnyDied;
            Combatant.AnyStatusApplied -= OnStatus;
            // Drops the pending arrival smile so it cannot fire after a disable.
            CancelInvoke();
        }

        private void SmileAfterAppear() => Play(Mood.Happy, 1.1f, 1f);

        // ------------------------------------------------------------------
        // Moods
        // ------------------------------------------------------------------

        /// <summary>Show a mood for a fixed time (hurt flinch, kill, victory…).</summary>
        public void Play(Mood mood, float seconds, float strength = 1f)
        {
            shot = mood;
            shotUntil = Time.time + seconds;
            // Strength is clamped to 0..1; seconds of zero or less leave the mood already expired.
            shotStrength = Mathf.Clamp01(strength);
        }

        /// <summary>Force a blink now (scripted moments).</summary>
        public void BlinkNow()
        {
            // Does nothing mid-blink, so the running blink is not restarted.
            if (blinkT < 0f) blinkT = 0f;
        }

        // ------------------------------------------------------------------
        // Reactions
        // ------------------------------------------------------------------

        private void OnAnyDamaged(Combatant victim, Combatant source, int amount)
        {
            if (self == null) return;
            if (victim == self)
            {
                Play(Mood.Hurt, 0.5f, 1f);                 // flinch / squint
            }
            else if (source == self && shot != Mood.Hurt)
            {
                Play(Mood.Angry, 0.9f, 1f);                // landing a hit
            }
        }

        private void OnAnyDied(Combatant dead)
        {
            if (self == null || dead == self) return;
            // An enemy falling nearby reads as a small victory.
            if (self.IsEnemyOf(dead))
            {
                float d = (dead.transform.position - self.transform.position).sqrMagnitude;
                // Squared distance against 12 squared avoids a square root; this means within 12
                // units.
                if (d < 12f * 12f) Play(Mood.Happy, 1.6f, 1f);
            }
        }

        private void OnStatus(Combatant target, StatusKind kind)
        {
            if (target != self) return;
            switch (kind)
            {
                case StatusKind.Cheer:
                    Play(Mood.Happy, 1.5f, 1f);
                    break;
                case StatusKind.Hex:
                    Play(Mood.Sad, 1.5f, 1f);
                    break;
            }
        }

        // ------------------------------------------------------------------
        // Animation
        // ------------------------------------------------------------------

        float wHappy, wAngry, wSad, wWide, wSquint;   // eased 0..1 channel strengths
        float nextSmile;                // next relaxed-smile moment

        private void LateUpdate()
        {
            float now = Time.time;
            float dt = Time.deltaTime;

            // ---- resolve the wanted mood ------------------------------------
            Mood want = Mood.Neutral;
            float strength = 1f;

            // Priority: exhausted or dead, then below a quarter of HP, then engaged, then the idle
            // smile. A live one-shot overrides all of them.
            if (self != null && (self.IsExhausted || self.IsDead)) { want = Mood.Sad; strength = 0.9f; }
            else if (self != null && self.Hp01 < 0.25f) { want = Mood.Sad; strength = 0.6f; }
            else if (ai != null && ai.Engaged) { want = Mood.Angry; strength = 0.55f; }
            else if (now >= nextSmile)
            {
                // A relaxed little smile every so often keeps her from looking
                // permanently grumpy while idle.
                nextSmile = now + Random.Range(idleSmileInterval.x, idleSmileInterval.y);
                Play(Mood.Happy, Random.Range(0.8f, 1.4f), Random.Range(0.6f, 1f));
            }

            if (now < shotUntil) { want = shot; strength = shotStrength; }

            Current = want;

            // ---- ease each channel toward its target ------------------------
            float k = 1f - Mathf.Exp(-moodBlend * dt);
            wHappy = Mathf.Lerp(wHappy, want == Mood.Happy ? strength : 0f, k);
            wAngry = Mathf.Lerp(wAngry, want == Mood.Angry ? strength : 0f, k);
            wSad = Mathf.Lerp(wSad, want == Mood.Sad ? strength : 0f, k);
            wWide = Mathf.Lerp(wWide, want == Mood.Wide ? strength : 0f, k);
            // Hurt has no key of its own; it shows as a partial squint through the blink key. The
            // squint eases 1.5 times faster, and Mathf.Lerp clamps the factor at 1.
            wSquint = Mathf.Lerp(wSquint, want == Mood.Hurt ? 0.75f : 0f, k * 1.5f);

            // ---- blinking ---------------------------------------------------
            float blink = 0f;
            if (blinkT < 0f && now >= nextBlink)
            {
                blinkT = 0f;
                doubleQueued = Random.value < doubleBlinkChance;
            }
            if (blinkT >= 0f)
            {
                blinkT += dt;
                float total = blinkClose + blinkHold + blinkOpen;
                if (blinkT < blinkClose) blink = blinkT / blinkClose;
                else if (blinkT < blinkClose + blinkHold) blink = 1f;
                else if (blinkT < total) blink = 1f - (blinkT - blinkClose - blinkHold) / blinkOpen;
                else
                {
                    blinkT = -1f;
                    nextBlink = doubleQueued ? now + 0.12f : now + Random.Range(blinkInterval.x, blinkInterval.y);
                    doubleQueued = false;
                }
            }

            // Smiling softens the blink and a hurt squint holds the eyes part
            // closed; the other moods give way while the eyes shut.
            blink = Mathf.Max(blink * (1f - wHappy), wSquint);

            // Written in LateUpdate so these weights are applied after the Animator has updated
            // this frame.
            Set(iBlink, blink);
            Set(iHappy, wHappy);
            Set(iAngry, wAngry * (1f - blink));
            Set(iSad, wSad * (1f - blink));
            Set(iWide, wWide * (1f - blink));
        }

        /// <summary>Shape-key weights run 0..100 (Unity imports FBX morphs that way).</summary>
        private void Set(int index, float w01)
        {
            if (index >= 0) face.SetBlendShapeWeight(index, Mathf.Clamp01(w01) * 100f);
        }
    }
}
