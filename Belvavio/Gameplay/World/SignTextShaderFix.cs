/*
 * Sets the material of the configured font to the configured shader, in edit mode as well. It
 * reapplies on enable, on start and on Configure, and does nothing until both fields are set.
 */
using UnityEngine;

namespace Belvavio.Gameplay.World
{
    /// <summary>Keeps the font material of sign text on the configured shader.</summary>
    [ExecuteAlways]
    public sealed class SignTextShaderFix : MonoBehaviour
    {
        [SerializeField] Font font;
        [SerializeField] Shader shader;

        void OnEnable() => Apply();

        void Start() => Apply();

        public void Configure(Font f, Shader s) { font = f; shader = s; Apply(); }

        public void Apply()
        {
            if (font == null || shader == null) return;
            var m = font.material;
            // Assigns only when the shader differs.
            if (m != null && m.shader != shader) m.shader = shader;
        }
    }
}
