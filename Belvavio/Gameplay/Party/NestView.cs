/*
 * Each frame, finds the hatchery egg whose nest index matches this pedestal, shows the pedestal
 * only for owned nests, and hides the egg when none sits here. An egg is tinted by the element of
 * the party member it belongs to, and its glow and pulse speed rise with hatch progress; a ready
 * egg glows steadily and bobs.
 */
using UnityEngine;
using Belvavio.Core.Eggs;

namespace Belvavio.Gameplay.Party
{
    /// One nest pedestal's egg visual: shows the egg and its species-element color while being filled,
    /// brightens + pulses when ready
    public class NestView : MonoBehaviour
    {
        /// <summary>
        /// A nest counts as owned when this index is below the hatchery's NestSlots.
        /// </summary>
        [SerializeField] int nestIndex;
        [SerializeField] Renderer eggRenderer; // child of this pedestal, hidden when empty
        [SerializeField] PartyFieldController party;

        /// This nest's stone plinth (child): hidden while the nest is not yet owned
        [SerializeField] GameObject pedestal;

        static readonly int BaseColorId = Shader.PropertyToID("_BaseColor");
        static readonly int EmissionId = Shader.PropertyToID("_EmissionColor");

        /// <summary>
        /// Reused every frame so colors are overridden per renderer without creating material
        /// copies.
        /// </summary>
        MaterialPropertyBlock block;
        Vector3 eggBasePos;

        void Awake()
        {
            block = new MaterialPropertyBlock();
            // The rest position is captured once so the bob is an offset from it rather than
            // accumulating.
            if (eggRenderer != null) eggBasePos = eggRenderer.transform.localPosition;
        }

        void Update()
        {
            var h = HatcheryController.Instance;
            EggRecord egg = null;
            if (h != null && h.Hatchery != null)
                foreach (var e in h.Hatchery.Eggs)
                    if (e.nestIndex == nestIndex) { egg = e; break; }

            // pedestal stays visible for every owned nest, even if empty;
            // only nests not yet owned hide it
            bool owned = h != null && h.Hatchery != null && nestIndex < h.Hatchery.NestSlots;
            if (pedestal != null && pedestal.activeSelf != owned) pedestal.SetActive(owned);

            bool show = egg != null;
            if (eggRenderer.gameObject.activeSelf != show) eggRenderer.gameObject.SetActive(show);
            if (!show) return;

            Color c = ElementColor(ElementOf(egg.memberId));
            float frac = (float)h.Hatchery.Progress(egg, h.Now);
            bool ready = h.Hatchery.IsReady(egg, h.Now);
            // For example, at half progress the pulse runs at 1.8 cycles per second, swings
            // between 0.1 and 1.0, and scales an intensity of 1.15.
            float rate = Mathf.Lerp(0.6f, 3f, frac);
            float pulse = ready ? 1f : 0.55f + 0.45f * Mathf.Sin(Time.time * Mathf.PI * 2f * rate);
            float intensity = ready ? 2.5f : Mathf.Lerp(0.3f, 2f, frac) * pulse;

            eggRenderer.GetPropertyBlock(block);
            // The base stays a dark grey pulled 35% toward the element color.
            block.SetColor(BaseColorId, Color.Lerp(new Color(0.12f, 0.11f, 0.11f), c, 0.35f));
            block.SetColor(EmissionId, c * intensity);
            eggRenderer.SetPropertyBlock(block);

            float bob = ready ? Mathf.Sin(Time.time * 6f) * 0.05f : 0f;
            eggRenderer.transform.localPosition = eggBasePos + Vector3.up * bob;
        }

        /// <summary>
        /// Gives None when there is no party, the member holds no team slot, or its body has no
        /// Combatant, so such eggs end up white.
        /// </summary>
        Belvavio.Core.Combat.Element ElementOf(string memberId)
        {
            if (party == null) return Belvavio.Core.Combat.Element.None;
            int i = party.IndexOf(memberId);
            var body = i >= 0 ? party.GetBody(i) : null;
            var comb = body != null ? body.GetComponent<Belvavio.Gameplay.Combat.Combatant>() : null;
            return comb != null ? comb.Element : Belvavio.Core.Combat.Element.None;
        }

        /// <summary>
        /// Any element not listed, None included, falls to white.
        /// </summary>
        static Color ElementColor(Belvavio.Core.Combat.Element e) => e switch
        {
            Belvavio.Core.Combat.Element.Fire => new Color(1f, 0.45f, 0.1f),
            Belvavio.Core.Combat.Element.Water => new Color(0.3f, 0.6f, 1f),
            Belvavio.Core.Combat.Element.Wind => new Color(0.7f, 1f, 0.85f),
            Belvavio.Core.Combat.Element.Earth => new Color(0.75f, 0.55f, 0.3f),
            _ => Color.white,
        };
    }
}
