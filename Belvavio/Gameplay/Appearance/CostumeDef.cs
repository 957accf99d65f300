/*
 * Data asset describing one costume: the model to spawn, the offset and scale that bring its
 * height in line with other costumes, an optional animator controller, which Tamer gender may wear
 * it, and whether the player owns it from the start.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Appearance
{
    [CreateAssetMenu(menuName = "Belvavio/Costume", fileName = "Costume_")]
    public class CostumeDef : ScriptableObject
    {
        [Tooltip("Stable id stored in the save file, e.g. adventurer, swimsuit_summer")]
        public string id = "adventurer";
        public string displayName = "Adventurer";
        [Tooltip("Model prefab or FBX with a humanoid Avatar")]
        public GameObject modelPrefab;
        [Tooltip("Vertical offset (metres, after scale) so the feet touch the ground")]
        public float yOffset = 0f;
        [Tooltip("Uniform scale applied to the model so every costume ends up the same height")]
        public float scale = 1f;
        [Tooltip("Own Animator Controller (needs a Speed float; Dance trigger optional). Empty = the shared Tamer controller")]
        public RuntimeAnimatorController controllerOverride;
        /// <summary>
        /// Read by CostumeCatalog.Fits. Empty or "any" fits both genders, "male" fits only male
        /// Tamers, and "female" fits all others.
        /// </summary>
        [Tooltip("female / male / any: which Tamer may wear this costume")]
        public string gender = "any";
        [Tooltip("Owned from the start (no gacha needed)")]
        public bool ownedByDefault = false;
        [Tooltip("Shown in the wardrobe / gacha pool: N, R, SR, SSR")]
        public string rarity = "N";
    }
}
