// The example game's objects that use the game-side libraries (Live2D Cubism, Spine, Anima2D).
// They stand apart so that a library is loaded only when a scene first uses it.
using Anima2D;
using Live2D.Cubism.Core;
using Live2D.Cubism.Rendering;
using Spine.Unity;
using UnityEngine;

namespace Example
{
    public static class GameLibraries
    {
        /// <summary>A Live2D model whose renderer draws the texture.</summary>
        public static void AddCubismModel(GameObject gameObject, Texture2D texture)
        {
            gameObject.AddComponent<CubismRenderer>().MainTexture = texture;
            gameObject.AddComponent<CubismRenderController>();
            gameObject.AddComponent<CubismModel>();
        }

        public static Texture CubismDrawnTexture(GameObject gameObject)
        {
            return gameObject.GetComponent<CubismRenderer>().GetDrawnTexture();
        }

        /// <summary>A Spine UI graphic whose atlas material holds the texture.</summary>
        public static void AddSkeletonGraphic(GameObject gameObject, Texture2D texture)
        {
            Material material = new Material(Shader.Find("Spine/SkeletonGraphic")) { name = texture.name + "_Material" };
            material.mainTexture = texture;
            SpineAtlasAsset atlas = new SpineAtlasAsset { name = texture.name + "_Atlas", materials = new[] { material } };
            gameObject.AddComponent<SkeletonGraphic>().SkeletonDataAsset = new SkeletonDataAsset { atlasAssets = new AtlasAssetBase[] { atlas } };
        }

        /// <summary>An Anima2D sprite mesh drawn through the object's MeshRenderer.</summary>
        public static void AddSpriteMeshInstance(GameObject gameObject, Sprite sprite)
        {
            gameObject.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = sprite.name };
            gameObject.AddComponent<SpriteMeshInstance>().spriteMesh = new SpriteMesh { sprite = sprite };
        }
    }
}
