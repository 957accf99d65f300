/*
 * Holds the material set that effects are drawn with, loaded lazily from a single asset. Instance
 * tries Resources.Load at most once per session and caches the result, null included. IsComplete
 * is the check VfxHub uses before creating itself or spawning anything.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Vfx
{
    /// <summary>
    /// The shared materials every effect in the game is built with, additive and
    /// alpha blended; the particle tint carries the color.
    ///
    /// It is loaded with Resources.Load from "VfxLibrary" the first time it is
    /// asked for.
    /// </summary>
    public sealed class VfxLibrary : ScriptableObject
    {
        [Header("Additive")]
        public Material glow;
        [Header("Additive")]
        public Material ring;
        [Header("Additive")]
        public Material star;
        [Header("Additive")]
        public Material plus;
        [Header("Additive")]
        public Material arrow;
        [Header("Additive")]
        public Material rune;
        [Header("Additive")]
        public Material beam;
        [Header("Additive")]
        public Material shield;
        [Header("Additive")]
        public Material slash;
        [Header("Additive")]
        public Material swirl;
        [Header("Additive")]
        public Material crack;
        [Header("Alpha blended")]
        public Material smoke;
        [Header("Alpha blended")]
        public Material petal;
        [Header("Alpha blended")]
        public Material leaf;
        [Header("Alpha blended")]
        public Material drop;
        [Header("Alpha blended")]
        public Material rock;
        [Header("Alpha blended")]
        public Material dustRing;

        private static VfxLibrary instance;
        /// <summary>
        /// Set before the load so a missing asset is not searched for again on every access.
        /// </summary>
        private static bool tried;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Cleared at the start of each play session so a session entered without a domain
            // reload loads the asset again.
            instance = null;
            tried = false;
        }

        public static VfxLibrary Instance
        {
            get
            {
                if (instance == null && !tried)
                {
                    tried = true;
                    instance = Resources.Load<VfxLibrary>("VfxLibrary");
                }
                return instance;
            }
        }

        /// <summary>
        /// All 17 materials must be assigned; a single missing one makes the hub refuse to boot or
        /// spawn.
        /// </summary>
        public bool IsComplete => glow != null && ring != null && star != null
            && plus != null && arrow != null && rune != null && beam != null
            && shield != null && slash != null && swirl != null && crack != null
            && smoke != null && petal != null && leaf != null && drop != null
            && rock != null && dustRing != null;
    }
}
