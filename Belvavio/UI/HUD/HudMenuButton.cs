using UnityEngine;
using UnityEngine.UI;
using Belvavio.UI.Menus;   // InventoryPanel, GameMenuPanel
using Belvavio.Gameplay.Localization;
using Belvavio.Gameplay.Save;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// Wires a HUD shortcut square at runtime:
    ///   • opens the character / เมนู / ภารกิจ / กาชา screens by the square's
    ///     name, else the bag screen, else a coming-soon toast;
    ///   • "กระเป๋า" adds a twin of itself retargeted to the character screen
    ///     (ic_character), shifting the squares on its left 100 px further left.
    /// </summary>
    [RequireComponent(typeof(Button))]
    public class HudMenuButton : MonoBehaviour
    {
        private const string CharacterName = "Menu_ตัวละคร";
        private const float SquareSpacing = 100f;

        [SerializeField]
        [Tooltip("If set, the button opens this bag screen instead of the coming-soon toast")]
        private InventoryPanel inventory;
        [SerializeField] private string screenName = "Menu";

        private void Awake()
        {
            GetComponent<Button>().onClick.AddListener(() =>
            {
                // The name is read at click time, not in Awake, so the renamed twin routes to the
                // character screen. Name matches win over the bag screen.
                if (gameObject.name.Contains("ตัวละคร")) CharacterPanel.Toggle();
                else if (gameObject.name.Contains("เมนู")) GameMenuPanel.Toggle();
                else if (gameObject.name.Contains("ภารกิจ")) QuestPanel.Toggle();
                else if (gameObject.name.Contains("กาชา")) GachaPanel.Toggle();
                else if (inventory != null) inventory.Toggle();
                else GameMessages.Post(SceneTextLocalizer.Translate(screenName) + Loc.T(" — เร็วๆ นี้", " — coming soon"));
            });
        }

        // The shared prefab has no per-shortcut knowledge, so the bag square
        // adds the character twin beside itself.
        private void Start()
        {
            if (!gameObject.name.Contains("กระเป๋า")) return;
            // Stops a runtime copy of the bag square from adding a twin of its own.
            if (gameObject.name.Contains("(Clone)")) return;
            Transform bar = transform.parent;
            // An existing twin under this bar means nothing is shifted or added a second time.
            if (bar == null || bar.Find(CharacterName) != null) return;

            RectTransform mine = (RectTransform)transform;
            foreach (HudMenuButton sibling in bar.GetComponentsInChildren<HudMenuButton>(true))
            {
                RectTransform t = (RectTransform)sibling.transform;
                // The 1 px tolerance leaves squares level with this one in place. Only squares
                // strictly to its left move, which frees a slot for the twin.
                if (sibling != this && t.anchoredPosition.x < mine.anchoredPosition.x - 1f)
                    t.anchoredPosition += new Vector2(-SquareSpacing, 0f);
            }

            // The clone carries its own HudMenuButton, and that component's Awake wires the
            // clone's click. The clone gets a new name, so its Start returns at the bag check.
            GameObject twin = Instantiate(gameObject, bar, false);
            twin.name = CharacterName;
            // This index places the twin just before the bag square in sibling order.
            twin.transform.SetSiblingIndex(transform.GetSiblingIndex());
            ((RectTransform)twin.transform).anchoredPosition = mine.anchoredPosition + new Vector2(-SquareSpacing, 0f);

            Sprite character = Resources.Load<Sprite>("UI/Gear/ic_character");
            Image icon = twin.GetComponent<Image>();
            if (character != null && icon != null)
                icon.sprite = character;

            // Generic over whatever Text labels the clone carries.
            foreach (Text t in twin.GetComponentsInChildren<Text>(true))
                t.text = "ตัวละคร";
        }
    }
}
