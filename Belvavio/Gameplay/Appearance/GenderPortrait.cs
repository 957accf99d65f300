/*
 * Replaces the attached Image's sprite with maleSprite when the current save's gender is "male".
 * It checks on every enable and once more at Start.
 */
using UnityEngine;
using UnityEngine.UI;
using Belvavio.Gameplay.Save;

namespace Belvavio.Gameplay.Appearance
{
    /// <summary>
    /// Swaps a portrait image to its male sprite when the save says the player is
    /// male.
    /// </summary>
    [RequireComponent(typeof(Image))]
    public class GenderPortrait : MonoBehaviour
    {
        [SerializeField]
        private Sprite maleSprite;

        private void OnEnable()
        {
            this.Apply();
        }

        private void Start()
        {
            this.Apply();
        }

        /// <summary>
        /// This never puts the original sprite back. With no male sprite, no session or save data,
        /// or any other gender, the Image is left unchanged.
        /// </summary>
        private void Apply()
        {
            if (this.maleSprite == null)
            {
                return;
            }
            var session = SaveSession.Instance;
            var data = session != null ? session.Data : null;
            if (data == null || data.gender != "male")
            {
                return;
            }
            var image = base.GetComponent<Image>();
            if (image.sprite != this.maleSprite)
            {
                image.sprite = this.maleSprite;
            }
        }
    }
}
