/*
 * Applies image bytes from a file to a texture the game is using, and swaps the result onto
 * whatever displays that texture: a material slot, RawImage, UI Image sprite, CanvasRenderer,
 * SpriteRenderer, Spine skeleton atlas materials, or a Live2D renderer. ProcessTextureReplacement
 * decodes the file with LoadImageToTexture, either into the original Texture2D or into a freshly
 * created one, and then calls UpdateMaterialWithNewTexture. That method does the swap and records
 * the result in static collections keyed by texture instance IDs: originalToNewTextureMap,
 * new_texture_ids, original_to_new_id_map, replaced_instance_ids, replaced_texture_names and
 * original_crc32_cache. UpdateTextureKey moves those entries when a texture's ID changes, and
 * ChangeTextures clears them for a newly selected texture set so a scan can apply it again. Each
 * isInside… flag is set only while one assignment runs and is reset in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using BepInEx.Logging;
using Il2CppInterop.Runtime.Injection;
using Il2Cppmscorlib = Il2CppSystem;
using System.Collections.Concurrent;
using Object = UnityEngine.Object;

namespace Texture_Replacer
{
    /// <summary>
    /// Manages texture replacement at runtime, handling lazy loading, material swapping, and CRC-based identification.
    /// </summary>
    public partial class Texture_Replacer : MonoBehaviour
    {
        /// <summary>
        /// Works in three steps. It reuses a replacement already built for the same original
        /// texture, or decodes straight into the original Texture2D when that is allowed, or else
        /// builds a new Texture2D and hands it on. Any exception is logged and not rethrown.
        /// </summary>
        private static void ProcessTextureReplacement(TextureInfo texInfo, byte[] fileData)
        {
            try
            {
                // When the TextureInfo can no longer supply its original texture, nothing is
                // loaded and nothing is recorded.
                if (!texInfo.TryGetOriginalTexture(out Texture originalTexture)) return;
                Texture2D tex2D = originalTexture as Texture2D;

                // A second component that shows an already replaced original gets the same
                // replacement object, so the file is not decoded again. A destroyed replacement
                // compares equal to null under Unity's overloaded equality, so it falls through
                // and is rebuilt.
                if (originalToNewTextureMap.TryGetValue(GetTextureId(originalTexture), out var existingNewTex) && existingNewTex != null)
                {
                    loader.log(LogLevel.Info, $"Reusing already created replacement texture for '{originalTexture.name}'.");
                    UpdateMaterialWithNewTexture(texInfo, existingNewTex);
                    replaced_instance_ids.Add(GetTextureId(originalTexture));
                    replaced_texture_names[GetTextureId(originalTexture)] = texInfo.OriginalTextureName;
                    return;
                }

                // Stays false when the original is not a Texture2D, when the specialized path is
                // forced, or when direct decoding fails. Any of these sends control to the
                // new-texture branch below.
                bool loadedIntoOriginal = false;

                // Sprites (SpriteRenderer or UGUI Image) take the specialized path,
                // unless the sprite covers the whole texture.
                bool forceSpecializedPath = (texInfo.Renderer is SpriteRenderer) || texInfo.ImageComponent != null;

                if (forceSpecializedPath)
                {
                    // The sprite checked is the one actually shown: the SpriteRenderer's sprite,
                    // or the Image's overrideSprite when set, else its sprite.
                    Sprite srcSprite = null;
                    if (texInfo.Renderer is SpriteRenderer srSrcSprite)
                    {
                        srcSprite = srSrcSprite.sprite;
                    }
                    else if (texInfo.ImageComponent != null)
                    {
                        var imgSrc = texInfo.ImageComponent as UnityEngine.UI.Image;
                        if (imgSrc != null) srcSprite = imgSrc.overrideSprite ?? imgSrc.sprite;
                    }

                    // If the Sprite Rect matches the full texture, the texture can be loaded directly.
                    if (srcSprite != null && originalTexture != null)
                    {
                        // The sprite rect is float and the texture size is int, hence the 0.1
                        // tolerance. For example, a 512x256 sprite rect on a 512x256 texture
                        // clears the flag, while a 64x64 region of that atlas keeps the
                        // specialized path.
                        if (Math.Abs(srcSprite.rect.width - originalTexture.width) < 0.1f &&
                            Math.Abs(srcSprite.rect.height - originalTexture.height) < 0.1f)
                        {
                            forceSpecializedPath = false;
                        }
                    }
                }

                // If it's a Selectable (button/toggle/scrollbar), we can't safely write to Atlas memory.
                // Prevent direct loading, forcing new Texture2D creation.
                if (texInfo.ImageComponent != null)
                {
                    try
                    {
                        // The Selectable type is resolved by its assembly-qualified name. If it
                        // cannot be found the check is skipped, and any exception is swallowed,
                        // leaving the flag unchanged.
                        Type selectableType = Type.GetType("UnityEngine.UI.Selectable, UnityEngine.UI");
                        if (selectableType != null && texInfo.ImageComponent.GetComponent(Il2CppType.From(selectableType)) != null)
                        {
                            forceSpecializedPath = true;
                        }
                    }
                    catch { }

                    // When isEarlyUGUI is set, every ImageComponent gets a new texture regardless
                    // of the sprite and Selectable checks above.
                    if (isEarlyUGUI)
                    {
                        forceSpecializedPath = true;
                    }
                }

                // tex2D is null for any texture that is not a Texture2D, so such textures always
                // take the new-texture path.
                if (tex2D != null && !forceSpecializedPath)
                {
                    // Normal textures: load the image directly into the existing texture
                    if (LoadImageToTexture(tex2D, fileData))
                    {
                        // The original object is passed as the "new" texture, so the IDs match
                        // and, unless an Anima2D component is present,
                        // UpdateMaterialWithNewTexture records no original-to-new mapping.
                        loader.log(LogLevel.Info, $"Replacing texture (direct): {originalTexture.name}");
                        UpdateMaterialWithNewTexture(texInfo, tex2D);
                        loadedIntoOriginal = true;
                    }
                }

                // Otherwise create a new Texture2D for the replacement
                if (!loadedIntoOriginal)
                {
                    loader.log(LogLevel.Info, $"Texture '{originalTexture.name}' is not a direct Texture2D or load failed. Creating a new texture for replacement.");
                    // These dimensions are only a starting size, because Unity's LoadImage resizes
                    // the texture to the decoded image.
                    Texture2D newTex = CreateTexture2D(originalTexture.width, originalTexture.height);
                    newTex.name = originalTexture.name;

                    // newCreated is passed as true, so the new texture is always mapped to the
                    // original's ID. When decoding fails, the unused texture is destroyed and
                    // nothing is recorded.
                    if (LoadImageToTexture(newTex, fileData))
                    {
                        // Swapping the Texture on the Material / Renderer API
                        UpdateMaterialWithNewTexture(texInfo, newTex, true);
                    }
                    else UnityEngine.Object.Destroy(newTex);
                }
            }
            catch (Exception e)
            {
                loader.log(LogLevel.Info, $"ProcessTextureReplacement failed for texture '{texInfo.OriginalTextureName}': {e}");
            }
        }

        /// <summary>
        /// Safely updates the texture on the specific material instance that the TextureInfo refers to
        /// </summary>
        private static void UpdateMaterialWithNewTexture(TextureInfo originalTexInfo, Texture newTex, bool newCreated = false)
        {
            // The first branch that matches does the swap. A material slot by index and property
            // name comes first; otherwise an else-if chain is tried in a fixed order (RawImage,
            // Image, CanvasRenderer, SpriteRenderer, SkeletonGraphic, Live2D), and only the first
            // non-null component in that order is handled.
            Texture originalTexture = null;
            if (!originalTexInfo.TryGetOriginalTexture(out originalTexture)) return;
            Texture2D newTex2D = newTex as Texture2D;
            // Read before any swap, because every bookkeeping collection below is keyed by the
            // original's ID.
            int originalTextureId = originalTexture.GetInstanceID();

            // When this is true but the index is past the end of sharedMaterials, or the slot
            // holds no material, no component branch runs. The bookkeeping at the end still runs.
            bool targetedMaterialReplacement = originalTexInfo.Renderer != null && !string.IsNullOrEmpty(originalTexInfo.PropertyName) && originalTexInfo.MaterialIndex >= 0;

            // Try to replace using materialIndex and propertyName
            if (targetedMaterialReplacement &&
                originalTexInfo.Renderer.sharedMaterials.Length > originalTexInfo.MaterialIndex)
            {
                // A shared material is changed in place, so every renderer that uses this material
                // shows the new texture.
                Material targetMat = originalTexInfo.Renderer.sharedMaterials[originalTexInfo.MaterialIndex];
                if (targetMat != null)
                {
                    try
                    {
                        // The flag is true only while SetTexture runs. The finally resets it even
                        // when SetTexture throws, and the error itself is swallowed.
                        isInsideMaterialReplacement = true;
                        targetMat.SetTexture(originalTexInfo.PropertyName, newTex);
                        loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.Renderer.name} material '{targetMat.name}' (Index: {originalTexInfo.MaterialIndex}) property '{originalTexInfo.PropertyName}'.");
                    }
                    catch { }
                    finally { isInsideMaterialReplacement = false; }
                }
            }

            if (!targetedMaterialReplacement)
            {
                // RawImage component (No material instance, uses .texture property)
                if (originalTexInfo.RawImageComponent != null)
                {
                    if (originalTexInfo.RawImageComponent is UnityEngine.UI.RawImage rawImage)
                    {
                        // RawImage has no sprite, so the texture is assigned directly. The log
                        // line runs even if the assignment threw.
                        try { isInsideRawImageReplacement = true; rawImage.texture = newTex; } catch { } finally { isInsideRawImageReplacement = false; }
                        loader.log(LogLevel.Info, $"Replaced texture on {rawImage.name} RawImage component.");
                    }
                }

                // Image component (UGUI Sprite)
                else if (originalTexInfo.ImageComponent != null && newTex2D != null)
                {
                    // Uses the same Selectable detection as ProcessTextureReplacement. A failed
                    // lookup leaves isSelectable false.
                    bool isSelectable = false;
                    try
                    {
                        Type selectableType = Type.GetType("UnityEngine.UI.Selectable, UnityEngine.UI");
                        if (selectableType != null && originalTexInfo.ImageComponent.GetComponent(Il2CppType.From(selectableType)) != null)
                        {
                            isSelectable = true;
                        }
                    }
                    catch { }

                    if (isSelectable)
                    {
                        // For Selectables no sprite is built here. Only SetAllDirty is called, and
                        // the mapping recorded at the end is what the CanvasRenderer handling
                        // relies on.
                        loader.log(LogLevel.Info, $"Selectable detected on '{originalTexInfo.ImageComponent.name}'. Skipping direct sprite replacement, relying on CanvasRenderer patch.");
                        // We rely on Harmony patch for CanvasRenderer to ensure updates.
                        // Do not try to guess Sprite structure (rect/pivot).

                        // Mark the Image (Graphic) as dirty to force reevaluation
                        try
                        {
                            if (originalTexInfo.ImageComponent is UnityEngine.UI.Graphic graphic)
                            {
                                graphic.SetAllDirty();
                            }
                            loader.log(LogLevel.Info, $"Marked '{originalTexInfo.ImageComponent.name}' as dirty to trigger CanvasRenderer update.");
                        }
                        catch (Exception spriteEx)
                        {
                            loader.log(LogLevel.Info, $"Failed to mark selectable as dirty: {spriteEx.Message}");
                        }
                    }
                    else
                    {
                        try
                        {
                            Sprite existingSprite = null;
                            var img = originalTexInfo.ImageComponent as UnityEngine.UI.Image;
                            if (img != null)
                            {
                                existingSprite = img.overrideSprite ?? img.sprite;
                            }

                            if (existingSprite != null)
                            {
                                // Defaults used when the reflected properties are missing or
                                // throw: a centered pivot, 100 pixels per unit and a zero border.
                                // The border passed to Sprite.Create is always zero.
                                Vector2 pivot = new Vector2(0.5f, 0.5f);
                                float pixelsPerUnit = 100f;
                                Vector4 safeBorder = Vector4.zero;

                                try
                                {
                                    if (spritePivotProperty != null && spritePixelsPerUnitProperty != null)
                                    {
                                        // Sprite.pivot is in pixels, while Sprite.Create expects a
                                        // 0–1 fraction of the rect. For example, a pivot of (64,
                                        // 32) on a 128x64 rect becomes (0.5, 0.5); a zero-sized
                                        // rect keeps the centered default instead of dividing by
                                        // zero.
                                        Vector2 origPivot = (Vector2)spritePivotProperty.GetValue(existingSprite);
                                        pixelsPerUnit = (float)spritePixelsPerUnitProperty.GetValue(existingSprite);

                                        if (existingSprite.rect.width > 0 && existingSprite.rect.height > 0)
                                        {
                                            pivot = new Vector2(origPivot.x / existingSprite.rect.width, origPivot.y / existingSprite.rect.height);
                                        }
                                    }
                                }
                                catch { }

                                loader.log(LogLevel.Info, $"Creating new sprite for UI.Image '{existingSprite.name}'. Pivot: {pivot}, PPU: {pixelsPerUnit} newTex {newTex.name}");

                                // Rect Scaling Logic for Lazy Loaded Sprites
                                Rect currentRect;
                                // A sprite named like the original texture is treated as covering
                                // the whole texture. Any other sprite is a sub-rectangle and is
                                // scaled by the ratio of new to old size. For example, going from
                                // 1024x1024 to 2048x2048 turns rect (256,128,64,32) into
                                // (512,256,128,64).
                                if (originalTexInfo.OriginalTextureName == existingSprite.name)
                                {
                                    // Whole texture re-mapped
                                    currentRect = new Rect(0, 0, newTex2D.width, newTex2D.height);
                                }
                                else
                                {
                                    // Original sprite subset (padding) re-mapped
                                    float scaleW = (float)newTex2D.width / originalTexture.width;
                                    float scaleH = (float)newTex2D.height / originalTexture.height;
                                    currentRect = new Rect(
                                        existingSprite.rect.x * scaleW,
                                        existingSprite.rect.y * scaleH,
                                        existingSprite.rect.width * scaleW,
                                        existingSprite.rect.height * scaleH
                                    );
                                }

                                // Extrusion is 0 and the mesh type is Tight. The copied name keeps
                                // the name-equality test above working on later replacements.
                                Sprite newSprite = Sprite.Create(newTex2D, currentRect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, safeBorder);
                                newSprite.name = existingSprite.name;
                                // Apply override/sprite via try-catch
                                if (originalTexInfo.ImageComponent is UnityEngine.UI.Image uiImage)
                                {
                                    try
                                    {
                                        isInsideImageSpriteReplacement = true;
                                        isInsideCanvasRendererTextureReplacement = true;
                                        // overrideSprite takes precedence over sprite when UGUI
                                        // renders, so the Image's own sprite field is left as it
                                        // was. Both flags cover the assignment and the SetAllDirty
                                        // rebuild.
                                        uiImage.overrideSprite = newSprite;
                                        uiImage.SetAllDirty();
                                    }
                                    catch { }
                                    finally
                                    {
                                        isInsideImageSpriteReplacement = false;
                                        isInsideCanvasRendererTextureReplacement = false;
                                    }
                                }
                                loader.log(LogLevel.Info, $"Replaced sprite on {originalTexInfo.ImageComponent.name} Image component.");
                            }
                            else
                            {
                                // Only runs when the component's GameObject has a RectTransform.
                                // The sprite then covers the full texture with a centered pivot
                                // and Unity's default pixels per unit, and it is assigned to
                                // sprite rather than overrideSprite.
                                if (originalTexInfo.ImageComponent.GetComponent("RectTransform") != null)
                                {
                                    // If no sprite, create one with full texture rect
                                    Rect rect = new Rect(0, 0, newTex2D.width, newTex2D.height);
                                    Vector2 pivot = new Vector2(0.5f, 0.5f);
                                    Sprite newSprite = Sprite.Create(newTex2D, rect, pivot);
                                    newSprite.name = newTex2D.name;

                                    // If it's an Image, apply it
                                    try
                                    {
                                        var targetImage = originalTexInfo.ImageComponent as UnityEngine.UI.Image;
                                        if (targetImage != null)
                                        {
                                            isInsideImageSpriteReplacement = true;
                                            isInsideCanvasRendererTextureReplacement = true;
                                            targetImage.sprite = newSprite;
                                        }
                                    }
                                    catch { }
                                    finally
                                    {
                                        isInsideImageSpriteReplacement = false;
                                        isInsideCanvasRendererTextureReplacement = false;
                                    }
                                    loader.log(LogLevel.Info, $"Created and replaced sprite on {originalTexInfo.ImageComponent.name} Image component from mainTexture.");
                                }
                            }
                        }
                        catch (Exception spriteEx)
                        {
                            loader.log(LogLevel.Info, $"Error during UI.Image replacement: {spriteEx.Message}");
                        }
                    }
                }

                // CanvasRenderer component
                else if (originalTexInfo.CanvasRendererComponent != null)
                {
                    Component crComp = originalTexInfo.CanvasRendererComponent;
                    // Matches the runtime type name exactly. SetTexture(Texture) is then found by
                    // reflection. If the name differs or no such method exists, nothing is set,
                    // but the bookkeeping at the end still runs.
                    if (crComp.GetType().Name == "CanvasRenderer")
                    {
                        System.Reflection.MethodInfo setTextureMethod = AccessTools.Method(crComp.GetType(), "SetTexture", new Type[] { typeof(Texture) });
                        if (setTextureMethod != null)
                        {
                            try
                            {
                                isInsideCanvasRendererTextureReplacement = true;
                                setTextureMethod.Invoke(crComp, new object[] { newTex });
                            }
                            catch (Exception ex)
                            {
                                // Not recorded as replaced, so a later scan tries again.
                                loader.log(LogLevel.Info, $"Failed to set texture on {crComp.name} CanvasRenderer component: {ex.Message}");
                                // Only a texture created for this call is destroyed. A reused
                                // replacement or an original loaded in place is still in use
                                // elsewhere.
                                if (newCreated) UnityEngine.Object.Destroy(newTex);
                                return;
                            }
                            finally { isInsideCanvasRendererTextureReplacement = false; }
                            loader.log(LogLevel.Info, $"Replaced texture on {crComp.name} CanvasRenderer component.");
                        }
                    }
                }
                // SpriteRenderer (Standard 2D)
                else if (originalTexInfo.Renderer is SpriteRenderer sr && newTex2D != null)
                {
                    try
                    {
                        // A SpriteRenderer with no sprite is left untouched; the bookkeeping at
                        // the end still records it. Pivot and rect are derived exactly as in the
                        // UI Image branch, but with no border argument.
                        Sprite originalSprite = sr.sprite;
                        if (originalSprite != null)
                        {
                            Vector2 pivot = new Vector2(0.5f, 0.5f);
                            float pixelsPerUnit = 100f;

                            // Try to get original pixels per unit and pivot
                            try
                            {
                                if (spritePivotProperty != null && spritePixelsPerUnitProperty != null) // Standard property
                                {
                                    Vector2 pivotVal = (Vector2)spritePivotProperty.GetValue(originalSprite);
                                    pixelsPerUnit = (float)spritePixelsPerUnitProperty.GetValue(originalSprite);

                                    if (originalSprite.rect.width > 0 && originalSprite.rect.height > 0)
                                    {
                                        pivot = new Vector2(pivotVal.x / originalSprite.rect.width, pivotVal.y / originalSprite.rect.height);
                                    }

                                    loader.log(LogLevel.Info, $"Creating new sprite for SpriteRenderer '{sr.name}'. Pivot: {pivot}, PPU: {pixelsPerUnit}");
                                }
                            }
                            catch { }

                            // Rect Scaling Logic
                            Rect currentRect;
                            if (originalTexInfo.OriginalTextureName == originalSprite.name)
                            {
                                // Whole texture re-mapped
                                currentRect = new Rect(0, 0, newTex2D.width, newTex2D.height);
                            }
                            else
                            {
                                // Original sprite subset (padding) re-mapped
                                float scaleW = (float)newTex2D.width / originalTexture.width;
                                float scaleH = (float)newTex2D.height / originalTexture.height;
                                currentRect = new Rect(
                                    originalSprite.rect.x * scaleW,
                                    originalSprite.rect.y * scaleH,
                                    originalSprite.rect.width * scaleW,
                                    originalSprite.rect.height * scaleH
                                );
                            }

                            // Create new Sprite
                            Sprite newSprite = Sprite.Create(newTex2D, currentRect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
                            newSprite.name = originalSprite.name; // Keep name match for logic simpler

                            // Apply with flag to avoid double tracking
                            try
                            {
                                // The flag is reset in the finally block. Any exception from the
                                // assignment reaches the outer catch and is logged.
                                isInsideSpriteReplacement = true;
                                sr.sprite = newSprite;
                                loader.log(LogLevel.Info, $"Replaced sprite on {sr.name} SpriteRenderer component.");
                            }
                            finally
                            {
                                isInsideSpriteReplacement = false;
                            }
                        }
                    }
                    catch (Exception spriteEx)
                    {
                        loader.log(LogLevel.Info, $"Failed to replace sprite on SpriteRenderer: {spriteEx.Message}");
                    }
                }

                // Spine SkeletonGraphic component (Atlas Material)
                else if (originalTexInfo.SkeletonGraphicComponent != null)
                {
                    // All three reflected handles must exist. The walk then goes from
                    // SkeletonDataAsset through each atlas asset to its materials, and only
                    // materials whose mainTexture is this original are changed, so other atlas
                    // pages keep their textures.
                    if (skeletonDataAssetProperty != null &&
                        (atlasAssetsField != null || atlasAssetsProp != null) &&
                        atlasMaterialsProperty != null)
                    {
                        // Get SkeletonDataAsset
                        Il2Cppmscorlib.Object skeletonDataAsset = GetIl2CppProperty(originalTexInfo.SkeletonGraphicComponent, skeletonGraphicType, "SkeletonDataAsset");
                        if (skeletonDataAsset != null)
                        {
                            // Get atlasAssets Array
                            Il2CppSystem.Array atlasAssetsArray = GetIl2CppProperty(skeletonDataAsset, skeletonDataAssetType, "atlasAssets").TryCast<Il2CppSystem.Array>();
                            if (atlasAssetsArray != null)
                            {
                                // Iterate atlasAssets
                                for (int i = 0; i < atlasAssetsArray.Length; i++)
                                {
                                    Il2Cppmscorlib.Object atlasAsset = atlasAssetsArray.GetValue(i);
                                    Il2Cppmscorlib.Type atlasAssetType = atlasAsset.GetIl2CppType();

                                    // Get materials Array
                                    Il2CppSystem.Array materialsArray = GetIl2CppProperty(atlasAsset, atlasAssetType, "materials").TryCast<Il2CppSystem.Array>();

                                    for (int j = 0; j < materialsArray.Length; j++)
                                    {
                                        Material mat = materialsArray.GetValue(j)?.TryCast<Material>();

                                        // Logs every material visited, including null entries,
                                        // before the match check.
                                        loader.log(LogLevel.Info, $"     mat " + mat?.name);
                                        if (mat != null && mat.mainTexture != null)
                                        {
                                            if (mat != null && mat.mainTexture != null && mat != null && mat.mainTexture == originalTexture)
                                            {
                                                // These materials are reached through the data
                                                // asset, so every SkeletonGraphic that uses the same
                                                // asset sees the new texture.
                                                mat.mainTexture = newTex;
                                                loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.SkeletonGraphicComponent.name} via Atlas material '{mat.name}'.");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        try
                        {
                            // Legacy / Fallback
                            if (skeletonGraphicSetOverrideTexture != null)
                            {
                                // SetOverrideTexture is preferred when present. Otherwise the
                                // material from the reflected property gets the texture by
                                // property name and is written back through the same property's
                                // setter.
                                skeletonGraphicSetOverrideTexture.Invoke(originalTexInfo.SkeletonGraphicComponent, new object[] { newTex });
                                loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.SkeletonGraphicComponent.name} SkeletonGraphic using 'SetOverrideTexture' method.");
                            }
                            else if (skeletonGraphicMaterialProperty != null)
                            {
                                Material mat = skeletonGraphicMaterialProperty.GetValue(originalTexInfo.SkeletonGraphicComponent, null) as Material;
                                if (mat != null && !string.IsNullOrEmpty(originalTexInfo.PropertyName))
                                {
                                    mat.SetTexture(originalTexInfo.PropertyName, newTex);
                                    skeletonGraphicMaterialProperty.SetValue(originalTexInfo.SkeletonGraphicComponent, mat, null);
                                    loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.SkeletonGraphicComponent.name} SkeletonGraphic using material property '{originalTexInfo.PropertyName}'.");
                                }
                            }
                        }
                        catch (Exception skelEx)
                        {
                            loader.log(LogLevel.Info, $"Failed to set texture on SkeletonGraphic (Fallback): {skelEx.Message}");
                        }
                    }
                }
                // Live2D (CubismRenderController) - Special handling for MainTexture
                else if (originalTexInfo.CubismRendererComponent != null && originalTexInfo.MaterialIndex == -6)
                {
                    // Always apply immediately for visual feedback, then ensure persistence via Hooks
                    if (cubismSetMainTextureMethod != null)
                    {
                        try
                        {
                            cubismSetMainTextureMethod.Invoke(originalTexInfo.CubismRendererComponent, new object[] { newTex });
                            loader.log(LogLevel.Info, $"[Live2D] Directly set MainTexture on {originalTexInfo.CubismRendererComponent.name}.");
                        }
                        catch { }
                    }

                    // Register the replacement mapping so RefreshMaterialProperties can find it later
                    if (!originalToNewTextureMap.ContainsKey(originalTextureId))
                    {
                        // Registered whether or not the texture was newly created. An existing
                        // mapping for the original is kept, so the first replacement wins.
                        originalToNewTextureMap[originalTextureId] = newTex;
                        new_texture_ids.Add(GetTextureId(newTex));
                        original_to_new_id_map[originalTextureId] = GetTextureId(newTex);
                        loader.log(LogLevel.Info, $"Created new texture mapping for Live2D: Original ID {originalTextureId} -> New Texture '{newTex.name}' ID {GetTextureId(newTex)}");
                    }

                    replaced_instance_ids.Add(originalTextureId);
                    replaced_texture_names[originalTextureId] = originalTexInfo.OriginalTextureName;

                    // Force an immediate refresh of the Live2D renderer
                    if (originalTexInfo.CubismRendererComponent is MonoBehaviour mb)
                    {
                        // The component is passed to Instance.ForceCubismRefresh only when it is a
                        // MonoBehaviour.
                        Instance.ForceCubismRefresh(mb);
                    }
                    return;
                }
            }

            // A mapping is recorded when a new texture was created, when a different replacement
            // was reused, or when an Anima2D component is present; in the last case the texture
            // can be mapped to itself. An existing mapping is never overwritten.
            if (newCreated || GetTextureId(originalTexture) != GetTextureId(newTex) || originalTexInfo.Anima2DComponent != null)
            {
                if (!originalToNewTextureMap.ContainsKey(originalTextureId))
                {
                    originalToNewTextureMap[originalTextureId] = newTex;
                    new_texture_ids.Add(GetTextureId(newTex));
                    original_to_new_id_map[originalTextureId] = GetTextureId(newTex);
                    loader.log(LogLevel.Info, $"Created new texture mapping: Original ID {originalTextureId} -> New Texture '{newTex.name}' ID {GetTextureId(newTex)}");
                }

                // Copy CRC info from original to new texture
                if (original_crc32_cache.TryGetValue(originalTextureId, out string oldCrc))
                {
                    // The original's cached CRC is also stored under the replacement's ID, so a
                    // later lookup by the new ID finds the original's CRC.
                    original_crc32_cache[GetTextureId(newTex)] = oldCrc;
                    loader.log(LogLevel.Info, $"Copied CRC cache from original ID {originalTextureId} to new ID {GetTextureId(newTex)}.");
                }
            }
            // Update replaced list
            replaced_instance_ids.Add(GetTextureId(originalTexture));
            replaced_texture_names[GetTextureId(originalTexture)] = originalTexInfo.OriginalTextureName;
        }

        /// <summary>
        /// Moves an original's name, CRC and replaced flag from the ID held by texInfo to
        /// newInstanceID. If the two IDs are equal, each entry is removed and then restored under
        /// the same key, so nothing changes.
        /// </summary>
        private static void UpdateTextureKey(TextureInfo texInfo, int newInstanceID)
        {
            // The old key is read from texInfo, so it must still hold the previous ID when this
            // method is called.
            int oldInstanceID = texInfo.OriginalTextureInstanceID;

            if (replaced_texture_names.TryGetValue(oldInstanceID, out var name))
            {
                replaced_texture_names.Remove(oldInstanceID);
                replaced_texture_names[newInstanceID] = name;
            }

            if (original_crc32_cache.TryGetValue(oldInstanceID, out var crc))
            {
                original_crc32_cache.Remove(oldInstanceID);
                original_crc32_cache[newInstanceID] = crc;
            }

            // Handle the already replaced list
            if (replaced_instance_ids.Contains(oldInstanceID))
            {
                replaced_instance_ids.Remove(oldInstanceID);
                replaced_instance_ids.Add(newInstanceID);
            }
        }

        /// <summary>
        /// Public entry point for processing a texture.
        /// Records the texture for garbage collection tracking and hands it to the internal processing.
        /// </summary>
        /// <returns>True if a replacement was found/initiated, False otherwise.</returns>
        public static bool ProcessTexture(TextureInfo texInfo)
        {
            // Returns false for a null TextureInfo or one whose original texture cannot be
            // obtained, before anything is recorded.
            if (texInfo == null || !texInfo.TryGetOriginalTexture(out Texture originalTexture)) return false;

            int texInstanceId = texInfo.OriginalTextureInstanceID;

            // GC: Record seen ID
            if (isPerformingGC)
            {
                // gc_seen_ids is written only during a GC pass, and only under queueLock, the same
                // lock that guards the CRC set below.
                lock (queueLock)
                {
                    gc_seen_ids.Add(texInstanceId);
                }
            }

            loader.log(LogLevel.Info, $"ProcessTexture {texInfo.OriginalTextureName} {texInfo.OriginalTextureInstanceID} {pendingProcessingQueue.Count}");

            // The returned result comes entirely from ProcessTextureInternal.
            return ProcessTextureInternal(texInfo);
        }

        // Checks whether a texture is awaiting CRC calculation or is itself a replacement texture
        private static bool IsTexturePendingOrProcessed(int instanceId)
        {
            // The CRC set is read under queueLock. The replacement-ID set is read without it.
            lock (queueLock)
            {
                if (processingCrcCalculation.Contains(instanceId)) return true;
            }
            if (new_texture_ids.Contains(instanceId)) return true;

            return false;
        }

        /// <summary>
        /// Returns true only when the reflected LoadImage call returns the boolean true. A null or
        /// non-bool result, a missing method, or an exception all give false.
        /// </summary>
        private static bool LoadImageToTexture(Texture tex, byte[] fileData)
        {
            try
            {
                if (LoadImage_ImageConversion != null)
                {
                    // The parameters are checked so that both the two-argument overload and the
                    // one taking markNonReadable can be called. When the bool is present it is
                    // passed as true, so Unity drops the CPU-side pixel copy after upload.
                    var parameters = LoadImage_ImageConversion.GetParameters();
                    // The interop method takes an IL2CPP byte array, so the managed bytes are
                    // wrapped in an Il2CppStructArray.
                    object il2cppFileData = new Il2CppStructArray<byte>(fileData);
                    object ret;
                    if (parameters.Length == 3 && parameters[2].ParameterType == typeof(bool))
                    {
                        ret = LoadImage_ImageConversion.Invoke(null, new object[] { tex, il2cppFileData, true });
                    }
                    else
                    {
                        ret = LoadImage_ImageConversion.Invoke(null, new object[] { tex, il2cppFileData });
                    }

                    if (ret is bool success)
                    {
                        loader.log(LogLevel.Info, $"ImageConversion.LoadImage for '{tex.name}' returned: {success}");
                        return success;
                    }
                    return false;
                }
                else
                {
                    // Fallback to Texture2D.LoadImage
                    // As above, the interop method takes an IL2CPP byte array.
                    var method = typeof(Texture2D).GetMethod("LoadImage", new Type[] { typeof(Il2CppStructArray<byte>) });
                    if (method != null)
                    {
                        object ret = method.Invoke(tex, new object[] { new Il2CppStructArray<byte>(fileData) });
                        if (ret is bool success)
                        {
                            loader.log(LogLevel.Info, $"Texture2D.LoadImage for '{tex.name}' returned: {success}");
                            return success;
                        }
                    }
                    return false;
                }
            }
            catch (Exception e)
            {
                loader.log(LogLevel.Info, $"LoadImageToTexture failed: {e}");
                return false;
            }
        }

        /// <summary>
        /// Replaces each character from the invalid collection with '_'. ChangeTextures applies
        /// this to stored texture names before comparing them with set base names.
        /// </summary>
        internal static string toValidFilename(string fileName)
        {
            // Remove invalid characters
            foreach (char c in invalid)
            {
                fileName = fileName.Replace(c, '_');
            }
            return fileName;
        }

        // Helper to ensure we use the same ID generation as the rest of the class
        internal static int GetTextureId(Texture tex)
        {
            // A null texture yields 0, so it shares the key 0 in every ID-keyed collection.
            if (tex == null) return 0;
            return tex.GetInstanceID();
        }

        /// <summary>
        /// Reads the width and height from a PNG header without decoding the image. Returns true
        /// only in a 32-bit process when either dimension exceeds 8192; files under 24 bytes,
        /// 64-bit processes and any I/O error all give false.
        /// </summary>
        private static bool IsTextureTooLarge(string path)
        {
            try
            {
                // Header read fast check: Read only first 24 bytes
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    if (fs.Length < 24) return false; // Too small/Invalid

                    // Seek to 16 (Width/Height start position in IHDR)
                    fs.Seek(16, SeekOrigin.Begin);
                    byte[] buffer = new byte[8];
                    fs.Read(buffer, 0, 8);

                    // Swap Endian (PNG is Big Endian, most environments are Little Endian)
                    Array.Reverse(buffer, 0, 4); // Width
                    Array.Reverse(buffer, 4, 4); // Height

                    // BitConverter uses machine order, and each 4-byte field was reversed above.
                    // For example, the bytes 00 00 10 00 become 4096 on a little-endian machine.
                    int width = BitConverter.ToInt32(buffer, 0);
                    int height = BitConverter.ToInt32(buffer, 4);

                    // 32-bit process safety limit.
                    if (IntPtr.Size == 4)
                    {
                        if (width > 8192 || height > 8192) return true;
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns the name of the active scene.
        /// </summary>
        private static string GetActiveSceneName()
        {
            // SceneManager is used only when IsSupportSceneManager is set and the call does not
            // throw. Otherwise the legacy loadedLevelName is returned.
            if (IsSupportSceneManager)
            {
                try
                {
                    // Standard Unity 5+ SceneManager
                    var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
                    return scene.name;
                }
                catch { }
            }

            // Unity 4.x or as a fallback
            return Application.loadedLevelName;
        }

        /// <summary>
        /// Switches to the texture set at index. Its items overwrite entries with the same keys in
        /// replacement_data, and the replaced records of textures named in the set are cleared so
        /// the requested scan can replace them again.
        /// </summary>
        private static void ChangeTextures(int index)
        {
            var selected = select_textures[index];
            loader.log(LogLevel.Info, "Changing texture set to: " + selected.SelectName);

            // Update the master replacement data
            foreach (var kvp in select_textures[index].items)
            {
                replacement_data[kvp.Key] = kvp.Value;
            }

            // 1. Identify which textures are being touched by this change
            var newBaseNames = new HashSet<string>(selected.items.Values.Select(d => d.BaseName));

            // 2. Only clear instances that are (1) REPLACED and (2) matching the names in the new set
            var toRemove = new List<int>();
            foreach (var kvp in replaced_texture_names)
            {
                // For example, if the set contains BaseName "hero_body" and ID 1234 is both marked
                // replaced and stored under the name "hero_body", then 1234 is collected. Entries
                // that have a name but no replaced mark are left alone.
                if (replaced_instance_ids.Contains(kvp.Key) && newBaseNames.Contains(toValidFilename(kvp.Value)))
                {
                    toRemove.Add(kvp.Key);
                }
            }

            foreach (var id in toRemove)
            {
                replaced_instance_ids.Remove(id);
                // The replacement ID is cleared only when an original-to-new mapping existed. IDs
                // loaded in place have no mapping and only lose their replaced mark.
                if (originalToNewTextureMap.TryGetValue(id, out var oldNewTex))
                {
                    originalToNewTextureMap.Remove(id);
                    if (original_to_new_id_map.TryGetValue(id, out var newId))
                    {
                        new_texture_ids.Remove(newId);
                        original_to_new_id_map.Remove(id);
                    }
                }
                // replaced_texture_names is not cleared, so the name is still available for this
                // log line and for later matching.
                string textName = replaced_texture_names.ContainsKey(id) ? replaced_texture_names[id] : "N/A";
                loader.log(LogLevel.Info, $"Removed texture instance ID {id} ({textName}) from replaced list to allow re-replacement.");
            }

            // Request a scan to apply new textures immediately
            request_sceneScan(true);
        }
    }
}
