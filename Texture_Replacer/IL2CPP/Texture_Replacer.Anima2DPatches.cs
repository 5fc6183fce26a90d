/*
 * Finds the sprite texture that each Anima2D SpriteMeshInstance draws and queues it for
 * replacement. Both hooks return early while isInsideGetReadable is set, then read the instance's
 * cachedRenderer by reflection. With no renderer they request a scene scan instead of queueing.
 * Otherwise they fetch the Texture2D and skip it if its id is already pending or processed. A new
 * texture is enqueued as a TextureInfo linking it to the renderer, the component, material slot 0
 * and _MainTex.
 */
using BepInEx.Logging;
using System.Reflection;
using UnityEngine;

namespace Texture_Replacer
{
    public partial class Texture_Replacer : MonoBehaviour
    {
        public static partial class Anima2D_Patches
        {
            public static void SpriteMeshInstance_UpdateCurrentMesh_Postfix(object __instance)
            {
                if (isInsideGetReadable) return;
                if (__instance == null) return;
                var component = __instance as MonoBehaviour;
                // Typing the value as MonoBehaviour makes Unity's == count destroyed components as
                // null, and supplies the name used in the log line.
                if (component == null) return;

                dynamic instance = __instance;
                // Public and non-public flags are both passed, so the lookup matches
                // cachedRenderer whatever its accessibility.
                object value = instance.GetType().GetProperty("cachedRenderer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(instance, null);
                if (value == null)
                {
                    // With no renderer there is no target to attach, so a scene scan is requested
                    // with argument false instead.
                    request_sceneScan(false);
                    return;
                }

                Renderer r = value as Renderer;

                try
                {
                    object spriteMesh = instance.GetType().GetProperty("spriteMesh", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(instance, null);
                    if (spriteMesh != null)
                    {
                        // A null sprite leaves tex null through ?., so nothing is queued.
                        Sprite sprite = spriteMesh.GetType().GetProperty("sprite", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(spriteMesh, null) as Sprite;
                        Texture2D tex = sprite?.texture;
                        if (tex != null)
                        {
                            int textureId = GetTextureId(tex);

                            // This id check stops a texture from being queued again each time the
                            // mesh updates.
                            if (!IsTexturePendingOrProcessed(textureId))
                            {
                                EnqueuePendingProcessingQueue(new TextureInfo(tex) { Renderer = r, Anima2DComponent = component, MaterialIndex = 0, PropertyName = "_MainTex" });
                                loader.log(LogLevel.Info, "SpriteMeshInstance_UpdateCurrentMesh_Postfix " + component.name + " " + tex.name);
                            }
                        }
                    }
                }
                catch { }
            }

            public static void SpriteMeshInstance_OnWillRenderObject_Prefix(object __instance)
            {
                loader.log(LogLevel.Info, $"SpriteMeshInstance_OnWillRenderObject_Prefix {__instance}");
                if (isInsideGetReadable) return;
                if (__instance == null) return;

                dynamic instance = __instance;
                dynamic value = instance.GetType().GetProperty("cachedRenderer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(instance, null);
                if (value == null)
                {
                    request_sceneScan(false);
                    return;
                }

                Renderer r = value as Renderer;

                try
                {
                    // With no binding flags, GetProperty finds only a public spriteTexture; if
                    // none exists, tp is null and nothing is queued.
                    PropertyInfo tp = instance.GetType().GetProperty("spriteTexture");
                    if (tp != null)
                    {
                        Texture2D tex = tp.GetValue(instance, null) as Texture2D;
                        if (tex != null)
                        {
                            int textureId = GetTextureId(tex);
                            if (!IsTexturePendingOrProcessed(textureId))
                            {
                                EnqueuePendingProcessingQueue(new TextureInfo(tex) { Renderer = r, Anima2DComponent = __instance as Component, MaterialIndex = 0, PropertyName = "_MainTex" });
                            }
                        }
                    }
                }
                catch { }
            }
        }
    }
}
