using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Save;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// The gold readout, counting toward the wallet instead of snapping. It
    /// polls rather than reacts: gold moves through many paths (market, shop,
    /// quest, drop) and wiring an event into each would be wider than the
    /// benefit, and a HUD read per frame costs nothing here.
    /// </summary>
    public class GoldChip : MonoBehaviour
    {
        [SerializeField] private Text label;
        // MoveTowards moves either way, so the count follows both gains and spends.
        private float shown = -1f;

        private void Update()
        {
            SaveSession s = SaveSession.Instance;
            if (s == null || label == null) return;

            int target = s.Data.purse.gold;
            // The first frame (shown < 0) snaps straight to the wallet. After that the speed is at
            // least 20 per second, or four times the gap: a gap of 500 starts at 2000 per second
            // and slows as it closes. Unscaled time keeps it counting while the game is paused.
            shown = shown < 0f ? target : Mathf.MoveTowards(shown, target,
                                          Mathf.Max(20f, Mathf.Abs(target - shown) * 4f) * Time.unscaledDeltaTime);
            label.text = Mathf.RoundToInt(shown).ToString("N0");
        }
    }
}
