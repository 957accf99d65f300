/*
 * Maps an Element to one of six sprites set in the Inspector. Fire, Water, Wind and Earth return
 * their own field, and any unlisted element returns other.
 */
using UnityEngine;
using Belvavio.Core.Combat;

namespace Belvavio.UI.HUD
{
    /// <summary>One icon per element, set in the Inspector.</summary>
    [System.Serializable]
    public class ElementIconSet
    {
        public Sprite fire;
        public Sprite water;
        public Sprite wind;
        public Sprite earth;
        public Sprite flora;
        public Sprite other;

        public Sprite For(Element e)
        {
            switch (e)
            {
                case Element.Fire:  return fire;
                case Element.Water: return water;
                case Element.Wind:  return wind;
                case Element.Earth: return earth;
                // Only Flora falls back to other, and only when its own sprite is unset; the other
                // cases return their field even when it is null.
                case Element.Flora: return flora != null ? flora : other;
                default:            return other;
            }
        }
    }
}
