// Stand-in for Anima2D (compiled into the game's Assembly-CSharp; no game here carries it): a
// SpriteMeshInstance draws its sprite mesh's texture through the renderer on its object, putting
// the texture into that renderer's material whenever it updates its mesh.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Anima2D
{
    public class SpriteMesh : Object
    {
        public Sprite sprite { get; set; }
    }

    public class SpriteMeshInstance : MonoBehaviour
    {
        private SpriteMesh mesh;

        public SpriteMesh spriteMesh
        {
            get { return mesh; }
            set
            {
                mesh = value;
                UpdateCurrentMesh();
            }
        }

        public Texture2D spriteTexture
        {
            get { return mesh?.sprite?.texture; }
        }

        private Renderer cachedRenderer
        {
            get { return GetComponent<Renderer>(); }
        }

        // Patched with Harmony by plug-ins, so it is kept from inlining.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void UpdateCurrentMesh()
        {
            Material material = cachedRenderer?.sharedMaterial;
            if (material != null) material.mainTexture = spriteTexture;
        }
    }
}
