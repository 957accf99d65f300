using UnityEngine;
using Belvavio.Core.Combat;

namespace Belvavio.UI.HUD
{
    /// <summary>
    /// One shared palette for the active-game HUD. Colours are written as
    /// 0xRRGGBB hex and turned into Unity Colors as they are.
    /// </summary>
    public static class HudTheme
    {
        // Paper / ink — the light theme.
        public static readonly Color Cream      = Hex(0xFBF3E2);   // HUD card top
        public static readonly Color Parchment  = Hex(0xE8D6B3);   // HUD card bottom, tooltips
        public static readonly Color Gold       = Hex(0xC9973F);   // sheen / accent line
        public static readonly Color GoldLight  = Hex(0xE0B65A);   // HUD card sheen
        public static readonly Color GoldShadow = Hex(0xA97A35);   // HUD card drop line
        public static readonly Color Ink        = Hex(0x4A3424);   // labels over paper
        public static readonly Color InkSoft    = Hex(0x6B5038);

        // List cards/buttons run earthy brown + cream paper + one badge colour.
        public static readonly Color Ember      = Hex(0xC8541F);   // CTA buttons (ยืนยัน), title badge strokes
        public static readonly Color Hp         = Hex(0x5E9E3C);   // HP bar fill (green)
        public static readonly Color HpLow      = Hex(0xB83A2E);   // HP bar fill below 25%
        public static readonly Color Exp        = Hex(0x4F86C6);   // EXP bar fill (blue)
        public static readonly Color Energy     = Hex(0xE0A93B);   // EP bar fill (gold)
        public static readonly Color Bond       = Hex(0xD96C8A);   // bond bar fill (pink)
        public static readonly Color Label      = Hex(0x8A6223);   // dim sub-label / unselected pill segment
        public static readonly Color TextLight  = Hex(0xFFF6E4);   // text on dark ink pill/badge
        public static readonly Color Locked     = Hex(0xB5A584);   // greyed text/button disabled by an insufficient balance
        /// <summary>
        /// Written as floats because it carries its own alpha of 0.62 for dimming what lies
        /// beneath.
        /// </summary>
        public static readonly Color Overlay    = new Color(0.29f, 0.20f, 0.14f, 0.62f);

        public static Color ElementColor(Element e)
        {
            switch (e)
            {
                case Element.Fire:  return Hex(0xE06A2C);
                case Element.Water: return Hex(0x2F6FA8);
                case Element.Wind:  return Hex(0x4E8F6E);
                case Element.Earth: return Hex(0x8A6223);
                // Flora and any other element share this purple, unlike the icon set, which gives
                // Flora its own slot.
                default:            return Hex(0x7A5BA8);
            }
        }

        public static Color ElementTint(Element e)
        {
            switch (e)
            {
                case Element.Fire:  return Hex(0xFBE3CB);
                case Element.Water: return Hex(0xDCEAF6);
                case Element.Wind:  return Hex(0xDDEFE3);
                case Element.Earth: return Hex(0xEFE0C6);
                // Same default rule as ElementColor, so Flora shares this tint.
                default:            return Hex(0xE9E0F2);
            }
        }

        /// <summary>
        /// hp01 is a 0–1 fraction. Below 0.25 it uses HpLow, and exactly 0.25 still uses Hp.
        /// </summary>
        public static Color HpColor(float hp01)
        {
            return hp01 < 0.25f ? HpLow : Hp;
        }

        /// <summary>
        /// Only the low 24 bits are read, and alpha is passed separately. For example, 0xC9973F
        /// gives 201/255, 151/255 and 63/255, about (0.788, 0.592, 0.247).
        /// </summary>
        public static Color Hex(int rgb, float a = 1f)
        {
            return new Color(((rgb >> 16) & 0xFF) / 255f,
                             ((rgb >> 8) & 0xFF) / 255f,
                             (rgb & 0xFF) / 255f, a);
        }
    }
}
