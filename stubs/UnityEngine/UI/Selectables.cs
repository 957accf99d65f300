// Stand-in for UnityEngine.UI's Selectable, Button, Toggle, InputField and ScrollRect (Unity is not available here): plain state; their events really fire.
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor;
        public Color highlightedColor;
        public Color pressedColor;
        public Color selectedColor;
        public Color disabledColor;
        public float colorMultiplier;
        public float fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color(1f, 1f, 1f, 1f),
            highlightedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            pressedColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 1f),
            selectedColor = new Color(245f / 255f, 245f / 255f, 245f / 255f, 1f),
            disabledColor = new Color(200f / 255f, 200f / 255f, 200f / 255f, 128f / 255f),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
    }

    public class Button : Selectable
    {
        /// <summary>
        /// Nothing in this stub invokes onClick on a pointer click or submit, unlike Unity's
        /// Button; its listeners run only when onClick.Invoke is called directly.
        /// </summary>
        [Serializable] public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }

        bool m_IsOn;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (notify) onValueChanged.Invoke(m_IsOn);
        }
    }

    public class InputField : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        string m_Text = string.Empty;
        int m_CharacterLimit;
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text { get => m_Text; set => SetText(value, true); }
        public int characterLimit
        {
            get => m_CharacterLimit;
            set { m_CharacterLimit = Math.Max(0, value); SetText(m_Text, true); }
        }
        public bool isFocused { get; private set; }

        /// <summary>
        /// Here isFocused turns true as soon as this is called, while Unity's InputField gains
        /// focus only on its next update after the call.
        /// </summary>
        public void ActivateInputField() => isFocused = true;

        void SetText(string value, bool notify)
        {
            value ??= string.Empty;
            if (m_CharacterLimit > 0 && value.Length > m_CharacterLimit) value = value.Substring(0, m_CharacterLimit);
            if (m_Text == value) return;
            m_Text = value;
            if (notify) onValueChanged.Invoke(m_Text);
        }
    }

    public class ScrollRect : UIBehaviour
    {
        public float verticalNormalizedPosition { get; set; } = 1f;
    }
}
