// Stand-in for the Live2D Cubism SDK for Unity (no game here carries it): a model, its drawables
// and renderers, and the controller that refreshes them. A CubismRenderer draws the texture its
// MainTexture property gives when it is applied: when MainTexture is set, when the renderer is
// enabled, and when the model's CubismRenderController runs its LateUpdate.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Live2D.Cubism.Core
{
    public class CubismDrawable : MonoBehaviour
    {
        public int TextureIndex { get; set; }
    }

    public class CubismModel : MonoBehaviour
    {
        private CubismDrawable[] drawables;

        public CubismDrawable[] Drawables
        {
            get { return drawables; }
            // Patched with Harmony by plug-ins, so it is kept from inlining.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { drawables = value; }
        }

        private void OnEnable()
        {
            Drawables = GetComponentsInChildren<CubismDrawable>(true);
        }
    }
}

namespace Live2D.Cubism.Rendering
{
    [RequireComponent(typeof(MeshRenderer))]
    public class CubismRenderer : MonoBehaviour
    {
        private Texture2D mainTexture;
        private Texture drawn;

        public Texture2D MainTexture
        {
            // Both accessors are patched with Harmony by plug-ins, so they are kept from inlining.
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return mainTexture; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                mainTexture = value;
                ApplyMainTexture();
            }
        }

        /// <summary>Host side only (the SDK has no such call): MainTexture as it was read when last applied.</summary>
        public Texture GetDrawnTexture()
        {
            return drawn;
        }

        public void ApplyMainTexture()
        {
            drawn = MainTexture;
        }

        private void OnEnable()
        {
            ApplyMainTexture();
        }
    }

    public class CubismRenderController : MonoBehaviour
    {
        private void LateUpdate()
        {
            foreach (CubismRenderer renderer in GetComponentsInChildren<CubismRenderer>(false)) renderer.ApplyMainTexture();
        }
    }
}
