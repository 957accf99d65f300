using System.Collections;
using UnityEngine;

namespace Belvavio.Gameplay.Story
{
    /// <summary>Интерактивное яйцо партнёра в прологе. Появление и исчезновение делает
    /// сюжет (Rise / Sink), а покачивание, тряску, подсветку и свечение считает код
    /// каждый кадр, без отдельных анимаций.</summary>
    public class PrologueEgg : MonoBehaviour
    {
        [Header("Which partner hatches from it")]
        public string memberId;
        public string displayName;
        public string elementName;
        [TextArea] public string blurb;

        [Header("Parts")]
        [SerializeField] private Transform visual;
        [SerializeField] private Light glow;
        [SerializeField] private ParticleSystem sparkles;
        [SerializeField] private Renderer eggRenderer;

        public Color color = Color.white;

        /// <summary>
        /// The property ID is looked up once and shared by every egg, so Apply does no string
        /// lookup each frame.
        /// </summary>
        private static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");
        private Vector3 baseScale = Vector3.one;
        private Vector3 basePosition;
        /// <summary>
        /// Phase offset of 0 to 10 seconds added to Time.time in Apply, so eggs placed side by side
        /// do not bob, pulse or twitch in step.
        /// </summary>
        private float seed;
        /// <summary>накопленный поворот вокруг вертикали, в градусах</summary>
        private float spin;

        /// <summary>0..1, сила тряски</summary>
        private float shake;
        /// <summary>0..1 masuk keluar lembut, dari Rise dan Sink</summary>
        private float shown;
        /// <summary>0..1 paling disorot, biar pemain tahu mana yang ia pegang</summary>
        private float highlight;
        /// <summary>накладка от сюжетного действия, отдельная от highlight</summary>
        private float boost;

        /// <summary>
        /// The per-object instance that eggRenderer.material hands back. It is destroyed in
        /// OnDestroy because it is not freed with the renderer.
        /// </summary>
        private Material material;
        /// <summary>смещение относительно своего места, в него складывается всё</summary>
        private Vector3 offset;

        [SerializeField] private float bobHeight = 0.08f;

        /// <summary>само яйцо, не его сиянье</summary>
        public Transform Visual => visual != null ? visual : transform;
        public Vector3 CenterPoint => Visual.position;

        /// <summary>
        /// The fallback, the base pose and the seed must all be set before the first Apply. That
        /// first Apply runs with shown at 0, so the egg starts at the 0.001 scale floor until Rise
        /// or SetShown raises it.
        /// </summary>
        private void Awake()
        {
            if (visual == null) visual = transform;
            baseScale = visual.localScale;
            basePosition = visual.localPosition;
            seed = Random.value * 10f;
            // Starting angle of 0 to 220 degrees, taken from the same seed, so eggs are not all
            // facing the same way.
            spin = seed * 22f;
            if (eggRenderer != null) material = eggRenderer.material;
            Apply();
        }

        private void OnDestroy()
        {
            if (material != null) Destroy(material);
        }

        private void LateUpdate()
        {
            // Turns at 22 degrees per second at rest and stops fully at shake 1. Shake 0.5 gives
            // 11 degrees per second.
            spin += Time.deltaTime * 22f * (1f - shake);
            Apply();
        }

        /// <summary>Всё, что должно шевелиться само: лёгкое покачивание, вращение, тряска,
        /// подсветка и плавное появление. Кодом, каждый кадр</summary>
        private void Apply()
        {
            float t = Time.time + seed;
            float grow = shown;

            // Scale never drops below 0.001 of the base. Highlight 1 adds 8%: shown 0.5 with
            // highlight 1 gives 0.5 × 1.08 = 0.54 of base scale.
            visual.localScale = baseScale * Mathf.Max(0.001f, grow) * (1f + 0.08f * highlight);

            // Bob height is held to at least 30% of bobHeight, so a half-grown egg still drifts.
            // Offset is added here on top of the authored position.
            Vector3 bob = basePosition + offset
                          + Vector3.up * (Mathf.Sin(t * 1.4f) * bobHeight * Mathf.Max(0.3f, grow));
            visual.localPosition = bob;

            // Up to ±7 degrees at 38 rad/s. It is split unevenly over the three axes (0.6, 1, 0.5)
            // so the wobble does not look planar.
            float twitch = shake * (Mathf.Sin(t * 38f) * 7f);
            visual.localRotation = Quaternion.Euler(twitch * 0.6f, spin + twitch, twitch * 0.5f);

            // Swings between 0.6 and 1.0.
            float pulse = 0.8f + 0.2f * Mathf.Sin(t * 2.6f);
            if (material != null)
                material.SetColor(EmissionId, color * (0.55f + 0.9f * highlight + 2.2f * boost) * pulse * grow);
            if (glow != null)
            {
                glow.color = Color.Lerp(color, Color.white, boost);
                glow.intensity = (0.7f + 1.4f * highlight + 4f * boost) * pulse * grow;
                // The light is switched off near zero rather than left at a tiny intensity.
                glow.enabled = grow > 0.02f;
            }
        }

        public void SetHighlight(float h) => highlight = h;

        /// <summary>0 = покоится, 1 = дрожит изо всей силы</summary>
        public void SetShake(float amount) => shake = Mathf.Clamp01(amount);

        /// <summary>Вспышка от сюжетных действий. Цвет света смещается к белому, а не
        /// заменяется</summary>
        public void SetBoost(float amount) => boost = Mathf.Clamp01(amount);

        public void SetOffset(Vector3 localOffset) => offset = localOffset;

        public void SetShown(float s) => shown = s;

        /// <summary>Перенести яйцо в мировую точку, не трогая его внутреннего движения</summary>
        public void SetWorldPosition(Vector3 world)
        {
            // Offset is kept in the parent's local space and measured from basePosition, so the
            // bob and the spin still run around the new point.
            Vector3 local = visual.parent != null ? visual.parent.InverseTransformPoint(world) : world;
            offset = local - basePosition;
        }

        public IEnumerator Rise(float seconds)
        {
            if (sparkles != null) sparkles.Play();
            // With seconds at 0 or less the loop never runs and the egg jumps straight to the
            // final state below.
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                float s = Mathf.SmoothStep(0, 1, t / seconds);
                shown = s;
                // Starts 0.4 below its place and eases up to it; any earlier offset is
                // overwritten.
                offset = Vector3.up * (1f - s) * -0.4f;
                yield return null;
            }
            // Exact end values, because the loop stops one frame short of t/seconds reaching 1.
            shown = 1f;
            offset = Vector3.zero;
        }

        public IEnumerator Sink(float seconds)
        {
            // Sinking starts from wherever the egg was moved to, for example by SetWorldPosition,
            // and lifts it 0.8 above that point.
            Vector3 from = offset;
            for (float t = 0; t < seconds; t += Time.deltaTime)
            {
                float s = Mathf.SmoothStep(0, 1, t / seconds);
                shown = 1f - s;
                offset = from + Vector3.up * s * 0.8f;
                yield return null;
            }
            // Offset is left raised; a later Rise resets it.
            shown = 0f;
            if (sparkles != null) sparkles.Stop();
        }

        public void HideNow()
        {
            shown = 0f;
            if (sparkles != null) sparkles.Stop();
            // Applied at once so the egg vanishes this frame instead of on the next LateUpdate.
            Apply();
        }
    }
}
