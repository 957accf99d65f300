using Belvavio.Core.World;
using Belvavio.Gameplay.World;
using UnityEngine;
using UnityEngine.UI;

namespace Belvavio.UI.HUD
{
    /// The clock in the overworld corner - time and what the weather is doing.
    public class ClockChip : MonoBehaviour
    {
        [SerializeField] private Image icon;
        [SerializeField] private Text timeText;
        [SerializeField] private Text weatherText;
        [SerializeField] private Sprite sunIcon;     // optional - left empty, the palette badge is the icon
        [SerializeField] private Sprite moonIcon;

        string lastTime;
        /// <summary>
        /// A -1 sentinel so the first Update writes the weather label; this holds only while no
        /// Weather member has the value -1.
        /// </summary>
        Weather lastWeather = (Weather)(-1);

        void Awake()
        {
            // Loc.Changed is static, so the handler must come off in OnDestroy or the event keeps
            // calling into a destroyed chip.
            Loc.Changed += OnLanguageChanged;
        }

        void OnDestroy()
        {
            Loc.Changed -= OnLanguageChanged;
        }

        // the next Update writes both labels again in the new language
        void OnLanguageChanged()
        {
            lastTime = null;
            lastWeather = (Weather)(-1);
        }

        void Update()
        {
            WorldClock c = WorldClock.Instance;
            if (c == null) return;

            string t = WorldTime.Format(c.Hours);
            // The label, the icon and the tint are only touched when the formatted time text
            // changes. A daylight crossing therefore shows up on the next changed time string.
            if (t != lastTime)
            {
                lastTime = t;
                if (timeText != null) timeText.text = t + "  " + WorldTime.ThaiName(c.Phase);
                // Below 0.35 daylight counts as night, which selects the moon sprite and a cool
                // blue tint.
                bool night = c.Daylight < 0.35f;
                if (icon != null)
                {
                    Sprite deco = night ? moonIcon : sunIcon;
                    if (deco != null) icon.sprite = deco;      // else keep the badge the clock set
                    icon.color = night ? new Color(0.78f, 0.82f, 1f) : Color.white;
                }
            }

            WeatherSystem w = WeatherSystem.Instance;
            if (w != null && w.Current != lastWeather)
            {
                lastWeather = w.Current;
                if (weatherText != null) weatherText.text = WorldTime.ThaiName(lastWeather);
            }
        }
    }
}
