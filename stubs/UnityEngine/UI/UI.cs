// Stand-in for Unity's uGUI (UnityEngine.UI) and CanvasRenderer: there is no Unity engine here.
// A Graphic marked dirty is rebuilt when the canvases render: it hands its material and
// mainTexture to its CanvasRenderer, which draws whatever texture it was last given.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public sealed class CanvasRenderer : Component
    {
        private Texture texture;
        private readonly List<Material> materials = new List<Material>();

        // Patched with Harmony by plug-ins, so it is kept from inlining.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTexture(Texture texture)
        {
            this.texture = texture;
        }

        public void SetMaterial(Material material, int index)
        {
            while (materials.Count <= index) materials.Add(null);
            materials[index] = material;
        }

        public Material GetMaterial(int index)
        {
            return index < materials.Count ? materials[index] : null;
        }

        /// <summary>Host side only (Unity has no such call): the texture this renderer draws.</summary>
        public Texture GetDrawnTexture()
        {
            return texture;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(CanvasRenderer))]
    public class Graphic : Behaviour
    {
        private static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        private Material graphicMaterial;

        static Graphic()
        {
            Canvas.willRenderCanvases += Rebuild;
        }

        public Graphic()
        {
            dirty.Add(this);
        }

        public CanvasRenderer canvasRenderer
        {
            get { return GetComponent<CanvasRenderer>(); }
        }

        public virtual Material material
        {
            get { return graphicMaterial; }
            set
            {
                graphicMaterial = value;
                SetAllDirty();
            }
        }

        public virtual Texture mainTexture
        {
            get { return material?.mainTexture; }
        }

        public void SetAllDirty()
        {
            dirty.Add(this);
        }

        private static void Rebuild()
        {
            foreach (Graphic graphic in dirty.ToArray())
            {
                dirty.Remove(graphic);
                if (graphic == null || graphic.canvasRenderer == null) continue;
                graphic.canvasRenderer.SetMaterial(graphic.material, 0);
                graphic.canvasRenderer.SetTexture(graphic.mainTexture);
            }
        }
    }

    public class Selectable : Behaviour
    {
    }

    public class Image : Graphic
    {
        private Sprite sprite_;
        private Sprite overrideSprite_;

        public Sprite sprite
        {
            get { return sprite_; }
            // Setters are patched with Harmony by plug-ins, so they are kept from inlining.
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                sprite_ = value;
                SetAllDirty();
            }
        }

        /// <summary>Drawn instead of sprite while set.</summary>
        public Sprite overrideSprite
        {
            get { return overrideSprite_ ?? sprite_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                overrideSprite_ = value;
                SetAllDirty();
            }
        }

        public override Texture mainTexture
        {
            get { return overrideSprite != null ? overrideSprite.texture : base.mainTexture; }
        }
    }

    public class RawImage : Graphic
    {
        private Texture texture_;

        public Texture texture
        {
            get { return texture_; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                texture_ = value;
                SetAllDirty();
            }
        }

        public override Texture mainTexture
        {
            get { return texture_; }
        }
    }
}
