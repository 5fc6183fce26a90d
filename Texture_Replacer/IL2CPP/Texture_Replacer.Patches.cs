/*
 * Harmony patch handlers that watch Unity calls which load, assign or read textures, sprites and
 * materials. They either swap in a replacement from originalToNewTextureMap, queue a TextureInfo
 * for the pending-processing queue, or fall back to asking for a scene scan. Most handlers return
 * first when bOnDumping or isInsideGetReadable is set, and some also check their own isInside…
 * re-entrancy flag. Material-based hooks funnel into Animation_Play_Patches.ProcessMaterial, which
 * turns every texture property of a material into a queued TextureInfo. TextureInfo's component
 * setters fill in an original texture name from whichever attached component has one. Crc32 is a
 * standalone table-driven checksum.
 */
using BepInEx;
using System;
using System.IO;
using System.Collections.Concurrent;
using BepInEx.Logging;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using HarmonyLib;
using System.Reflection;

using Animation = UnityEngine.Animation;
using Animator = UnityEngine.Animator;
using Object = UnityEngine.Object;
using File = System.IO.File;
using Component = UnityEngine.Component;
using Resources = UnityEngine.Resources;
using Sprite = UnityEngine.Sprite;

namespace Texture_Replacer
{
    public partial class Texture_Replacer : MonoBehaviour
    {
        public partial class TextureInfo
        {
            /// <summary>
            /// Assigning a renderer also tries to derive the original texture name. In object
            /// initializers it runs before later properties such as PropertyName are set.
            /// </summary>
            public Renderer Renderer
            {
                get { return _renderer; }
                set {
                    _renderer = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            /// <summary>
            /// Like the other component setters, assigning this tries to fill in the original
            /// texture name from the first named component.
            /// </summary>
            public Component RawImageComponent
            {
                get { return _rawImageComponent; }
                set {
                    _rawImageComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component ImageComponent
            {
                get { return _imageComponent; }
                set {
                    _imageComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component CanvasRendererComponent
            {
                get { return _canvasRendererComponent; }
                set {
                    _canvasRendererComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            /// <summary>
            /// Unlike its sibling setters, this one does not call UpdateOriginalTextureNameIfEmpty,
            /// so assigning a Cubism model never sets a name by itself.
            /// </summary>
            public Component CubismModelComponent
            {
                get { return _cubismModelComponent; }
                set {
                    _cubismModelComponent = value;
                }
            }

            public Component CubismRendererComponent
            {
                get { return _cubismRendererComponent; }
                set {
                    _cubismRendererComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component Anima2DComponent
            {
                get { return _anima2DComponent; }
                set {
                    _anima2DComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component SkeletonGraphicComponent
            {
                get { return _skeletonGraphicComponent; }
                set {
                    _skeletonGraphicComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            /// <summary>
            /// Runs only while no original name is stored, and picks the first component with a
            /// non-empty name in a fixed order. That order is Renderer, then Cubism renderer,
            /// Anima2D, RawImage, Image, CanvasRenderer and SkeletonGraphic. For example, with no
            /// Renderer and an ImageComponent named "Btn", the candidate becomes
            /// toValidFilename("Btn").
            /// </summary>
            private void UpdateOriginalTextureNameIfEmpty()
            {
                if (string.IsNullOrEmpty(_originalTextureName))
                {
                    String candidateName = null;
                    if (_renderer != null && !string.IsNullOrEmpty(_renderer.name))
                    {
                        candidateName = _renderer.name;
                    }
                    else if (_renderer is SpriteRenderer spriteRenderer && !string.IsNullOrEmpty(spriteRenderer.name))
                    {
                        candidateName = spriteRenderer.name;
                    }
                    else if (CubismRendererComponent != null && !string.IsNullOrEmpty(CubismRendererComponent.name))
                    {
                        candidateName = CubismRendererComponent.name;
                    }
                    else if (Anima2DComponent != null && !string.IsNullOrEmpty(Anima2DComponent.name))
                    {
                        candidateName = Anima2DComponent.name;
                    }
                    else if (RawImageComponent != null && !string.IsNullOrEmpty(RawImageComponent.name))
                    {
                        candidateName = RawImageComponent.name;
                    }
                    else if (ImageComponent != null && !string.IsNullOrEmpty(ImageComponent.name))
                    {
                        candidateName = ImageComponent.name;
                    }
                    else if (CanvasRendererComponent != null && !string.IsNullOrEmpty(CanvasRendererComponent.name))
                    {
                        candidateName = CanvasRendererComponent.name;
                    }
                    else if (SkeletonGraphicComponent != null && !string.IsNullOrEmpty(SkeletonGraphicComponent.name))
                    {
                        candidateName = SkeletonGraphicComponent.name;
                    }

                    // The name is made filename-safe before the empty check. A name that comes out
                    // empty or null leaves the field unset, so the next setter call tries again.
                    candidateName = candidateName == null ? null : toValidFilename(candidateName);

                    // Only a non-empty result is stored, so later setter calls can still supply a
                    // name when this one found none.
                    if (!string.IsNullOrEmpty(candidateName))
                    {
                        _originalTextureName = candidateName;
                        // The texture's own Unity name is written only when it has none, so a
                        // texture that already carries a name keeps it.
                        if (string.IsNullOrEmpty(OriginalTexture.name))
                        {
                            OriginalTexture.name = candidateName;
                        }
                    }
                }
            }

            /// <summary>
            /// Uses Unity's overloaded null check on the Texture, so a texture that has been
            /// destroyed also makes this return false.
            /// </summary>
            public bool TryGetOriginalTexture(out Texture texture)
            {
                texture = OriginalTexture;
                return texture != null;
            }
        }

        /// <summary>
        /// Table-driven CRC-32: a 256-entry lookup table is built once in the static constructor,
        /// then Compute consumes one byte per table lookup.
        /// </summary>
        internal static class Crc32
        {
            private static readonly uint[] table;

            static Crc32()
            {
                // The standard reflected CRC-32 polynomial, which is why the bit loop shifts right
                // and tests the low bit.
                uint polynomial = 0xedb88320;
                table = new uint[256];
                // Each table entry is the CRC remainder of the single byte n after eight bit
                // steps. This lets Compute handle a whole byte with one lookup instead of eight
                // shifts.
                for (uint n = 0; n < 256; ++n)
                {
                    uint c = n;
                    for (int k = 0; k < 8; ++k)
                    {
                        // Low bit set means the polynomial divides in at this step: shift right
                        // and XOR it in. Otherwise just shift.
                        if (c % 2 == 1)
                            c = (c >> 1) ^ polynomial;
                        else
                            c >>= 1;
                    }
                    table[n] = c;
                }
            }

            /// <summary>
            /// A null array throws on the foreach. An empty array skips the loop and returns
            /// ~0xffffffff, which is 0.
            /// </summary>
            public static uint Compute(byte[] bytes)
            {
                uint crc = 0xffffffff;
                foreach (byte b in bytes)
                {
                    // The low byte of the running CRC is XORed with the input byte to choose a
                    // table entry. The remaining 24 bits shift down and are XORed with that entry.
                    crc = (crc >> 8) ^ table[(crc & 0xff) ^ b];
                }
                // The final inversion pairs with the all-ones start value; both are part of the
                // standard CRC-32 definition.
                return ~crc;
            }
        }

        /// <summary>
        /// Postfixes for texture-loading and object-loading calls. They queue any Texture or
        /// Texture2D they see, and ObjectPostfix also expands materials into their textures.
        /// </summary>
        public static class TextureLoading_Patches
        {
            /// <summary>
            /// The instance is typed as object so one postfix can serve several hooked methods.
            /// Anything that is not a Texture is ignored.
            /// </summary>
            public static void Postfix(object __instance)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;
                var texture = __instance as Texture;

                if (texture != null)
                {
                    loader.log(LogLevel.Info, "TextureLoading_Patches Postfix " + texture.name);
                    QueueTextureForProcessing(texture);
                }
            }

            /// <summary>
            /// A Texture2D result is queued and the method returns. A Material result has its
            /// texture properties queued with no renderer attached, so no component name is
            /// available for it.
            /// </summary>
            public static void ObjectPostfix(object __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                var texture2D = __result as Texture2D;
                if (texture2D != null)
                {
                    QueueTextureForProcessing(texture2D);
                    return;
                }

                var material = __result as Material;
                if (material != null)
                {
                    Animation_Play_Patches.ProcessMaterial(material, null);
                }
            }

            /// <summary>
            /// Does not queue the loaded texture itself. A Texture2D result only triggers
            /// request_sceneScan(true), and any other result type is ignored.
            /// </summary>
            public static void ResourcesLoad_Postfix(object __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__result == null || !(__result is Texture2D))
                    return;

                loader.log(LogLevel.Info, $"ResourcesLoad_Postfix {__result}");
                request_sceneScan(true);
            }

            /// <summary>
            /// Handles results returned as managed arrays. Non-Texture2D elements are skipped, and
            /// a null array returns before the loop.
            /// </summary>
            public static void ObjectArrayPostfix(UnityEngine.Object[] __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__result == null)
                    return;

                foreach (var item in __result)
                {
                    var texture2D = item as Texture2D;
                    if (texture2D != null)
                        QueueTextureForProcessing(texture2D);
                }
            }

            /// <summary>
            /// Handles results that arrive as an IL2CPP reference array. If the object is not an
            /// Il2CppReferenceArray of UnityEngine.Object, the cast yields null and nothing is
            /// queued.
            /// </summary>
            public static void Il2CppObjectArrayPostfix(object __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__result == null)
                    return;

                var il2cppArray = __result as Il2CppReferenceArray<UnityEngine.Object>;
                if (il2cppArray != null)
                {
                    foreach (var item in il2cppArray)
                    {
                        var texture2D = item as Texture2D;
                        if (texture2D != null)
                            QueueTextureForProcessing(texture2D);
                    }
                }
            }
        }

        public class Renderer_get_material_Patch
        {
            // Called after Renderer.material is retrieved
            [HarmonyPostfix]
            public static void Postfix(Renderer __instance, UnityEngine.Material __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                // The log line uses ?. because it runs before the null check below.
                loader.log(LogLevel.Info, "Renderer_get_material_Patch " + __result?.name);
                if (__result == null)
                    return;

                // Passing the renderer lets each queued TextureInfo take its original name from
                // the renderer.
                Animation_Play_Patches.ProcessMaterial(__result, __instance);
            }
        }

        /// <summary>
        /// For the plural getter, no material is processed here. Only the array size is logged and
        /// a scene scan is requested.
        /// </summary>
        public class Renderer_get_materials_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Il2CppReferenceArray<Material> __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__result == null)
                    return;

                loader.log(LogLevel.Info, $"Renderer_get_materials_Patch {__result.Count}");
                request_sceneScan();
            }
        }

        /// <summary>
        /// This postfix only logs. It neither queues a texture nor calls request_sceneScan.
        /// </summary>
        public class Renderer_SetPropertyBlock_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Renderer __instance, MaterialPropertyBlock properties)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (properties == null)
                    return;

                loader.log(LogLevel.Info, "Renderer.SetPropertyBlock triggered. Requesting a scan. " + __instance.name);
            }
        }

        public class Renderer_set_material_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Renderer __instance, Material value)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (value == null)
                    return;

                // The material is processed before logging, with the renderer attached so queued
                // textures get the renderer's name.
                Animation_Play_Patches.ProcessMaterial(value, __instance);
                loader.log(LogLevel.Info, "Renderer_set_material_Patch triggered for material: " + value.name);
            }
        }


        /// <summary>
        /// This postfix receives only the material array and no renderer, so it asks for a scene
        /// scan instead of processing each material.
        /// </summary>
        public class Renderer_set_materials_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Material[] value)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (value == null)
                    return;

                request_sceneScan();

                loader.log(LogLevel.Info, $"Renderer_set_materials_Patch triggered for {value.Length} materials.");
            }
        }

        /// <summary>
        /// When an Animation fires this hook, every renderer under its GameObject has its material
        /// textures queued. ProcessMaterial also lives here and is shared by the other material
        /// hooks.
        /// </summary>
        public static class Animation_Play_Patches
        {
            public static void Postfix(object __instance)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                try
                {
                    var animation = __instance as Animation;
                    if (animation == null)
                        return;

                    var animationGameObject = animation.gameObject;
                    if (animationGameObject == null)
                        return;

                    // includeInactive: true also reaches renderers on disabled children, so their
                    // textures are queued before the objects become visible.
                    var renderers = animationGameObject.GetComponentsInChildren<Renderer>(includeInactive: true);
                    foreach (var renderer in renderers)
                    {
                        // Both the single material and the whole materials array are processed.
                        // The first element usually repeats, but ProcessMaterial skips textures
                        // already pending or processed.
                        if (renderer.material != null)
                        {
                            loader.log(LogLevel.Info, "Animation " + renderer.material.name);
                            ProcessMaterial(renderer.material, renderer);
                        }

                        if (renderer.materials != null)
                        {
                            foreach (var material in renderer.materials)
                            {
                                loader.log(LogLevel.Info, "Animation " + material?.name);
                                if (material != null)
                                {
                                    ProcessMaterial(material, renderer);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, "Animation_Play_Patches Postfix error: " + ex.Message);
                }
            }

            /// <summary>
            /// For each name in commonTexturePropertyNames that the material has and that holds a
            /// texture, enqueues a TextureInfo unless that texture's instance ID is already pending
            /// or processed. Each queued TextureInfo records the renderer (which may be null),
            /// MaterialIndex -1 and the property name.
            /// </summary>
            internal static void ProcessMaterial(Material mat, Renderer renderer)
            {
                foreach (var propName in commonTexturePropertyNames)
                {
                    // The try sits inside the loop, so a failure on one property name is swallowed
                    // and the rest are still checked. A null mat fails every iteration silently.
                    try
                    {
                        if (mat.HasProperty(propName))
                        {
                            var oldTex = mat.GetTexture(propName);
                            if (oldTex != null)
                            {
                                if (IsTexturePendingOrProcessed(oldTex.GetInstanceID()))
                                    continue;

                                var info = new TextureInfo(oldTex)
                                {
                                    Renderer = renderer,
                                    MaterialIndex = -1,
                                    PropertyName = propName
                                };
                                EnqueuePendingProcessingQueue(info);
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Same walk as the Animation hook, started from an Animator's GameObject and without
        /// per-material logging.
        /// </summary>
        public static class Animator_Patches
        {
            public static void Postfix(object __instance)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                try
                {
                    var animator = __instance as Animator;
                    if (animator == null)
                        return;

                    var animatorGameObject = animator.gameObject;
                    if (animatorGameObject == null)
                        return;

                    var renderers = animatorGameObject.GetComponentsInChildren<Renderer>(includeInactive: true);
                    foreach (var renderer in renderers)
                    {
                        if (renderer.material != null)
                            Animation_Play_Patches.ProcessMaterial(renderer.material, renderer);

                        if (renderer.materials != null)
                        {
                            foreach (var material in renderer.materials)
                            {
                                if (material != null)
                                    Animation_Play_Patches.ProcessMaterial(material, renderer);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, "Animator_Patches Postfix error: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// When a renderer is enabled, its material is processed first. Then sharedMaterials is
        /// processed if it is non-empty, otherwise the materials array. Already-known textures are
        /// filtered out in ProcessMaterial.
        /// </summary>
        public static class Renderer_OnEnable_Patch
        {
            public static void Postfix(Renderer __instance)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__instance == null)
                    return;

                if (__instance.material != null)
                    Animation_Play_Patches.ProcessMaterial(__instance.material, __instance);

                // Count() is the LINQ extension over the returned array.
                if (__instance.sharedMaterials.Count() > 0)
                {
                    foreach (var mat in __instance.sharedMaterials)
                    {
                        if (mat != null)
                            Animation_Play_Patches.ProcessMaterial(mat, __instance);
                    }
                }
                else
                {
                    foreach (var mat in __instance.materials)
                    {
                        if (mat != null)
                            Animation_Play_Patches.ProcessMaterial(mat, __instance);
                    }
                }
            }
        }

        /// <summary>
        /// Queues any texture assigned to a material, unless a material replacement is in progress
        /// or a guard flag is set.
        /// </summary>
        public static class Material_SetTexture_Patch
        {
            public static void Postfix(Texture value)
            {
                // If we are already replacing => skip re-entrancy
                if (isInsideMaterialReplacement)
                    return;

                if (bOnDumping || isInsideGetReadable)
                    return;

                if (value == null)
                    return;

                // Textures named "CurveTexture" are never queued from this hook.
                if (value.name == "CurveTexture")
                    return;

                loader.log(LogLevel.Info, $"Material_SetTexture_Patch {value.name} {value.GetInstanceID()}");
                QueueTextureForProcessing(value);
            }
        }

        public static class MaterialPropertyBlock_SetTexture_Patch
        {
            /// <summary>
            /// Queues textures set through a MaterialPropertyBlock. No component is known here, so
            /// only the texture is passed on.
            /// </summary>
            public static void Postfix(Texture value)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (value == null)
                    return;

                QueueTextureForProcessing(value);
            }
        }

        public static class CubismRenderer_Patch
        {
            /// <summary>
            /// Rewrites the getter's result through ref whenever originalToNewTextureMap holds a
            /// non-null replacement for the texture's ID. There is no dumping guard, so the
            /// substitution also applies while dumping.
            /// </summary>
            public static void GetMainTexture_Postfix(object __instance, ref Texture __result)
            {
                if (__result == null)
                    return;

                int origid = GetTextureId(__result);
                if (originalToNewTextureMap.TryGetValue(origid, out var replacedTex))
                {
                    if (replacedTex != null)
                    {
                        __result = replacedTex;
                    }
                }
            }

            /// <summary>
            /// Only logs the assigned texture; nothing is queued or replaced.
            /// </summary>
            public static void SetMainTexture_Postfix(object __instance, Texture value)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (value == null)
                    return;

                loader.log(LogLevel.Info, "CubismRenderer.set_MainTexture called with: " + value.name);
            }

            /// <summary>
            /// Frame counter that limits Model_Postfix to one pass per frame.
            /// </summary>
            static int lastFrame_Model = -1;

            public static void Model_Postfix(MonoBehaviour __instance)
            {
                // The frame check runs before the guard flags, so a call rejected for dumping
                // still uses up that frame. For example, three calls in frame 120: the first
                // stores 120 and goes on, and the next two return at once.
                int thisFrame = Time.frameCount;
                if (lastFrame_Model == thisFrame)
                    return;
                lastFrame_Model = thisFrame;

                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__instance == null)
                    return;

                loader.log(LogLevel.Info, $"CubismRenderer_Patch Model_Postfix {__instance.name}");
                request_sceneScan(true);
            }
        }

        /// <summary>
        /// Any non-null texture read through a material requests a scene scan, except while
        /// isScanningSceneObjects is set.
        /// </summary>
        public static class Material_GetTexture_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Texture __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__result == null)
                    return;

                // While isScanningSceneObjects is set, texture reads do not request yet another
                // scan.
                if (isScanningSceneObjects)
                    return;

                request_sceneScan();
                loader.log(LogLevel.Info, "Material_GetTexture_Patch " + __result.name);
            }
        }


        // Hook for detecting spawning new Image types
        // Uses System.Type to avoid forcing direct IL2CPP class references
        public static class UI_Patches
        {
            /// <summary>
            /// Instances of imageType are skipped here. Any other component returning a main
            /// texture gets it queued with that component as ImageComponent and MaterialIndex -1.
            /// </summary>
            public static void MainTexture_Postfix(object __instance, Texture __result)
            {
                if (imageType != null && imageType.IsInstanceOfType(__instance))
                {
                    return;
                }

                if (bOnDumping || isInsideGetReadable)
                {
                    return;
                }

                if (__result == null)
                    return;

                Component comp = __instance as Component;
                if (comp == null)
                    return;

                int origid = GetTextureId(__result);
                if (IsTexturePendingOrProcessed(origid))
                    return;

                if (EnqueuePendingProcessingQueue(new TextureInfo(__result)
                {
                    ImageComponent = comp,
                    MaterialIndex = -1
                }) && bOnDumping)
                    loader.log(LogLevel.Info, "Image mainTexture found and queued for dumping: " + __result.name + " on " + comp.name);
            }

            /// <summary>
            /// A sprite read only triggers a scene scan, and only when the sprite has a backing
            /// texture.
            /// </summary>
            public static void Sprite_Get_Postfix(Sprite __result)
            {
                if (bOnDumping || isInsideGetReadable)
                    return;

                if (__result == null)
                    return;

                Texture texture = __result.texture;
                if (texture == null)
                    return;

                request_sceneScan();
            }

            /// <summary>
            /// Queues the sprite's texture with the Image component attached unless it is already
            /// known. It then sets OriginalTextureName explicitly rather than keeping the name
            /// derived from the component.
            /// </summary>
            public static void Image_Sprite_Set_Postfix(object __instance, Sprite value)
            {
                if (isInsideImageSpriteReplacement)
                    return;

                if (value == null)
                    return;

                Component comp = __instance as Component;
                if (comp == null)
                    return;

                Texture texture = value.texture;
                if (texture == null)
                    return;

                int origid = GetTextureId(texture);
                if (!IsTexturePendingOrProcessed(origid))
                {
                    var texInfo = new TextureInfo(texture)
                    {
                        ImageComponent = comp,
                        MaterialIndex = -1
                    };
                    // If CheckCandidateTextureName returns null or empty for the texture's name,
                    // the sprite's own name is used instead.
                    string name = CheckCandidateTextureName(texture.name);
                    if (string.IsNullOrEmpty(name))
                        name = value.name;
                    texInfo.OriginalTextureName = name;
                    EnqueuePendingProcessingQueue(texInfo);

                    if (bOnDumping)
                        loader.log(LogLevel.Info, $"Image sprite set and queued for dumping: {texture.name} on {comp.name} {texInfo.OriginalTextureInstanceID}");
                    else
                        loader.log(LogLevel.Info, $"Image sprite set and queued for replacement: {texture.name} on {comp.name} {texInfo.OriginalTextureInstanceID}");
                }
            }

            /// <summary>
            /// Frame counter that limits Material_Postfix to one scan request per frame.
            /// </summary>
            static int lastFrame_Material = -1;

            /// <summary>
            /// Checks only bOnDumping, not isInsideGetReadable. As with Model_Postfix, a call
            /// skipped for dumping still takes that frame's slot.
            /// </summary>
            public static void Material_Postfix(Material __result)
            {
                int thisFrame = Time.frameCount;
                if (lastFrame_Material == thisFrame)
                    return;
                lastFrame_Material = thisFrame;

                if (bOnDumping)
                    return;

                if (__result == null)
                    return;

                loader.log(LogLevel.Info, $"Material_Postfix {__result.name}");
                request_sceneScan();
            }

            /// <summary>
            /// A prefix with ref value, so it can change the texture the RawImage setter receives
            /// before the setter runs. A cached replacement is passed through in place of the
            /// original. Otherwise an unknown texture is queued with MaterialIndex -3.
            /// </summary>
            public static void RawImage_SetTexture_Prefix(object __instance, ref Texture value)
            {
                // If we are already replacing => skip re-entrancy
                if (isInsideRawImageReplacement)
                    return;

                if (value == null)
                    return;

                Component comp = __instance as Component;
                if (comp == null)
                    return;

                int origid = GetTextureId(value);

                // On this path the finally block clears isInsideRawImageReplacement before the
                // prefix returns.
                if (originalToNewTextureMap.TryGetValue(origid, out var replacedTex) && replacedTex != null)
                {
                    try
                    {
                        value = replacedTex;
                        loader.log(LogLevel.Info, "[RawImage_SetTexture] Applied cached replacement for " + value.name);
                        return;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        isInsideRawImageReplacement = false;
                    }
                    return;
                }

                // Textures already pending or processed are neither replaced nor queued again.
                if (IsTexturePendingOrProcessed(origid))
                    return;

                if (EnqueuePendingProcessingQueue(new TextureInfo(value)
                {
                    RawImageComponent = comp,
                    MaterialIndex = -3
                }))
                {
                    if (bOnDumping)
                        loader.log(LogLevel.Info, "RawImage texture set and queued for dumping: " + value.name + " on " + comp.name);
                    else
                        loader.log(LogLevel.Info, "RawImage texture set and queued for replacement: " + value.name + " on " + comp.name);
                }
            }
        }

        // Hook for detecting spawning new CanvasRenderer types
        public static class CanvasRenderer_Patches
        {
            /// <summary>
            /// A prefix that swaps in a cached replacement through ref texture. An unknown texture
            /// is not queued here; it only triggers a scene scan.
            /// </summary>
            public static void SetTexture_Prefix(object __instance, ref Texture texture)
            {
                // If we are already replacing => skip re-entrancy
                if (isInsideCanvasRendererTextureReplacement)
                    return;

                if (bOnDumping || isInsideGetReadable)
                {
                    return;
                }

                if (texture == null)
                    return;

                // Only Component instances are handled; other callers pass through untouched.
                if (!(__instance is Component))
                    return;

                int origid = GetTextureId(texture);
                if (originalToNewTextureMap.TryGetValue(origid, out var replacedTex) && replacedTex != null)
                {
                    try
                    {
                        texture = replacedTex;
                        loader.log(LogLevel.Info, "[CanvasRenderer] Applied cached replacement for " + texture.name);
                        return;
                    }
                    catch
                    {
                    }
                    finally
                    {
                        // On the replacement path this clears
                        // isInsideCanvasRendererTextureReplacement before returning.
                        isInsideCanvasRendererTextureReplacement = false;
                    }
                    return;
                }

                if (IsTexturePendingOrProcessed(origid))
                    return;

                request_sceneScan();
            }
        }

        // Hook for detecting spawning new SpriteRenderer types
        public static class SpriteRenderer_Patches
        {
            /// <summary>
            /// Queues the new sprite's texture with the SpriteRenderer, MaterialIndex -2 and
            /// _MainTex. It is skipped while a sprite replacement is running or if the texture is
            /// already pending or processed.
            /// </summary>
            public static void SetSprite_Postfix(SpriteRenderer __instance, Sprite value)
            {
                if (isInsideSpriteReplacement)
                    return;

                if (value == null || __instance == null)
                {
                    return;
                }

                Texture texture = value.texture;
                if (texture == null)
                    return;

                int origid = GetTextureId(texture);
                // The log line evaluates IsTexturePendingOrProcessed once, and the check below
                // evaluates it again.
                loader.log(LogLevel.Info, $"  SetSprite_Postfix {__instance.name} {value.name} {IsTexturePendingOrProcessed(origid)}");

                if (IsTexturePendingOrProcessed(origid))
                    return;

                // Record the original texture for future saving and replacement.
                TextureInfo textureInfo = new TextureInfo(texture)
                {
                    Renderer = __instance,
                    MaterialIndex = -2,
                    PropertyName = "_MainTex"
                };
                // Same name fallback as the Image sprite hook: the sprite's name is used when the
                // checked texture name comes back null or empty.
                string name = CheckCandidateTextureName(texture.name);
                if (string.IsNullOrEmpty(name))
                    name = value.name;
                textureInfo.OriginalTextureName = name;

                if (EnqueuePendingProcessingQueue(textureInfo))
                {
                    if (bOnDumping)
                        loader.log(LogLevel.Info, "SpriteRenderer sprite set and queued for dumping: " + texture.name + " on " + __instance.name);
                    else
                        loader.log(LogLevel.Info, "SpriteRenderer sprite set and queued for replacement: " + texture.name + " on " + __instance.name);
                }
            }
        }

        public static partial class Anima2D_Patches
        {
            /// <summary>
            /// Substitutes a cached replacement through ref __result and returns. Otherwise it
            /// requests a scan and reads the instance's cachedRenderer property by reflection. It
            /// then queues the texture with that renderer, the Anima2D component, MaterialIndex 0
            /// and _MainTex.
            /// </summary>
            public static void SpriteMeshInstance_get_spriteTexture_Postfix(object __instance, ref Texture2D __result)
            {
                if (__result == null)
                    return;

                int origid = GetTextureId(__result);
                if (originalToNewTextureMap.TryGetValue(origid, out var replacedTex) && replacedTex != null)
                {
                    __result = replacedTex as Texture2D;
                    return;
                }
                request_sceneScan();

                Component comp = __instance as Component;
                // Reflection with both public and non-public instance flags, so the property is
                // found whatever its visibility.
                object cachedRendererObj = __instance.GetType().GetProperty("cachedRenderer", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(__instance, null);

                // With no cached renderer there is nothing to attach the texture to, so only a
                // scan is requested.
                if (cachedRendererObj == null)
                {
                    request_sceneScan();
                    return;
                }

                Renderer cachedRenderer = cachedRendererObj as Renderer;

                // This check comes after the scan request above, so even already-known textures
                // still request a scan on every call.
                if (IsTexturePendingOrProcessed(origid))
                    return;

                if (EnqueuePendingProcessingQueue(new TextureInfo(__result)
                {
                    Renderer = cachedRenderer,
                    Anima2DComponent = comp,
                    MaterialIndex = 0,
                    PropertyName = "_MainTex"
                }))
                {
                    loader.log(LogLevel.Info, $"Anima2D texture found and queued: {__result.name} on {cachedRenderer.name} {pendingProcessingQueue.Count}");
                }
            }
        }
    }
}
