/*
 * Shows a red "!" marker on a quests menu button whenever the quest count checked below is above
 * zero. A static hook creates one object that persists across scene loads, and its component does
 * its work at most once per real-time second. It searches the active buttons for a matching name,
 * builds the marker as a child of that button, then shows or hides the marker from the save
 * session and the claimable quest count. Only the button and marker references are kept between
 * checks.
 */
using UnityEngine;
using Belvavio.Core.Quests;
using Belvavio.Gameplay.Quests;
using Belvavio.Gameplay.Save;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Puts a red "!" badge on the map-menu Quests button whenever anything is
    /// ready to claim. Watches the scene and re-finds the button after a scene
    /// swap, which is why it lives on its own object instead of the HUD.
    /// </summary>
    internal static class QuestBadgeBootstrap
    {
        /// <summary>
        /// Unity calls this once, after the first scene loads. DontDestroyOnLoad then keeps the
        /// object alive through later scene loads.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Init()
        {
            var go = new GameObject("~QuestBadge");
            Object.DontDestroyOnLoad(go);
            go.AddComponent<QuestBadge>();
        }
    }

    internal sealed class QuestBadge : MonoBehaviour
    {
        private GameObject badge;
        private GameObject button;
        private float nextLook;

        private void Update()
        {
            // Unscaled time keeps the one-second check running even while the game's time scale is
            // zero.
            if (Time.unscaledTime < nextLook) return;
            nextLook = Time.unscaledTime + 1f;

            // Unity's null check is true once a scene change has destroyed the button, so the
            // search runs again. The marker was a child of that button and was destroyed with it,
            // which is why it is reset.
            if (button == null)
            {
                badge = null;
                foreach (var b in FindObjectsByType<UnityEngine.UI.Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                {
                    // Both substrings must appear in the object name. Inactive buttons are
                    // excluded, so a hidden menu is found on a later check after it is shown.
                    if (!b.gameObject.name.Contains("Menu_")) continue;
                    if (!b.gameObject.name.Contains("ภารกิจ")) continue;
                    button = b.gameObject; break;
                }
                if (button == null) return;
            }
            if (badge == null)
            {
                badge = new GameObject("QuestBadge", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                badge.transform.SetParent(button.transform, false);
                var rt = (RectTransform)badge.transform;
                // The marker is anchored to the button's top-right corner and pulled 6 units
                // inward on each axis.
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.sizeDelta = new Vector2(34, 34);
                rt.anchoredPosition = new Vector2(-6, -6);
                var img = badge.GetComponent<UnityEngine.UI.Image>();
                img.color = new Color(0.90f, 0.15f, 0.15f);
                img.raycastTarget = false;

                var txtGo = new GameObject("T", typeof(RectTransform), typeof(UnityEngine.UI.Text));
                txtGo.transform.SetParent(badge.transform, false);
                var trt = (RectTransform)txtGo.transform;
                trt.anchorMin = Vector2.zero; trt.anchorMax = Vector2.one;
                trt.offsetMin = trt.offsetMax = Vector2.zero;
                var t = txtGo.GetComponent<UnityEngine.UI.Text>();
                t.font = QuestFont.Get(); t.fontSize = 24;
                t.fontStyle = FontStyle.Bold; t.alignment = TextAnchor.MiddleCenter;
                t.color = Color.white; t.text = "!";
                t.raycastTarget = false;
            }

            bool ready = SaveSession.Instance != null && QuestService.ClaimableCount(default(QuestKind?)) > 0;
            // SetActive is called only when the state actually changes.
            if (badge.activeSelf != ready) badge.SetActive(ready);
        }
    }
}
