/*
 * ScriptableObject grouping the game's music clips. It is loaded once from a Resources asset named
 * MusicLibrary and cached in a static field.
 */
using UnityEngine;

namespace Belvavio.Gameplay.Audio
{
    /// <summary>
    /// The project's music slots in one place, loaded from Resources ("MusicLibrary").
    /// </summary>
    [CreateAssetMenu(menuName = "Belvavio/Music Library")]
    public sealed class MusicLibrary : ScriptableObject
    {
        public AudioClip titleTheme;
        public AudioClip loading;
        public AudioClip capitalDay;
        public AudioClip capitalNight;
        public AudioClip wildFields;
        [Tooltip("Forest of Secrets (falls back to wildFields while empty)")]
        public AudioClip secretForest;
        public AudioClip secretForestNight;

        static MusicLibrary cached;
        /// <summary>
        /// If the load finds nothing, cached stays null, so later calls try Resources.Load again.
        /// </summary>
        public static MusicLibrary Get() =>
            cached ? cached : (cached = Resources.Load<MusicLibrary>("MusicLibrary"));
    }
}
