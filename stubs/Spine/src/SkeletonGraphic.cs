// Stand-in for spine-unity (the Spine runtime for Unity; no game here carries it): a skeleton data
// asset with its atlas assets and their materials, and the UI graphics that draw them. A
// SkeletonGraphic draws its OverrideTexture when one is set, else its atlas material's texture,
// and rebuilds every frame as the runtime does. The interop form (IL2CPP) exposes the fields as
// properties holding interop arrays, as interop assemblies do.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;
#if IL2CPP
using Il2CppInterop.Runtime.InteropTypes.Arrays;
#endif

namespace Spine.Unity
{
    public abstract class AtlasAssetBase : Object
    {
        public abstract Material[] Materials { get; }
    }

    public class SpineAtlasAsset : AtlasAssetBase
    {
#if IL2CPP
        public Il2CppReferenceArray<Material> materials { get; set; }
#else
        public Material[] materials;
#endif

        public override Material[] Materials
        {
            get { return materials; }
        }
    }

    public class SkeletonDataAsset : Object
    {
#if IL2CPP
        public Il2CppReferenceArray<AtlasAssetBase> atlasAssets { get; set; }
#else
        public AtlasAssetBase[] atlasAssets;
#endif
    }

    public class SkeletonGraphic : Graphic
    {
        private Texture overrideTexture;

        public SkeletonDataAsset SkeletonDataAsset { get; set; }

        public Texture OverrideTexture
        {
            get { return overrideTexture; }
            set
            {
                overrideTexture = value;
                SetAllDirty();
            }
        }

        public override Texture mainTexture
        {
            get
            {
                if (overrideTexture != null) return overrideTexture;
                Material[] materials = SkeletonDataAsset?.atlasAssets?[0].Materials;
                return materials != null && materials.Length > 0 ? materials[0].mainTexture : null;
            }
        }

        private void LateUpdate()
        {
            SetAllDirty();
        }
    }

    public class SkeletonSubmeshGraphic : Graphic
    {
    }
}
