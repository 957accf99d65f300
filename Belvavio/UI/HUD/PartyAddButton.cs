using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Party;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// A ghost "+" at the next free party row, shown while the player owns fewer than four
    /// companions. Tapping it explains how companions are obtained.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class PartyAddButton : MonoBehaviour
    {
        [SerializeField] private PartyFieldController party;
        [SerializeField] private Vector2 rowOrigin = new Vector2(84f, -392f);
        [SerializeField] private float rowSpacing = 94f;
        [SerializeField] private CanvasGroup group;

        private void Awake()
        {
            GetComponent<Button>().onClick.AddListener(() =>
                Belvavio.Gameplay.Save.GameMessages.Post(
                    Loc.T("หาคู่หูเพิ่ม: ใช้สกิล \"จับ\" กับมอนสเตอร์ในป่าแห่งความลับ (ผ่านประตูวาปตะวันออก) หรือซื้อที่ร้านคู่หูในตลาด",
                          "Get more partners: use the \"Capture\" skill on monsters in the Forest of Secrets (through the east warp gate), or buy one at the partner shop in the market.")));
        }

        private void Update()
        {
            if (party == null || party.Roster == null) return;
            int owned = party.OwnedCount;
            // At TeamLimit the button is only faded and made non-blocking; it stays active.
            bool visible = owned < PartyFieldController.TeamLimit;
            // Ease into the next free row position so each capture reads as the glyph walking in.
            var rt = (RectTransform)transform;
            // Row index = owned count, so with defaults matching PartySlotButton's it sits just
            // after the last packed companion row.
            var target = rowOrigin + new Vector2(owned * rowSpacing, 0f);
            // Framerate-independent easing: 1 − e^(−12·dt) is about 0.18 of the remaining distance
            // per frame at 60 fps.
            rt.anchoredPosition = Vector2.Lerp(rt.anchoredPosition, target,
                1f - Mathf.Exp(-12f * Time.unscaledDeltaTime));
            if (group != null)
            {
                // Alpha pulses between 0.35 and 0.75.
                float pulse = 0.55f + 0.2f * Mathf.Sin(Time.unscaledTime * 2.2f);
                group.alpha = visible ? pulse : 0f;
                group.blocksRaycasts = visible;
            }
        }
    }
}
