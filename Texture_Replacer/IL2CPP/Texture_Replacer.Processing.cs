/*
 * Finds textures used by materials, Spine graphics and other components, queues them, and replaces
 * each one with an image file found by its name, or by its name plus a CRC32 of its pixels. The
 * scanners put TextureInfo entries into pendingProcessingQueue through EnqueueIfNew; these are
 * ProcessMaterialForScanner, both ProcessScannedTexture overloads, QueueTextureForProcessing and
 * EnqueuePendingProcessingQueue. ProcessTextureInternal takes one entry and picks a cached, direct
 * or checksum-keyed replacement. queueLock guards the pending queue, the set of textures with a
 * CRC32 in progress, and the GC seen set. PrepareForNewSceneScan retries missing reflection
 * lookups and turns on GC marking, so a later PerformGC can drop cache entries for textures the
 * scan did not see.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.UI;
using IL2CPPILType = Il2CppSystem.Type;
using IL2CPPObject = Il2CppSystem.Object;
using Object = UnityEngine.Object;
using String = System.String;

namespace Texture_Replacer
{
    public partial class Texture_Replacer : MonoBehaviour
    {

        /// <summary>
        /// Reflection handles for PNG encoding and image loading, null until assigned.
        /// </summary>
        private static MethodInfo EncodeToPNG_ImageConversion = null;
        private static MethodInfo EncodeToPNG_Texture2D = null;
        private static MethodInfo LoadImage_ImageConversion = null;

        private static bool IsSupportSceneManager = false;
        /// <summary>
        /// Maps a lookup key to its replacement file. ProcessTextureInternal first tries the
        /// sanitized base name. For CRC32 entries it tries the base name plus an underscore and the
        /// checksum, e.g. base name hero with checksum C gives the key hero_C.
        /// </summary>
        internal static Dictionary<String, ReplacementData> replacement_data = new Dictionary<String, ReplacementData>();
        internal static readonly HashSet<int> dumped_instance_ids = new HashSet<int>();
        internal static readonly HashSet<int> replaced_instance_ids = new HashSet<int>();
        /// <summary>
        /// IDs of textures made as replacements. Both ProcessScannedTexture overloads and
        /// ProcessTextureInternal return early on these, so a replacement is not itself queued for
        /// replacement.
        /// </summary>
        internal static readonly HashSet<int> new_texture_ids = new HashSet<int>();
        /// <summary>
        /// Maps an original texture ID to its replacement's ID. PerformGC uses it to take the
        /// replacement's ID out of new_texture_ids when the original's entry is dropped.
        /// </summary>
        internal static readonly Dictionary<int, int> original_to_new_id_map = new Dictionary<int, int>();

        private static MethodInfo getActiveSceneMethod = null;
        private static MethodInfo getRootGameObjectsMethod = null;
        private static MethodInfo loadSceneMethod = null; // Used in old unity

        private static PropertyInfo sceneNameProperty = null;
        private static String OldSceneName = String.Empty;

        private static GameObject ddolAnchor = null;
        private static int sceneScansRemaining = 0;
        /// <summary>
        /// Sets two scan passes only when none remain or when forced, so repeated unforced requests
        /// during a scan do not extend it. E.g. with one pass left, an unforced call keeps 1 and a
        /// forced call resets it to 2.
        /// </summary>
        public static void request_sceneScan(bool forced = false)
        {
            if (sceneScansRemaining <= 0 || forced)
            {
                sceneScansRemaining = 2;
            }
        }

        internal static Dictionary<int, string> original_crc32_cache = new Dictionary<int, string>();

        public static string imagesPath { get; set; } = "";
        public static string imagesDumpPath { get; set; } = "";

        private static bool IsDoingDump = false;
        private static DateTime? next_check = null;

        private static List<SelectTexture> select_textures = new List<SelectTexture>(); // Option to select mods
        private static int select_textures_index = -1;
        private static String imagesPath_str = "ModImages";
        private static String imagesDumpPath_str = "ModImagesDump";

        private static String select_folder = "select";

        public static bool bOnDumping = false;

        // Some invalid characters remain.
        private static char[] invalid = System.IO.Path.GetInvalidFileNameChars();

        /// <summary>
        /// When set, ProcessTextureInternal computes the CRC32 in the background and returns before
        /// the result is known.
        /// </summary>
        internal static bool bUseAsync = false;
        private static bool bUseCoroutine = false;
        private static ConstructorInfo texture2DConstructor = null;

        private static string toast_txt = "";
        private static DateTime? dtStartToast = null;

        /// <summary>
        /// A named set of replacement entries; IsExistItemKey only reports whether items holds the
        /// key.
        /// </summary>
        public class SelectTexture
        {
            public string SelectName;
            public Dictionary<string, ReplacementData> items;

            public SelectTexture(string name = "")
            {
                SelectName = name;
                this.items = new Dictionary<string, ReplacementData>();
            }

            public bool IsExistItemKey(string itemkey)
            {
                return items.ContainsKey(itemkey);
            }
        }

        public class ReplacementData
        {
            public string Key { get; set; } // original_hash
            public string BaseName { get; set; }
            public string FilePath { get; set; }
            /// <summary>
            /// When set, an entry under the bare base name does not trigger a replacement in
            /// ProcessTextureInternal; only the base-name-plus-checksum entry does.
            /// </summary>
            public bool isUseCRC32 { get; set; }

            public ReplacementData() { }
        }

        private TimeSpan LoopTimeLimit = new TimeSpan(0, 0, 0, 0, 1);
        private TimeSpan LoopTimeLimit_ScanScene = new TimeSpan(0, 0, 0, 0, 5);
        private TimeSpan check_span = new TimeSpan(0, 0, 0, 1, 0);

        private static bool bInterval_SceneScan = true;

        private static Stack<Transform> transformStack = new Stack<Transform>();
        private static bool isScanningSceneObjects = false;
        /// <summary>
        /// Maps an original texture ID to the texture now used in its place. The value can be the
        /// original itself when an image was loaded into it in place, so PerformGC only destroys
        /// values whose ID differs from the key.
        /// </summary>
        private static readonly Dictionary<int, Texture> originalToNewTextureMap = new Dictionary<int, Texture>();
        internal static Dictionary<int, string> replaced_texture_names = new Dictionary<int, string>();
        /// <summary>
        /// EnqueueIfNew reads and fills this queue under queueLock. It rejects an entry whose
        /// original ID and ImageComponent both match one already queued.
        /// </summary>
        private static readonly Queue<TextureInfo> pendingProcessingQueue = new Queue<TextureInfo>();
        /// <summary>
        /// An ID is added before a CRC32 starts and removed when its callback runs or the
        /// synchronous calculation throws. A second request for the same texture inside that window
        /// is skipped.
        /// </summary>
        private static readonly HashSet<int> processingCrcCalculation = new HashSet<int>(); // Texture IDs being processed for CRC
        private static readonly object queueLock = new object(); // Lock for queue access

        private static EventInfo sceneLoadedEvent = null;
        private static Delegate onSceneLoadedAction = null;
        private static bool bUseSceneLoadedEvent = false;

        private static Type imageType = null;
        private static PropertyInfo imageSpriteProperty = null;
        private static PropertyInfo imageOverrideSpriteProperty = null;
        private static PropertyInfo imageMainTextureProperty = null;
        private static PropertyInfo imageTypeProperty = null;
        private static PropertyInfo imagePreserveAspectProperty = null;
        private static PropertyInfo imageMaterialProperty = null;
        private static PropertyInfo imageUseSpriteMeshProperty = null;
        private static MethodInfo imageSetAllDirtyMethod = null;

        private static PropertyInfo spriteTextureProperty = null;
        private static PropertyInfo spritePivotProperty = null;
        private static PropertyInfo spritePixelsPerUnitProperty = null;
        private static PropertyInfo gameObjectSceneProperty = null;

        private static bool isPerformingGC = false;
        /// <summary>
        /// Holds IDs seen by the scanners while isPerformingGC is set. PerformGC keeps cache
        /// entries for these and then clears the set.
        /// </summary>
        private static HashSet<int> gc_seen_ids = new HashSet<int>();
        private static Type rawImageType = null;
        private static PropertyInfo rawImageTextureProperty = null;
        private static MethodInfo getTexturePropertyNamesMethod = null;

        private static Type cubismRendererType = null;
        private static PropertyInfo mainTextureProperty = null;
        private static MethodInfo cubismGetMainTextureMethod = null;
        private static MethodInfo cubismSetMainTextureMethod = null;
        private static Type cubismModelType = null;
        private static Type cubismDrawableType = null;
        private static PropertyInfo cubismDrawableTextureIndexProperty = null;

        private static Type animaSpriteMeshInstanceType = null;

        private static Type skeletonGraphicType = null;
        private static Type skeletonSubmeshGraphicType = null;
        private static Type skeletonDataAssetType = null;
        private static PropertyInfo skeletonDataAssetProperty = null;
        private static FieldInfo atlasAssetsField = null;
        private static PropertyInfo atlasAssetsProp = null;
        private static PropertyInfo atlasMaterialsProperty = null;
        private static PropertyInfo skeletonGraphicMaterialProperty = null;
        private static PropertyInfo skeletonGraphicMainTextureProperty = null;
        private static MethodInfo skeletonGraphicGetOverrideTexture = null;
        private static MethodInfo skeletonGraphicSetOverrideTexture = null;

        private static Version unityVersion = null;
        private static bool isEarlyUGUI = false;
        private static int dumped_count = 0;
        private static bool bUseRenderTextureDescriptor = false;
        private static bool isInsideGetReadable = false;

        internal static bool isInsideSpriteReplacement = false;

        internal static bool isInsideImageSpriteReplacement = false;

        internal static bool isInsideRawImageReplacement = false;
        internal static bool isInsideCanvasRendererTextureReplacement = false;

        internal static bool isInsideMaterialReplacement = false;

        /// <summary>
        /// These twelve names are tried for every material, ahead of any names the shader reports,
        /// even if the shader lacks them; HasProperty filters out the missing ones.
        /// </summary>
        public static readonly string[] commonTexturePropertyNames = new string[]
        {
            "_MainTex", "_BumpMap", "_SpecGlossMap", "_ParallaxMap", "_OcclusionMap",
            "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap",
            "_MetallicGlossMap", "_Illum", "_SpecMap"
        };

        private static bool bUseSceneManager = false;

        /// <summary>
        /// Converts the managed type to its IL2CPP type and defers to the overload below.
        /// </summary>
        private static IL2CPPObject GetIl2CppProperty(object obj, Type systemType, string name)
        {
            IL2CPPILType il2cppType = Il2CppType.From(systemType);
            return GetIl2CppProperty(obj, il2cppType, name);
        }

        /// <summary>
        /// Reads a member by name through IL2CPP reflection: an instance field first, then a
        /// property, then a get_ method, public or not. Returns null when obj is not an IL2CPP
        /// object or no member matches.
        /// </summary>
        private static IL2CPPObject GetIl2CppProperty(object obj, IL2CPPILType il2cppType, string name)
        {
            var field = il2cppType.GetField(name, Il2CppSystem.Reflection.BindingFlags.Instance | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic);
            var cppObj = obj as Il2CppObjectBase;
            if (cppObj == null) return null;

            // The IL2CPP reflection calls take an Il2CppSystem.Object, so the wrapper is cast
            // before GetValue or Invoke.
            var Il2Cppobj = cppObj.Cast<IL2CPPObject>();

            if (field != null)
                return field.GetValue(Il2Cppobj);

            var property = il2cppType.GetProperty(name, Il2CppSystem.Reflection.BindingFlags.Instance | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic);
            if (property != null)
                return property.GetValue(Il2Cppobj);

            var getMethod = il2cppType.GetMethod("get_" + name, Il2CppSystem.Reflection.BindingFlags.Instance | Il2CppSystem.Reflection.BindingFlags.Public | Il2CppSystem.Reflection.BindingFlags.NonPublic);
            return getMethod?.Invoke(Il2Cppobj, null);
        }
        /// <summary>
        /// Drained by ProcessMainThreadActions and ProcessBackgroundActions; each queue also serves
        /// as its own lock object.
        /// </summary>
        private static readonly Queue<Action> mainThreadActions = new Queue<Action>();
        private static readonly Queue<Action> backgroundActions = new Queue<Action>();

        /// <summary>
        /// Returns the type from the first loaded assembly whose name contains asmName as a
        /// substring. Assembly.GetType returns null rather than throwing when the type is absent,
        /// so that first match decides the result and later matching assemblies are not searched.
        /// </summary>
        private Type FindTypeInAssembly(string asmName, string fullName)
        {
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies)
            {
                if (assembly.GetName().Name.Contains(asmName))
                {
                    try
                    {
                        return assembly.GetType(fullName);
                    }
                    catch
                    {
                        // Continue
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Records the texture as seen for GC and skips textures this class created. Otherwise it
        /// queues the texture with its renderer slot and property name, if dumping is on or the
        /// texture is a replacement candidate not already pending or processed.
        /// </summary>
        private static void ProcessScannedTexture(Texture tex, Renderer renderer, int materialIndex, string propertyName)
        {
            if (tex == null) return;
            int instanceID = GetTextureId(tex);

            if (isPerformingGC)
            {
                // gc_seen_ids shares queueLock with the pending queue and the CRC in-progress set.
                lock (queueLock)
                {
                    gc_seen_ids.Add(instanceID);
                }
            }

            // A texture made by the replacer stops here, so it is never fed back into processing.
            if (new_texture_ids.Contains(instanceID))
            {
                return;
            }

            // While dumping, the candidate check is skipped, so any texture reaching here may be
            // queued.
            if (bOnDumping || IsReplacementCandidate(tex))
            {
                if (!IsTexturePendingOrProcessed(instanceID))
                {
                    EnqueueIfNew(new TextureInfo(tex)
                    {
                        Renderer = renderer,
                        MaterialIndex = materialIndex,
                        PropertyName = propertyName
                    });
                }
            }
        }

        /// <summary>
        /// Keeps only cache entries tied to IDs in gc_seen_ids, so it relies on a scan having run
        /// with isPerformingGC set. Run with an empty seen set, it removes every map and every
        /// replaced flag.
        /// </summary>
        private static void PerformGC()
        {
            loader.log(LogLevel.Info, "Performing GC on Texture Cache...");

            // Determine Keys to Keep
            // We keep a mapping if the ORIGINAL ID was seen.
            var keepIDs = new HashSet<int>(gc_seen_ids);

            // Also keep if the REPLACED ID was seen (in case we have multiple keys for same tex)
            foreach (var kvp in originalToNewTextureMap)
            {
                // E.g. original 10 maps to replacement 20: if the scan saw only 20, ID 10 is added
                // here and its entry survives.
                if (kvp.Value != null && keepIDs.Contains(GetTextureId(kvp.Value)))
                {
                    keepIDs.Add(kvp.Key);
                }
            }

            // Remove stale entries from Cache
            var keysToRemove = originalToNewTextureMap.Keys.Where(k => !keepIDs.Contains(k)).ToList();
            foreach (var k in keysToRemove)
            {
                // A created replacement goes with its entry; an original loaded in place is kept.
                var newTexture = originalToNewTextureMap[k];
                if (newTexture != null && k != newTexture.GetInstanceID()) UnityEngine.Object.DestroyImmediate(newTexture);
                // The ID maps stay in step: the replacement's ID leaves new_texture_ids, so
                // scanners no longer skip that ID.
                if (original_to_new_id_map.TryGetValue(k, out int newId)) { new_texture_ids.Remove(newId); original_to_new_id_map.Remove(k); }
                originalToNewTextureMap.Remove(k);
            }

            // Remove stale entries from Replaced Sets
            int removedReplaced = replaced_instance_ids.RemoveWhere(id => !keepIDs.Contains(id));

            // Remove 'replaced_texture_names' entries whose ID is no longer in 'replaced_instance_ids'
            var nameKeysToRemove = replaced_texture_names.Keys.Where(k => !replaced_instance_ids.Contains(k)).ToList();
            foreach (var k in nameKeysToRemove)
            {
                replaced_texture_names.Remove(k);
            }

            loader.log(LogLevel.Info, $"GC Complete. Removed {keysToRemove.Count} maps, {removedReplaced} replaced flags. Active Replaced: {replaced_instance_ids.Count}");

            // Cleared so the next GC pass starts from a fresh scan.
            gc_seen_ids.Clear();
        }

        /// <summary>
        /// Each block runs only while its cached member is still null, so calling this on every
        /// scene change retries only lookups that have not yet succeeded. Failures are swallowed
        /// silently, except in the Sprite block, which logs them.
        /// </summary>
        private static void RetryFailedReflections()
        {
            // 1. UnityEngine.UI.Image
            if (imageType == null)
            {
                try
                {
                    imageType = typeof(UnityEngine.UI.Image);
                    loader.log(LogLevel.Info, "UI.Image support initialized.");
                }
                catch { }
            }

            // 2. UnityEngine.UI.RawImage
            if (rawImageType == null)
            {
                try
                {
                    rawImageType = typeof(UnityEngine.UI.RawImage);
                    loader.log(LogLevel.Info, "UI.RawImage support initialized.");
                }
                catch { }
            }

            // 3. Sprite
            if (spriteTextureProperty == null)
            {
                try
                {
                    var spriteType = typeof(Sprite);
                    if (spriteType != null)
                    {
                        spriteTextureProperty = spriteType.GetProperty("texture", BindingFlags.Public | BindingFlags.Instance);
                        spritePivotProperty = spriteType.GetProperty("pivot", BindingFlags.Public | BindingFlags.Instance);
                        spritePixelsPerUnitProperty = spriteType.GetProperty("pixelsPerUnit", BindingFlags.Public | BindingFlags.Instance);
                        loader.log(LogLevel.Info, "Sprite reflection initialized.");
                    }
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Error, "Failed to initialize Sprite support: " + ex.Message);
                }
            }

            // 4. Live2D
            if (cubismRendererType == null)
            {
                try
                {
                    cubismRendererType = AccessTools.TypeByName("Live2D.Cubism.Rendering.CubismRenderer");
                    if (cubismRendererType != null)
                    {
                        cubismModelType = AccessTools.TypeByName("Live2D.Cubism.Core.CubismModel");
                        cubismDrawableType = AccessTools.TypeByName("Live2D.Cubism.Core.CubismDrawable");
                        cubismGetMainTextureMethod = AccessTools.PropertyGetter(cubismRendererType, "MainTexture");
                        cubismSetMainTextureMethod = AccessTools.PropertySetter(cubismRendererType, "MainTexture");
                        mainTextureProperty = cubismRendererType.GetProperty("MainTexture", BindingFlags.Public | BindingFlags.Instance);
                        loader.log(LogLevel.Info, "Live2D support initialized.");

                        if (cubismDrawableType != null && cubismModelType != null)
                        {
                            // Looked up only when both the drawable and the model types resolved.
                            cubismDrawableTextureIndexProperty = cubismDrawableType.GetProperty("TextureIndex", BindingFlags.Public | BindingFlags.Instance);
                        }
                    }
                }
                catch { }
            }

            // 5. Spine
            if (skeletonGraphicType == null)
            {
                try
                {
                    skeletonGraphicType = AccessTools.TypeByName("Spine.Unity.SkeletonGraphic");
                    if (skeletonGraphicType != null)
                    {
                        skeletonSubmeshGraphicType = AccessTools.TypeByName("Spine.Unity.SkeletonSubmeshGraphic");
                        skeletonDataAssetProperty = skeletonGraphicType.GetProperty("SkeletonDataAsset", BindingFlags.Public | BindingFlags.Instance);
                        skeletonDataAssetType = AccessTools.TypeByName("Spine.Unity.SkeletonDataAsset");
                        if (skeletonDataAssetType != null)
                        {
                            atlasAssetsField = skeletonDataAssetType.GetField("atlasAssets", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                            if (atlasAssetsField == null)
                            {
                                // Fallback: takes the first array field whose element type name,
                                // in lower case, contains atlasasset.
                                atlasAssetsField = skeletonDataAssetType.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic)
                                    .FirstOrDefault(f => f.FieldType.IsArray && f.FieldType.GetElementType().Name.ToLower().Contains("atlasasset"));
                            }

                            // The property form is cached whether or not a field was found.
                            atlasAssetsProp = skeletonDataAssetType.GetProperty("atlasAssets", BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);

                            Type atlasAssetBaseType = AccessTools.TypeByName("Spine.Unity.AtlasAssetBase");
                            if (atlasAssetBaseType != null)
                            {
                                atlasMaterialsProperty = atlasAssetBaseType.GetProperty("Materials", BindingFlags.Public | BindingFlags.Instance);
                            }
                        }

                        skeletonGraphicMaterialProperty = skeletonGraphicType.GetProperty("material", BindingFlags.Public | BindingFlags.Instance);
                        skeletonGraphicMainTextureProperty = skeletonGraphicType.GetProperty("mainTexture", BindingFlags.Public | BindingFlags.Instance);

                        // Exact signatures are requested, a parameterless getter and a setter
                        // taking Texture, so no other overloads match.
                        skeletonGraphicGetOverrideTexture = skeletonGraphicType.GetMethod("get_OverrideTexture", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { }, null);
                        skeletonGraphicSetOverrideTexture = skeletonGraphicType.GetMethod("set_OverrideTexture", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Texture) }, null);
                        loader.log(LogLevel.Info, "Spine.Unity support initialized.");
                    }
                }
                catch { }
            }

            // 6. Anima2D
            if (animaSpriteMeshInstanceType == null)
            {
                try
                {
                    // The assembly-qualified name restricts the lookup to Assembly-CSharp.
                    animaSpriteMeshInstanceType = Type.GetType("Anima2D.SpriteMeshInstance, Assembly-CSharp");
                    if (animaSpriteMeshInstanceType != null)
                    {
                        loader.log(LogLevel.Info, "Anima2D support initialized.");
                    }
                }
                catch { }
            }
        }

        private static void PrepareForNewSceneScan()
        {
            // Reflection is retried before the scan so newly loaded component types are
            // recognized. isPerformingGC is then set before the forced scan, so textures reaching
            // the scanners land in gc_seen_ids.
            RetryFailedReflections();

            OldSceneName = GetActiveSceneName();

            isPerformingGC = true;

            request_sceneScan(true); // Force start a full scan of the new scene
        }

        private static void ProcessMaterialForScanner(Material mat, Renderer renderer, int materialIndex, Component skeletonGraphicComponent = null)
        {
            // Needs a renderer or a skeleton component; with neither, the material is not scanned.
            if (mat == null) return;
            if (renderer == null && skeletonGraphicComponent == null) return;

            // If it is SkeletonGraphic, only _MainTex is scanned
            if (skeletonGraphicComponent != null && skeletonGraphicType != null && skeletonGraphicType.IsInstanceOfType(skeletonGraphicComponent))
            {
                if (mat.HasProperty("_MainTex"))
                {
                    Texture tex = mat.GetTexture("_MainTex");
                    if (tex != null)
                    {
                        ProcessScannedTexture(tex, renderer, materialIndex, "_MainTex", skeletonGraphicComponent);
                    }
                }
                return;
            }

            // Standard: Iterate over all properties compatible with ApplyMod
            foreach (string propName in GetMaterialTexturePropertyNames(mat))
            {
                if (mat.HasProperty(propName))
                {
                    Texture tex = null;
                    // A throwing GetTexture skips only that property; the rest of the material is
                    // still scanned.
                    try
                    {
                        tex = mat.GetTexture(propName);
                    }
                    catch { continue; }

                    if (tex == null) continue;

                    ProcessScannedTexture(tex, renderer, materialIndex, propName, skeletonGraphicComponent);
                }
            }
        }

        /// <summary>
        /// Overload with the skeleton component. Unlike the overload above, this one takes the ID
        /// from GetInstanceID directly.
        /// </summary>
        private static void ProcessScannedTexture(Texture tex, Renderer renderer, int materialIndex, string propertyName, Component skeletonGraphicComponent = null)
        {
            if (tex == null) return;

            int instanceID = tex.GetInstanceID();

            // Recorded as seen for GC, as in the overload above.
            if (isPerformingGC)
            {
                lock (queueLock)
                {
                    gc_seen_ids.Add(instanceID);
                }
            }

            if (new_texture_ids.Contains(instanceID))
            {
                return;
            }

            if (bOnDumping || IsReplacementCandidate(tex))
            {
                if (!IsTexturePendingOrProcessed(instanceID))
                {
                    var texInfo = new TextureInfo(tex)
                    {
                        MaterialIndex = materialIndex,
                        PropertyName = propertyName
                    };

                    // Renderer and skeleton component are set only when given, so the TextureInfo
                    // defaults stay otherwise.
                    if (renderer != null) texInfo.Renderer = renderer;
                    if (skeletonGraphicComponent != null) texInfo.SkeletonGraphicComponent = skeletonGraphicComponent;
                    EnqueueIfNew(texInfo);
                }
            }
        }

        private static void ProcessSpineTexture(Texture tex, Component skeletonGraphicComponent)
        {
            // A Spine texture has no renderer or material slot, so null and -1 are passed for
            // them.
            ProcessScannedTexture(tex, null, -1, "_MainTex", skeletonGraphicComponent);
        }

        public partial class TextureInfo
        {
            Renderer _renderer = null;
            Component _rawImageComponent = null;
            Component _imageComponent = null;

            Component _canvasRendererComponent = null;

            Component _skeletonGraphicComponent = null;

            Component _cubismModelComponent = null;
            Component _cubismRendererComponent = null;
            Component _anima2DComponent = null;

            string _originalTextureName = null;

            /// <summary>
            /// Index of the texture within a Live2D model, 0 by default.
            /// </summary>
            public int CubismTextureIndex { get; set; } = 0; // Live2D specific
            public int MaterialIndex { get; set; }
            public string PropertyName { get; set; }

            /// <summary>
            /// Gets the original texture.
            /// </summary>
            public Texture OriginalTexture { get; }

            /// <summary>
            /// Gets or sets the name of the original texture.
            /// </summary>
            public string OriginalTextureName {
                get
                {
                    return _originalTextureName;
                }
                set
                {
                    _originalTextureName = value;
                }
            }

            /// <summary>
            /// Gets or sets the instance Id of the original texture.
            /// </summary>
            public int OriginalTextureInstanceID { get; set; }

            /// <summary>
            /// Captures the name and ID once, so later reads use these copies instead of touching
            /// the texture again.
            /// </summary>
            public TextureInfo(Texture originalTexture)
            {
                this.OriginalTexture = originalTexture;
                this.OriginalTextureName = originalTexture.name; // originalTexture.name may cause a hung-up under certain conditions
                _originalTextureName = originalTexture.name; // originalTexture.name may cause a hung-up under certain conditions
                OriginalTextureInstanceID = GetTextureId(originalTexture);
            }
        }

        public Texture_Replacer()
        {
        }

        /// <summary>
        /// Enqueues a new TextureInfo only if an entry with the same original texture ID
        /// is not already present in the queue. (internal use for immediate checks)
        /// </summary>
        private static void EnqueueIfNew(TextureInfo newInfo)
        {
            // Walks the whole queue under queueLock, so the cost grows with its length. The same
            // texture on two different image components gets two entries.
            lock (queueLock)
            {
                // Check if already in queue
                foreach (var info in pendingProcessingQueue) // Iterate requires lock
                {
                    if (info.OriginalTextureInstanceID == newInfo.OriginalTextureInstanceID && info.ImageComponent == newInfo.ImageComponent)
                    {
                        return; // Already queued for this specific texture AND this component
                    }
                }

                pendingProcessingQueue.Enqueue(newInfo);
            }
        }

        // Helper to extract terms
        private static IEnumerable<string> GetMaterialTexturePropertyNames(Material mat)
        {
            // Union keeps the common names first and drops duplicates. E.g. a shader reporting
            // _MainTex and _Tint yields the twelve common names followed by _Tint.
            object propertyNamesObj;
            Il2CppStringArray il2cpp_array;
            if (getTexturePropertyNamesMethod != null)
            {
                try
                {
                    propertyNamesObj = getTexturePropertyNamesMethod.Invoke(mat, null);

                    // The IL2CPP call may return an Il2CppStringArray or a managed string array.
                    // Any other result, a missing method or an exception falls back to the common
                    // list.
                    il2cpp_array = propertyNamesObj as Il2CppStringArray;
                    if (il2cpp_array != null)
                    {
                        return commonTexturePropertyNames.Union(il2cpp_array);
                    }

                    string[] result = propertyNamesObj as string[];
                    if (result != null)
                    {
                        return commonTexturePropertyNames.Union(result);
                    }
                }
                catch { }
            }
            return commonTexturePropertyNames;
        }
        private void ProcessMainThreadActions()
        {
            // Message: Main Thread Actions - processing 'mainThreadActions' queue...

            while (true)
            {
                Action action = null;
                // Takes one action at a time under the lock and runs it outside the lock. An
                // action may therefore queue more main-thread actions, which this same call runs
                // before returning.
                lock (mainThreadActions)
                {
                    if (mainThreadActions.Count > 0)
                    {
                        action = mainThreadActions.Dequeue();
                    }
                }
                if (action != null)
                {
                    action.Invoke();
                }
                else { break; } // Queue is empty
            }
        }

        private void ProcessBackgroundActions()
        {
            // Message: Background Actions - processing 'backgroundActions' queue on the thread pool...
            if (backgroundActions.Count > 0)
            {
                Action[] actionsToRun;
                lock (backgroundActions)
                {
                    actionsToRun = backgroundActions.ToArray();
                    backgroundActions.Clear();
                }
                foreach (var action in actionsToRun)
                {
                    // Each action gets its own thread-pool work item, so actions may run at the
                    // same time and finish in any order.
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        action();
                    });
                }
            }
        }

        // Try to save or perform CRC , Replace.
        // If this method returns true, skip GC/ScanRenderers, wait until replacement is complete.
        // return: replacementStarted
        private static bool ProcessTextureInternal(TextureInfo texInfo)
        {
            // Steps in order: skip missing or self-made textures, reuse a cached replacement,
            // replace directly from a non-CRC base-name entry, or compute a CRC32 and replace when
            // the base name plus checksum matches. Any exception is swallowed, and the current
            // value of replacementStarted is returned.
            int instanceID;
            string tex_name;
            string baseName;
            bool replacementStarted = false; // Default value: no replacement occurred.

            try
            {
                // If texInfo is null, exit, nothing further to process, skipping.
                if (texInfo == null || !texInfo.TryGetOriginalTexture(out var srcTexture))
                {
                    return false;
                }

                instanceID = texInfo.OriginalTextureInstanceID; // Get ID from captured info
                if (new_texture_ids.Contains(instanceID))
                {
                    return false;
                }

                // Check 1: Has this specific instance been replaced already?
                if (replaced_instance_ids.Contains(instanceID))
                {
                    // Check if we have a mapping stored
                    if (originalToNewTextureMap.TryGetValue(instanceID, out var cachedNewTexture) && cachedNewTexture != null)
                    {
                        // Points this entry's target at the cached texture instead of loading the
                        // file again. A replaced ID without a live cached texture falls through
                        // and is matched again by name.
                        UpdateMaterialWithNewTexture(texInfo, cachedNewTexture);
                        loader.log(LogLevel.Info, $"  [Cache] Reusing existing replacement texture for: {srcTexture.name} ({instanceID})");

                        // Although this is a fast path, if update succeeds, we might consider it "started" (done).
                        replacementStarted = true;
                        return replacementStarted;
                    }
                }

                tex_name = texInfo.OriginalTextureName;
                // An empty name skips all lookups and returns false, since no key can be built
                // from it.
                if (tex_name.Length > 0)
                {
                    baseName = toValidFilename(tex_name);
                    if (!IsReplacementCandidate(tex_name))
                    {
                        return false;
                    }

                    // Check if replacement data exists for this base name and whether CRC32 is needed
                    if (replacement_data.TryGetValue(baseName, out ReplacementData relatedData) && !relatedData.isUseCRC32)
                    {
                        // Texture has been loaded, resume processing, update textures
                        loader.log(LogLevel.Info, "  Starting direct replacement for: " + tex_name);
                        // A bare base-name entry that does not require CRC32 is used without
                        // hashing the texture.
                        ReplaceFile(texInfo, relatedData.FilePath);
                        replacementStarted = true; // Mark that we started the fast replace
                    }
                    else if (CheckIfCRC32IsRequired(baseName))
                    {
                        // The in-progress set stops two queue entries for the same texture from
                        // hashing it at once; the second request returns false.
                        bool isDuplicate = false;
                        lock (queueLock)
                        {
                            if (!processingCrcCalculation.Add(instanceID))
                            {
                                isDuplicate = true;
                            }
                        }

                        if (isDuplicate)
                        {
                            loader.log(LogLevel.Info, "  Skipping duplicate CRC32 check request for: " + tex_name);
                            return false;
                        }

                        // Texture check needs to be loaded, otherwise there will be no result.
                        loader.log(LogLevel.Info, "  Checking CRC32 for texture: " + tex_name);

                        // Define the action to be taken when the CRC32 result is ready
                        Action<string> onCrc32Complete = (checksum) =>
                        {
                            lock (queueLock)
                            {
                                // The ID is removed before the lookup, so a later request can hash
                                // the texture again even when nothing matched.
                                processingCrcCalculation.Remove(instanceID);
                            }
                            // Check if texture is a candidate for replacement AFTER knowing the CRC
                            string extended_key = baseName + "_" + checksum;
                            // E.g. base name hero with checksum C looks up hero_C; a miss only
                            // logs.
                            if (replacement_data.TryGetValue(extended_key, out ReplacementData specificData))
                            {
                                loader.log(LogLevel.Info, "  CRC match. Starting direct replacement for: " + tex_name);
                                ReplaceFile(texInfo, specificData.FilePath);
                                // In the synchronous path this callback runs before the method
                                // returns, so this assignment becomes the return value.
                                replacementStarted = true; // Mark that we started the fast replace
                            }
                            else
                            {
                                loader.log(LogLevel.Info, $"  CRC32 mismatch for {tex_name}. Checksum: {checksum}. No replacement found.");
                            }
                        };

                        // Message: Async Setting and Calling CRC32 calculation in background
                        if (bUseAsync)
                        {
                            // Returns true at once; whether a replacement happens is known only
                            // when the callback runs later.
                            MakeCrc32_async(srcTexture, onCrc32Complete); // Use background thread
                            // For Async, we assume it started. The detailed 'replacementStarted' flag will be set inside onCrc32Complete
                            replacementStarted = true;

                        }
                        else
                        {
                            try
                            {
                                // If the calculation throws, the catch removes the in-progress ID
                                // so the texture can be hashed again later.
                                string checksum = MakeCrc32(srcTexture);
                                onCrc32Complete.Invoke(checksum); // Directly invoke the callback
                            }
                            catch (Exception)
                            {
                                // Exception occurred while calculating CRC32 synchronously.
                                lock (queueLock) { processingCrcCalculation.Remove(instanceID); } // Ensure lock removal
                            }
                        }
                    }
                }
            }
            catch { }

            return replacementStarted; // Returns true if DirectReplace started
        }

        /// <summary>
        /// Adds a texture to the processing queue for consideration.
        /// Designed to be called from external contexts (like Generic Graphic Patch).
        /// </summary>
        public static void QueueTextureForProcessing(Texture texture)
        {
            // Ignored while isInsideGetReadable is set. The candidate checks happen in
            // EnqueuePendingProcessingQueue, and the log line is written even when nothing was
            // queued.
            if (isInsideGetReadable) return;
            if (texture == null) return;

            EnqueuePendingProcessingQueue(new TextureInfo(texture));
            loader.log(LogLevel.Info, $"Texture queued from generic patch: " + texture.name);
        }

        public static bool EnqueuePendingProcessingQueue(TextureInfo texInfo)
        {
            // Returns true when the checks pass, even if EnqueueIfNew then finds the same texture
            // and component already queued.
            var queued = false;

            if (isInsideGetReadable) return queued;

            // texInfo.name may cause a hung-up under certain conditions
            if (bOnDumping == true || (Texture_Replacer.IsReplacementCandidate(texInfo.OriginalTexture) && !Texture_Replacer.IsTexturePendingOrProcessed(texInfo.OriginalTextureInstanceID)))
            {
                // While dumping, both the candidate check and the pending-or-processed check are
                // bypassed, so any texture can be queued.
                queued = true;
                EnqueueIfNew(texInfo);
                loader.log(LogLevel.Info, $"ProcessMaterial queued: " + texInfo.OriginalTextureName + " from " + texInfo.Renderer?.name);
            }

            return queued;
        }
    }
}
