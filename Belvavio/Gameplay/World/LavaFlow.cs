using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>
    /// Slow droplets of emission sliding across the lava pool. The material's tint
    /// already does the slow brightening and dimming on its own, so this only adds
    /// the motion.
    /// </summary>
    public sealed class LavaFlow : MonoBehaviour
    {
        [SerializeField] Vector2 speed = new Vector2(0.012f, 0.007f);
        [SerializeField] float tiling = 1f;

        Material mat;
        Vector2 offset;

        void Awake()
        {
            var r = GetComponent<Renderer>();
            if (r != null)
            {
                // Renderer.material makes this pool its own copy, so other lava using the asset is
                // not scrolled. The copy is destroyed in OnDestroy.
                mat = r.material;
                mat.mainTextureScale = new Vector2(tiling, tiling);
            }
            // A random start keeps several pools from moving in step.
            offset = new Vector2(Random.value, Random.value);
        }

        void Update()
        {
            if (mat == null) return;
            offset += speed * Time.deltaTime;
            // Adds a sideways sway of 0.03 UV with a period of about 16 seconds on top of the
            // steady drift.
            mat.mainTextureOffset = new Vector2(offset.x + 0.03f * Mathf.Sin(Time.time * 0.4f),
                                                offset.y);
        }

        void OnDestroy() { if (mat != null) Destroy(mat); }
    }
}
