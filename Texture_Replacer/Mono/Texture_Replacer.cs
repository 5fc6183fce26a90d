using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx.Logging;
using UnityEngine;
using HarmonyLib;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;

// Note:Interval_SceneScan always OFF when pathces succeeded

namespace Texture_Replacer
{
    /// <summary>
    /// Setup makes a single instance of this component. Nearly all state is static, so the nested
    /// Harmony patch classes can read and change it without a reference to the component. Those
    /// patches run as static methods inside the game's own calls.
    /// </summary>
    public class Texture_Replacer : MonoBehaviour
    {
        /// <summary>
        /// Also the name of the hidden GameObject that Setup creates to host the component.
        /// </summary>
        public const string MODNAME = "Texture_Replacer";
        public const string AUTHOR = "zenleza";
        public const string GUID = "com.zenleza.Texture_Replacer";
        public const string VERSION = "1.2.0.1";

        /// <summary>
        /// Created in Start with its own Harmony ID. Every hook applied by the TryPatch methods
        /// goes through this one instance.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// Kept in a static field for the life of the process. Its events arrive on a pool thread,
        /// and the handlers installed in Init only forward them to mainThreadActions instead of
        /// handling them there.
        /// </summary>
        private static FileSystemWatcher watcher;

        /// <summary>
        /// Set by Setup. UpdateMaterialWithNewTexture is static and uses this to reach the instance
        /// method ForceCubismRefresh.
        /// </summary>
        internal static Texture_Replacer Instance { get; private set; }
        /// <summary>
        /// Assigned once by Init. A second call to Init sees it non-null and throws, so no second
        /// host object or file watcher is created.
        /// </summary>
        public static loader Loader { get; private set; }

        // Wrappers for methods missing in Mono/IL2CPP
        private static MethodInfo EncodeToPNG_ImageConversion = null;
        /// <summary>
        /// The instance method Texture2D.EncodeToPNG. EncodeToPNGEx tries it only after the static
        /// ImageConversion.EncodeToPNG held in the field above.
        /// </summary>
        private static MethodInfo EncodeToPNG_Texture2D = null;
        /// <summary>
        /// The static ImageConversion.LoadImage chosen in Init, preferring the overload with a bool
        /// argument. When this is null, LoadImageToTexture looks up Texture2D.LoadImage(byte[]) on
        /// each call instead.
        /// </summary>
        private static MethodInfo LoadImage_ImageConversion = null;
        /// <summary>
        /// True only when Start found Scene.GetRootGameObjects. When false, the scene walk collects
        /// parentless transforms through FindObjectsOfType, and GetActiveSceneName falls back to
        /// Application.loadedLevelName.
        /// </summary>
        private static bool IsSupportSceneManager = false;

        /// <summary>
        /// Keyed by PNG file name without extension, such as "hero" or "hero_0a1b2c3d". getImages
        /// rebuilds it from disk. ChangeTextures overwrites entries with those of the chosen select
        /// set. The file watcher triggers a rebuild whenever a file appears, disappears or is
        /// renamed.
        /// </summary>
        internal static Dictionary<string, ReplacementData> replacement_data = new Dictionary<string, ReplacementData>();
        /// <summary>
        /// Instance IDs already handled in dump mode, so each texture object is read back and
        /// written at most once per dump session. An ID is added even when nothing was written.
        /// Alt-F11 clears the set.
        /// </summary>
        internal static readonly HashSet<int> dumped_instance_ids = new HashSet<int>();
        /// <summary>
        /// Original texture IDs whose replacement has been applied. If such an ID also has a live
        /// entry in originalToNewTextureMap, ProcessTextureInternal re-applies that texture instead
        /// of reading the file again.
        /// </summary>
        internal static readonly HashSet<int> replaced_instance_ids = new HashSet<int>();
        /// <summary>
        /// IDs of textures that were created or recorded as replacements. ProcessTextureInternal
        /// refuses these at once, so a replacement that shows up in a scan or hook is never treated
        /// as a new original.
        /// </summary>
        internal static readonly HashSet<int> new_texture_ids = new HashSet<int>();
        /// <summary>
        /// Maps an original ID to its replacement's ID, so that dropping a mapping can also remove
        /// that ID from new_texture_ids. ChangeTextures, PerformGC and Watcher_Changed rely on this
        /// when they drop mappings.
        /// </summary>
        internal static readonly Dictionary<int, int> original_to_new_id_map = new Dictionary<int, int>();
        /// <summary>
        /// SceneManager.GetActiveScene, Scene.GetRootGameObjects and Scene.name are reached through
        /// reflection. They stay null where the types do not exist, and every caller checks them
        /// before use.
        /// </summary>
        private static MethodInfo getActiveSceneMethod = null;
        private static MethodInfo getRootGameObjectsMethod = null;
        private static PropertyInfo sceneNameProperty = null;
        /// <summary>
        /// An object moved into the DontDestroyOnLoad scene. Its scene property is the handle the
        /// walk uses to reach that scene's root objects, which SceneManager.GetSceneAt does not
        /// list.
        /// </summary>
        private static GameObject ddolAnchor = null;

        /// <summary>
        /// Checksum strings of eight lowercase hex digits, keyed by texture instance ID. MakeCrc32
        /// and MakeCrc32_async fill it, and UpdateMaterialWithNewTexture copies an entry to a
        /// replacement's ID so no texture is read back twice. Alt-F11 clears it; PerformGC leaves
        /// it alone.
        /// </summary>
        internal static Dictionary<int, string> original_crc32_cache = new Dictionary<int, string>();
        /// <summary>
        /// Set by Init to ModImages under the plugin folder. The file watcher and getImages read
        /// it.
        /// </summary>
        public static string imagesPath { get; set; } = "";
        public static string imagesDumpPath { get; set; } = "";
        /// <summary>
        /// Name of the scene last prepared for scanning. DoMain compares it each idle pass, but
        /// only when the sceneLoaded event could not be subscribed.
        /// </summary>
        private static String OldSceneName = string.Empty;
        /// <summary>
        /// Number of full hierarchy walks still owed. request_sceneScan sets it to two, and each
        /// finished walk lowers it by one. Reaching zero while isPerformingGC is set runs
        /// PerformGC.
        /// </summary>
        private static int sceneScansRemaining = 0;
        private static bool IsDoingDump = false;
        /// <summary>
        /// Earliest time of the next idle pass in DoMain. It is null until the first pass, which
        /// therefore always runs, and is set one check_span ahead at the end of each pass.
        /// </summary>
        private static DateTime? next_check = null;
        /// <summary>
        /// Texture sets taken from subfolders of ModImages/select, in sorted path order. F12 steps
        /// through them.
        /// </summary>
        private static List<SelectTexture> select_textures = new List<SelectTexture>();
        /// <summary>
        /// Stays -1 while no select set exists, which also hides the F12 hint and disables the key.
        /// getImages moves it to 0 once sets are found, and it then keeps its value across
        /// rebuilds.
        /// </summary>
        private static int select_textures_index = -1;
        /// <summary>
        /// Also compared with path segments in getImages, so renaming it changes where select
        /// folders are recognised.
        /// </summary>
        private static string imagesPath_str = "ModImages";
        private static string imagesDumpPath_str = "ModImagesDump";
        /// <summary>
        /// Compared with a lowercased path segment, so the select folder may be written in any
        /// case.
        /// </summary>
        private static string select_folder = "select";
        /// <summary>
        /// In dump mode, queued textures are written to disk instead of replaced, and most hooks
        /// return early. Dumping is therefore fed by the scene walks that DoMain keeps requesting
        /// while this is true.
        /// </summary>
        public static bool bOnDumping = false;

        /// <summary>
        /// The platform's set from Path.GetInvalidFileNameChars. toValidFilename uses it to turn
        /// texture names into file names and lookup keys.
        /// </summary>
        private static char[] invalid = Path.GetInvalidFileNameChars();
        /// <summary>
        /// Set by CheckAsyncTaskSupport. When true, file reads, checksums and dump writes are
        /// handed to the thread pool instead of running inline on the main thread.
        /// </summary>
        internal static bool bUseAsync = false;
        /// <summary>
        /// True once DoMainCoroutine has started. OnGUI then stops calling DoMain itself, since
        /// OnGUI may run several times a frame.
        /// </summary>
        private static bool bUseCoroutine = false;
        /// <summary>
        /// The Texture2D constructor chosen by CheckTexture2DConstructorSupport. CreateTexture2D
        /// decides its arguments from this constructor's parameter count and types.
        /// </summary>
        private static ConstructorInfo texture2DConstructor = null;
        /// <summary>
        /// When true, each idle pass of DoMain requests an unforced scan. F11 without modifiers
        /// toggles it.
        /// </summary>
        private static bool bInterval_SceneScan = true;

        // For scene scan
        // Declares the stack to hold transforms.
        private static Stack<Transform> transformStack = new Stack<Transform>();
        // A flag to track if scan is in progress.
        private static bool isScanningSceneObjects = false;
        /// <summary>
        /// Maps an original texture ID to the texture the hooks swap in. The value is the original
        /// object itself when that texture was loaded in place but still mapped, as for Live2D and
        /// Anima2D records. That is why OnGUI and PerformGC compare IDs before destroying a value.
        /// </summary>
        private readonly static Dictionary<int, Texture> originalToNewTextureMap = new Dictionary<int, Texture>();
        /// <summary>
        /// Maps an original ID to the name used to look up its file. The watcher and ChangeTextures
        /// compare the sanitized form of this name with a file's BaseName to find which textures to
        /// redo.
        /// </summary>
        internal static Dictionary<int, string> replaced_texture_names = new Dictionary<int, string>();
        /// <summary>
        /// Guarded by queueLock. EnqueueIfNew keeps at most one entry per texture ID and Image
        /// component.
        /// </summary>
        private static readonly Queue<TextureInfo> pendingProcessingQueue = new Queue<TextureInfo>();
        /// <summary>
        /// IDs whose checksum is being computed. An ID leaves the set when its callback runs or
        /// when the synchronous check throws. This is the only set IsTexturePendingOrProcessed
        /// consults.
        /// </summary>
        private static readonly HashSet<int> processingCrcCalculation = new HashSet<int>();
        /// <summary>
        /// Guards pendingProcessingQueue, processingCrcCalculation and gc_seen_ids, which the
        /// hooks, the walk and the checksum callbacks all touch.
        /// </summary>
        private static readonly object queueLock = new object();

        // For Unity Event
        private static EventInfo sceneLoadedEvent = null;
        /// <summary>
        /// The delegate added to SceneManager.sceneLoaded. Once it is added, bUseSceneLoadedEvent
        /// turns off the name-comparison fallback in DoMain.
        /// </summary>
        private static Delegate onSceneLoadedAction = null;
        private static bool bUseSceneLoadedEvent = false;

        // For UI
        private static Type imageType = null;
        /// <summary>
        /// All of these are looked up in Start and stay null when uGUI is absent. Every use checks
        /// them first, so missing members only disable the related branch.
        /// </summary>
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
        /// <summary>
        /// GameObject.scene. It is used only with ddolAnchor, to get the DontDestroyOnLoad scene
        /// object.
        /// </summary>
        private static PropertyInfo gameObjectSceneProperty = null;

        /// <summary>
        /// Set by PrepareForNewSceneScan. While true, every texture met by a walk or by
        /// ProcessTexture is added to gc_seen_ids. PerformGC runs when the last owed walk ends.
        /// </summary>
        private static bool isPerformingGC = false;
        /// <summary>
        /// IDs met during the current walk. The set is cleared when each walk starts, so PerformGC
        /// keeps only what the final walk saw.
        /// </summary>
        private static HashSet<int> gc_seen_ids = new HashSet<int>();

        /// <summary>
        /// UI.RawImage and its texture property, resolved in Start. The RawImage step of the walk
        /// is skipped when either is null.
        /// </summary>
        private static Type rawImageType = null;
        private static PropertyInfo rawImageTextureProperty = null;

        /// <summary>
        /// Material.GetTexturePropertyNames where the engine has it.
        /// GetMaterialTexturePropertyNames falls back to the fixed list when it is null.
        /// </summary>
        private static MethodInfo getTexturePropertyNamesMethod = null;
        /// <summary>
        /// Always probed by ProcessMaterial and by the scanner. When GetTexturePropertyNames
        /// exists, the shader's own property names are added after these.
        /// </summary>
        public static readonly string[] commonTexturePropertyNames = new string[] {
            "_MainTex", "_BumpMap", "_SpecGlossMap", "_ParallaxMap", "_OcclusionMap",
            "_EmissionMap", "_DetailMask", "_DetailAlbedoMap", "_DetailNormalMap",
            "_MetallicGlossMap", "_Illum", "_SpecMap"
        };

        /// <summary>
        /// Live2D Cubism types and accessors, found by name in Start. They all stay null when the
        /// game has no Live2D, and the Live2D steps are skipped.
        /// </summary>
        private static Type cubismRendererType = null;
        private static PropertyInfo mainTextureProperty = null;
        private static MethodInfo cubismGetMainTextureMethod = null;
        private static MethodInfo cubismSetMainTextureMethod = null;
        private static Type cubismModelType = null;
        private static Type cubismDrawableType = null;
        /// <summary>
        /// TextureIndex of a Cubism drawable. It is resolved only when both the drawable and model
        /// types were found.
        /// </summary>
        private static PropertyInfo cubismDrawableTextureIndexProperty = null;

        /// <summary>
        /// Set only by TryPatchAnima2D. The Anima2D step of the walk runs only when this type was
        /// found.
        /// </summary>
        private static Type animaSpriteMeshInstanceType = null;

        /// <summary>
        /// Spine types and accessors, found by name in Start. The atlas route needs
        /// skeletonDataAssetProperty, atlasAssetsField and atlasMaterialsProperty all together;
        /// otherwise the override and material route is used.
        /// </summary>
        private static Type skeletonGraphicType = null;
        private static Type skeletonSubmeshGraphicType = null;
        private static PropertyInfo skeletonDataAssetProperty = null;
        private static FieldInfo atlasAssetsField = null;
        private static PropertyInfo atlasMaterialsProperty = null;
        private static PropertyInfo skeletonGraphicMaterialProperty = null;
        private static PropertyInfo skeletonGraphicMainTextureProperty = null;
        private static MethodInfo skeletonGraphicGetOverrideTexture = null;
        private static MethodInfo skeletonGraphicSetOverrideTexture = null;

        /// <summary>
        /// Work that must run on the main thread, drained at the start of DoMain. The queue is also
        /// its own lock object, because the watcher and the pool threads add to it.
        /// </summary>
        private static readonly Queue<Action> mainThreadActions = new Queue<Action>();
        /// <summary>
        /// Work meant for the thread pool. DoMain hands all of it to ThreadPool.QueueUserWorkItem
        /// once per call.
        /// </summary>
        private static readonly Queue<Action> backgroundActions = new Queue<Action>();

        /// <summary>
        /// Null when the engine version string did not parse. isEarlyUGUI then stays false.
        /// </summary>
        private static System.Version unityVersion = null;
        /// <summary>
        /// True below version 5.4. For Image records, ProcessTextureReplacement then always builds
        /// a new texture instead of loading in place.
        /// </summary>
        private static bool isEarlyUGUI = false;

        /// <summary>
        /// Banner text that OnGUI shows while dtStartToast is set.
        /// </summary>
        private static string toast_txt = "";
        /// <summary>
        /// When the banner was started. OnGUI clears it after two seconds, or when drawing the
        /// banner throws.
        /// </summary>
        private static DateTime? dtStartToast = null;
        /// <summary>
        /// Files written in the current dump batch. It is reset after the completion banner is
        /// shown.
        /// </summary>
        private static int dumped_count = 0;

        /// <summary>
        /// Budget for draining the pending queue per DoMain call. The loop checks it after each
        /// item, so at least one item is handled every call even if that item alone exceeds the
        /// budget.
        /// </summary>
        private TimeSpan LoopTimeLimit = new TimeSpan(0, 0, 0, 0, 1);
        /// <summary>
        /// Budget for the hierarchy walk per DoMain call. It is checked after each transform, so at
        /// least one transform is visited per call.
        /// </summary>
        private TimeSpan LoopTimeLimit_ScanScene = new TimeSpan(0, 0, 0, 0, 5);
        /// <summary>
        /// Gap between idle passes of DoMain while no walk is in progress and nothing is queued.
        /// </summary>
        private TimeSpan check_span = new TimeSpan(0, 0, 0, 1, 0);

        /// <summary>
        /// A named texture set taken from one subfolder of ModImages/select. ChangeTextures copies
        /// its items over replacement_data.
        /// </summary>
        public class SelectTexture
        {
            public string SelectName;
            /// <summary>
            /// Keyed like replacement_data. getImages keeps the first file found for each key
            /// within the set.
            /// </summary>
            public Dictionary<string, ReplacementData> items;

            public SelectTexture(string name = "")
            {
                SelectName = name;
                items = new Dictionary<string, ReplacementData>();
            }

            public bool IsExistItemKey(string itemkey)
            {
                return items.ContainsKey(itemkey);
            }
        }

        /// <summary>
        /// One PNG file. Key is its name without extension. BaseName drops a final "_" plus eight
        /// hex digits, and isUseCRC32 records whether that suffix was present.
        /// </summary>
        public class ReplacementData
        {
            public string Key { get; set; }
            public string BaseName { get; set; }
            public string FilePath { get; set; }
            public bool isUseCRC32 { get; set; }
        }

        /// <summary>
        /// One texture found in the game, plus where it was found. The component property that is
        /// set decides which branch UpdateMaterialWithNewTexture takes. MaterialIndex also carries
        /// a marker: zero or more is a renderer material slot, -1 is a material or UI find, -2 a
        /// SpriteRenderer, -3 a RawImage and -6 a Live2D renderer.
        /// </summary>
        public class TextureInfo
        {
            private Renderer _renderer;
            private Component _rawImageComponent;
            private Component _imageComponent;
            private Component _canvasRendererComponent;
            private Component _skeletonGraphicComponent;
            private Component _cubismModelComponent;
            private Component _cubismRendererComponent;
            private Component _anima2DComponent;
            private string _originalTextureName;

            public int CubismTextureIndex { get; set; }
            public int MaterialIndex { get; set; }
            /// <summary>
            /// The material property to write, such as _MainTex. It stays empty for UI records,
            /// which do not use a material slot.
            /// </summary>
            public string PropertyName { get; set; }
            public Texture OriginalTexture { get; }
            public string OriginalTextureName
            {
                get { return _originalTextureName; }
                set
                {
                    _originalTextureName = value;
                }
            }
            /// <summary>
            /// Read once in the constructor, so the ID stays usable as a table key after the
            /// texture is destroyed.
            /// </summary>
            public int OriginalTextureInstanceID { get; set; }

            /// <summary>
            /// Takes the name and ID from the texture immediately; the texture must not be null.
            /// The name may be empty, in which case each component setter below tries to derive
            /// one.
            /// </summary>
            public TextureInfo(Texture originalTexture)
            {
                OriginalTexture = originalTexture;
                OriginalTextureName = originalTexture.name;
                _originalTextureName = originalTexture.name;
                OriginalTextureInstanceID = GetTextureId(originalTexture);
            }

            public Renderer Renderer
            {
                get { return _renderer; }
                set
                {
                    _renderer = value;
                    // Every component setter except CubismModelComponent re-runs the empty-name
                    // fallback. With an object initializer, the first component assigned that has
                    // a name decides.
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component RawImageComponent
            {
                get { return _rawImageComponent; }
                set
                {
                    _rawImageComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component ImageComponent
            {
                get { return _imageComponent; }
                set
                {
                    _imageComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component CanvasRendererComponent
            {
                get { return _canvasRendererComponent; }
                set
                {
                    _canvasRendererComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component CubismModelComponent
            {
                get { return _cubismModelComponent; }
                set
                {
                    _cubismModelComponent = value;
                }
            }

            public Component CubismRendererComponent
            {
                get { return _cubismRendererComponent; }
                set
                {
                    _cubismRendererComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component Anima2DComponent
            {
                get { return _anima2DComponent; }
                set
                {
                    _anima2DComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            public Component SkeletonGraphicComponent
            {
                get { return _skeletonGraphicComponent; }
                set
                {
                    _skeletonGraphicComponent = value;
                    UpdateOriginalTextureNameIfEmpty();
                }
            }

            /// <summary>
            /// Fills an empty name from the first named component, checked in a fixed order:
            /// renderer, Live2D renderer, Anima2D, RawImage, Image, CanvasRenderer, then Spine. For
            /// example, an unnamed texture whose record gets a RawImage on an object named "Banner"
            /// becomes "Banner", and lookups then search replacement_data for "Banner".
            /// </summary>
            private void UpdateOriginalTextureNameIfEmpty()
            {
                if (string.IsNullOrEmpty(_originalTextureName))
                {
                    string candidateName = null;
                    if (_renderer != null && !string.IsNullOrEmpty(_renderer.name))
                    {
                        candidateName = _renderer.name;
                    }
                    else if (_renderer is SpriteRenderer sr && !string.IsNullOrEmpty(sr.name))
                    {
                        candidateName = sr.name;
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

                    // Characters that are not allowed in file names become underscores before the
                    // name is used as a lookup key.
                    candidateName = candidateName == null ? null : Texture_Replacer.toValidFilename(candidateName);
                    if (!string.IsNullOrEmpty(candidateName))
                    {
                        this._originalTextureName = candidateName;
                        // The texture itself is renamed only when it had no name. Later name
                        // checks on the texture, such as IsReplacementCandidate(Texture) in
                        // EnqueuePendingProcessingQueue, then see the same name as the record.
                        if (string.IsNullOrEmpty(OriginalTexture.name))
                        {
                            OriginalTexture.name = candidateName;
                        }
                    }
                }
            }

            /// <summary>
            /// Unity's overloaded null test makes this false for a destroyed texture, so every
            /// caller skips records whose texture is gone.
            /// </summary>
            public bool TryGetOriginalTexture(out Texture texture)
            {
                texture = OriginalTexture;
                return texture != null;
            }
        }

        /// <summary>
        /// Table-driven CRC32 over the PNG bytes. Its eight-digit hex output names dumped files and
        /// is compared with the suffix of replacement files.
        /// </summary>
        internal static class Crc32
        {
            private static readonly uint[] table;
            /// <summary>
            /// Builds one entry per byte value. Each value is shifted right eight times, and the
            /// reflected polynomial is applied whenever the low bit is set.
            /// </summary>
            static Crc32()
            {
                const uint poly = 0xedb88320;
                table = new uint[256];
                for (uint i = 0; i < 256; i++)
                {
                    uint temp = i;
                    for (int j = 0; j < 8; j++)
                    {
                        if ((temp & 1) == 1)
                        {
                            temp = (temp >> 1) ^ poly;
                        }
                        else
                        {
                            temp >>= 1;
                        }
                    }
                    table[i] = temp;
                }
            }
            /// <summary>
            /// Starts from all ones, folds in each byte through the table using the low byte of the
            /// running value, and inverts the result at the end.
            /// </summary>
            public static uint Compute(byte[] bytes)
            {
                uint crc = 0xffffffff;
                foreach (byte b in bytes)
                {
                    crc = (crc >> 8) ^ table[(crc & 0xff) ^ b];
                }
                return ~crc;
            }
        }

        /// <summary>
        /// Creates the host object, keeps it across scene loads and hides it from the hierarchy.
        /// Unity runs the new component's Start later, after Init has returned, so the paths and
        /// tables are filled by then.
        /// </summary>
        internal static void Setup()
        {
            GameObject gameObject = new GameObject(MODNAME);
            DontDestroyOnLoad(gameObject);
            gameObject.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSaveInEditor | HideFlags.NotEditable;
            Instance = gameObject.AddComponent<Texture_Replacer>();
        }

        /// <summary>
        /// Entry point, called once by the loader. It guards against reuse, creates the host,
        /// resolves the PNG helpers, loads the file table and starts the folder watcher. Hook setup
        /// and reflection over game types wait for Start.
        /// </summary>
        public static void Init(loader loader)
        {
            if (Loader != null)
            {
                throw new Exception("Texture_Replacer is already loaded.");
            }
            Loader = loader;
            Setup();
            try
            {
                // The assembly-qualified lookup returns null on engines without ImageConversion.
                // The Texture2D instance methods are then the only route.
                Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");
                if (imageConversionType != null)
                {
                    BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
                    EncodeToPNG_ImageConversion = imageConversionType.GetMethod("EncodeToPNG", flags, null, new Type[] { typeof(Texture2D) }, null);
                    // Scans every LoadImage overload. The (Texture2D, byte[], bool) form ends the
                    // loop. A (Texture2D, byte[]) form is kept but can still be replaced by a
                    // three-parameter form found later.
                    foreach (MethodInfo method in imageConversionType.GetMethods(flags))
                    {
                        if (method.Name == "LoadImage")
                        {
                            ParameterInfo[] parameters = method.GetParameters();
                            bool hasBytes = parameters.Length > 1 && parameters[1].ParameterType == typeof(byte[]);
                            if (parameters.Length == 3 && parameters[0].ParameterType == typeof(Texture2D) && hasBytes && parameters[2].ParameterType == typeof(bool))
                            {
                                LoadImage_ImageConversion = method;
                                break;
                            }
                            if (parameters.Length == 2 && parameters[0].ParameterType == typeof(Texture2D) && hasBytes)
                            {
                                LoadImage_ImageConversion = method;
                            }
                        }
                    }
                }
                // Resolved even when the ImageConversion version was found, so EncodeToPNGEx has a
                // second route if the first one fails.
                EncodeToPNG_Texture2D = typeof(Texture2D).GetMethod("EncodeToPNG", BindingFlags.Public | BindingFlags.Instance);
            }
            catch { }

            try
            {
                // Both folders sit under the BepInEx plugin folder. Only the image folder is
                // created here, by getImages; the dump folder and its scene subfolders are created
                // on first write.
                imagesPath = Path.Combine(BepInEx.Paths.PluginPath, imagesPath_str);
                imagesDumpPath = Path.Combine(BepInEx.Paths.PluginPath, imagesDumpPath_str);
                // Must come before the watcher is set up. It creates the image folder that the
                // watcher's Path needs, and it fills replacement_data and select_textures before
                // the select hint below reads the index.
                getImages();
                global::Texture_Replacer.loader.log(LogLevel.Info, "Press ALT-F11 to dumps all texture2D images on Scene.", true);
                if (select_textures_index > -1)
                {
                    global::Texture_Replacer.loader.log(LogLevel.Info, "Press F12 to apply the select textures.", true);
                }
                watcher = new FileSystemWatcher();
                watcher.Path = imagesPath;
                // File name changes raise Created, Deleted and Renamed, and size changes raise
                // Changed. These are the events Watcher_Changed tells apart.
                watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
                // The watcher raises its events on a pool thread, so Watcher_Changed is queued
                // to run on the main thread, where the tables and Unity objects are used.
                FileSystemEventHandler onMainThread = (sender, e) => { lock (mainThreadActions) { mainThreadActions.Enqueue(() => Watcher_Changed(sender, e)); } };
                watcher.Changed += onMainThread;
                watcher.Created += onMainThread;
                watcher.Deleted += onMainThread;
                // Renamed uses its own handler type, so it is adapted to the shared handler.
                // RenamedEventArgs is a FileSystemEventArgs.
                watcher.Renamed += (sender, e) => onMainThread(sender, e);
                watcher.Filter = "*.png";
                // Includes subfolders, so edits under select are seen as well.
                watcher.IncludeSubdirectories = true;
                watcher.EnableRaisingEvents = true;
            }
            catch (Exception ex)
            {
                global::Texture_Replacer.loader.log(LogLevel.Info, "instance Init Error " + ex.Message, false);
            }
        }

        /// <summary>
        /// Runs on the main thread: the watcher's events are queued through mainThreadActions.
        /// </summary>
        private static void Watcher_Changed(object sender, FileSystemEventArgs e)
        {
            loader.log(LogLevel.Info, $"File system event: {e.ChangeType} for {e.Name}");
            // Adding, removing or renaming a file rebuilds the whole table from disk. When select
            // sets exist, that rebuild re-applies the current set through ChangeTextures, which
            // forces a scan. The return also skips the per-texture reload below.
            if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Deleted || e.ChangeType == WatcherChangeTypes.Renamed)
            {
                getImages();
                return;
            }

            // A content change matters only for a file that is already in the table. The key is
            // the full file name, so a CRC-suffixed file is found by its own key and then matched
            // to textures through its BaseName.
            string key = Path.GetFileNameWithoutExtension(e.Name);
            if (!replacement_data.TryGetValue(key, out ReplacementData data))
            {
                return;
            }

            // Collects the textures to redo. For example, a change to "hero_0a1b2c3d.png" collects
            // every ID recorded under "hero", because both share the BaseName "hero".
            List<int> idsToReload = new List<int>();
            try
            {
                foreach (var kvp in replaced_texture_names)
                {
                    if (toValidFilename(kvp.Value) == data.BaseName)
                    {
                        idsToReload.Add(kvp.Key);
                    }
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error reading replaced_texture_names in Watcher_Changed: " + ex.Message);
            }

            foreach (int id in idsToReload)
            {
                bool reloaded = false;
                // A texture with a live replacement is refilled in place from the file, so every
                // holder of that replacement sees the new pixels without any reassignment. The
                // work is queued rather than run here. ProcessMainThreadActions keeps dequeuing
                // until the queue is empty, so it still runs within the current drain.
                if (originalToNewTextureMap.TryGetValue(id, out Texture newTex) && newTex != null)
                {
                    string filePath = data.FilePath;
                    lock (mainThreadActions)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            try
                            {
                                // Checked again when the action runs, so a file removed in the
                                // meantime is skipped instead of raising an exception.
                                if (File.Exists(filePath))
                                {
                                    byte[] fileData = File.ReadAllBytes(filePath);
                                    if (LoadImageToTexture(newTex, fileData))
                                    {
                                        loader.log(LogLevel.Info, $"[Hot Reload] Updated texture pixels for ID {id} ({data.BaseName})");
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                loader.log(LogLevel.Info, $"[Hot Reload] Failed to update texture ID {id}: {ex.Message}");
                            }
                        });
                    }
                    reloaded = true;
                }

                // Otherwise the ID loses its replaced flag, so the forced scan below can replace
                // it again. The mapping cleanup inside runs only when the map still holds this ID
                // with a null or destroyed texture.
                if (!reloaded && replaced_instance_ids.Contains(id))
                {
                    replaced_instance_ids.Remove(id);
                    loader.log(LogLevel.Info, $"  File changed: Resetting status for texture ID {id} ({data.BaseName}) to allow re-replacement.");
                    if (originalToNewTextureMap.TryGetValue(id, out Texture oldTex))
                    {
                        originalToNewTextureMap.Remove(id);
                        if (original_to_new_id_map.TryGetValue(id, out int newId))
                        {
                            new_texture_ids.Remove(newId);
                            original_to_new_id_map.Remove(id);
                        }
                        loader.log(LogLevel.Info, $"  Also removed mapping for original ID {id} to allow re-creation.");

                        // Spine graphics whose override still points at the dropped texture get
                        // their override cleared. Invoking the setter with a one-element array
                        // passes null.
                        if (skeletonGraphicType != null && skeletonGraphicSetOverrideTexture != null)
                        {
                            foreach (UnityEngine.Object skeletonGraphic in UnityEngine.Object.FindObjectsOfType(skeletonGraphicType))
                            {
                                try
                                {
                                    Texture overrideTex = skeletonGraphicGetOverrideTexture.Invoke(skeletonGraphic, null) as Texture;
                                    if (overrideTex != null && overrideTex == oldTex)
                                    {
                                        skeletonGraphicSetOverrideTexture.Invoke(skeletonGraphic, new object[1]);
                                        loader.log(LogLevel.Info, "  Reset OverrideTexture on " + skeletonGraphic.name + " to null.");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    loader.log(LogLevel.Info, "  Failed to reset OverrideTexture on a SkeletonGraphic: " + ex.Message);
                                }
                            }
                        }
                    }
                }
            }
            // Forced, so the two walks restart even when some are still owed from an earlier
            // request.
            request_sceneScan(true);
        }

        /// <summary>
        /// Parses a file path into a ReplacementData and stores it under its key, replacing any
        /// entry with the same key. CreateReplacementData below does the same parsing without
        /// storing.
        /// </summary>
        private static void AddReplacementData(string filePath)
        {
            // Matches only a final underscore followed by exactly eight hex digits.
            // "cape_0a1b2c3d" gives BaseName "cape" with a CRC check, while "cape_01" and
            // "cape0a1b2c3d" are taken as plain names.
            var crc32pattern = new Regex(@"_([0-9a-fA-F]{8})$"); // Regex for _<8-char-hex-crc32>
            String key = Path.GetFileNameWithoutExtension(filePath);
            string baseName = key;
            bool requiresCRC = false;
            Match match = crc32pattern.Match(key);
            if (match.Success)
            {
                baseName = key.Substring(0, match.Index);
                requiresCRC = true;
            }
            replacement_data[key] = new ReplacementData
            {
                Key = key,
                BaseName = baseName,
                FilePath = filePath,
                isUseCRC32 = requiresCRC
            };
            loader.log(LogLevel.Info, "Added/Updated replacement data for key: " + key);
        }

        /// <summary>
        /// Runs once, after Init. It resolves optional engine and middleware APIs through
        /// reflection, each in its own try so a missing one only disables its feature. It then
        /// starts the per-frame loop, applies the Harmony hooks and creates the anchor used to
        /// reach the DontDestroyOnLoad scene.
        /// </summary>
        private void Start()
        {
            try
            {
                // Keeps the leading three dot-separated numbers of the engine version string and
                // drops any suffix after them, so System.Version can parse it.
                Match versionMatch = Regex.Match(Application.unityVersion, @"^(\d+\.\d+\.\d+)");
                if (versionMatch.Success)
                {
                    unityVersion = new System.Version(versionMatch.Groups[1].Value);
                    loader.log(LogLevel.Info, $"Detected Unity Version: {unityVersion}");
                }
                // Version treats missing parts as lower, so a parsed x.y.z of 5.4.0 or above is
                // not early while any 5.3.x is. If parsing failed, unityVersion is null and the
                // flag stays false.
                isEarlyUGUI = unityVersion != null && unityVersion < new System.Version(5, 4);
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Failed to parse Unity version: " + ex.Message);
            }

            try
            {
                // Null on engines without SceneManagement. The scene walk and scene names then use
                // their older fallbacks.
                Type sceneManagerType = Type.GetType("UnityEngine.SceneManagement.SceneManager, UnityEngine.CoreModule");
                if (sceneManagerType != null)
                {
                    getActiveSceneMethod = sceneManagerType.GetMethod("GetActiveScene", BindingFlags.Public | BindingFlags.Static);
                    Type sceneType = Type.GetType("UnityEngine.SceneManagement.Scene, UnityEngine.CoreModule");
                    if (getActiveSceneMethod != null && sceneType != null)
                    {
                        sceneNameProperty = sceneType.GetProperty("name", BindingFlags.Public | BindingFlags.Instance);
                        // The parameterless overload is asked for explicitly, so an overload that
                        // fills a list is not picked.
                        getRootGameObjectsMethod = sceneType.GetMethod("GetRootGameObjects", BindingFlags.Public | BindingFlags.Instance, null, new Type[0], null);
                    }
                    // The walk needs GetRootGameObjects; having only GetActiveScene is not enough
                    // to enable the SceneManager route.
                    IsSupportSceneManager = getRootGameObjectsMethod != null;

                    // The event's handler type is generic over the Scene and load-mode types, and
                    // its type arguments are read below.
                    sceneLoadedEvent = sceneManagerType.GetEvent("sceneLoaded", BindingFlags.Public | BindingFlags.Static);
                    if (sceneLoadedEvent != null)
                    {
                        // The handler is generic, made with the event's own argument types, so
                        // the delegate binds to them without referring to the Scene type at
                        // compile time.
                        MethodInfo handler = typeof(Texture_Replacer).GetMethod("OnSceneLoaded", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(sceneLoadedEvent.EventHandlerType.GetGenericArguments());
                        onSceneLoadedAction = Delegate.CreateDelegate(sceneLoadedEvent.EventHandlerType, handler);
                        // A static event, so the target passed is null.
                        sceneLoadedEvent.AddEventHandler(null, onSceneLoadedAction);
                        bUseSceneLoadedEvent = true;
                        // The scene already loaded raised its event before this subscription, so
                        // it is scanned as a new scene here.
                        PrepareForNewSceneScan();
                        loader.log(LogLevel.Info, "Successfully subscribed to SceneManager.sceneLoaded event via reflection.");
                    }
                }
            }
            catch { }

            try
            {
                // Present on newer engines. It lets the scanner probe every texture slot a shader
                // declares, not only the fixed list.
                getTexturePropertyNamesMethod = typeof(Material).GetMethod("GetTexturePropertyNames", BindingFlags.Public | BindingFlags.Instance, null, new Type[0], null);
                if (getTexturePropertyNamesMethod != null)
                {
                    loader.log(LogLevel.Info, "Material.GetTexturePropertyNames method found. Dynamic texture property scanning enabled.");
                }
            }
            catch { }

            try
            {
                // Used only with ddolAnchor, to get the DontDestroyOnLoad scene object.
                gameObjectSceneProperty = typeof(GameObject).GetProperty("scene", BindingFlags.Public | BindingFlags.Instance);
            }
            catch { }

            try
            {
                // Assembly-qualified lookup in the UnityEngine.UI assembly. It returns null when
                // the game does not load uGUI.
                imageType = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI");
                if (imageType != null)
                {
                    imageSpriteProperty = imageType.GetProperty("sprite", BindingFlags.Public | BindingFlags.Instance);
                    imageOverrideSpriteProperty = imageType.GetProperty("overrideSprite", BindingFlags.Public | BindingFlags.Instance);
                    imageMainTextureProperty = imageType.GetProperty("mainTexture", BindingFlags.Public | BindingFlags.Instance);
                    imageTypeProperty = imageType.GetProperty("type", BindingFlags.Public | BindingFlags.Instance);
                    imagePreserveAspectProperty = imageType.GetProperty("preserveAspect", BindingFlags.Public | BindingFlags.Instance);
                    imageMaterialProperty = imageType.GetProperty("material", BindingFlags.Public | BindingFlags.Instance);
                    imageUseSpriteMeshProperty = imageType.GetProperty("useSpriteMesh", BindingFlags.Public | BindingFlags.Instance);
                    // SetAllDirty makes the Image rebuild its layout, geometry and material, which
                    // sends its texture to the CanvasRenderer again.
                    imageSetAllDirtyMethod = imageType.GetMethod("SetAllDirty", BindingFlags.Public | BindingFlags.Instance);
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Could not find UI.Image types via reflection. UI features will be disabled. Error: " + ex.Message);
            }

            try
            {
                rawImageType = Type.GetType("UnityEngine.UI.RawImage, UnityEngine.UI");
                if (rawImageType != null)
                {
                    rawImageTextureProperty = rawImageType.GetProperty("texture", BindingFlags.Public | BindingFlags.Instance);
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Could not find UI.RawImage types via reflection. This feature will be disabled. Error: " + ex.Message);
            }

            try
            {
                // Tries the split-module assembly first, then the single UnityEngine assembly used
                // by older engines.
                Type spriteType = Type.GetType("UnityEngine.Sprite, UnityEngine.CoreModule") ?? Type.GetType("UnityEngine.Sprite, UnityEngine");
                if (spriteType != null)
                {
                    spriteTextureProperty = spriteType.GetProperty("texture", BindingFlags.Public | BindingFlags.Instance);
                    spritePivotProperty = spriteType.GetProperty("pivot", BindingFlags.Public | BindingFlags.Instance);
                    spritePixelsPerUnitProperty = spriteType.GetProperty("pixelsPerUnit", BindingFlags.Public | BindingFlags.Instance);
                    loader.log(LogLevel.Info, $"Sprite reflection: pivot found: {spritePivotProperty != null}, ppu found: {spritePixelsPerUnitProperty != null}");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Could not find Sprite properties via reflection. Sprite replacement might use default values. Error: " + ex.Message);
            }

            try
            {
                // AccessTools.TypeByName searches all loaded assemblies, so these types resolve
                // wherever the Live2D code was compiled.
                cubismRendererType = AccessTools.TypeByName("Live2D.Cubism.Rendering.CubismRenderer");
                cubismModelType = AccessTools.TypeByName("Live2D.Cubism.Core.CubismModel");
                cubismDrawableType = AccessTools.TypeByName("Live2D.Cubism.Core.CubismDrawable");
                if (cubismRendererType != null)
                {
                    // Both accessors are used through reflection later: the scan reads
                    // MainTexture, and the Live2D branch of UpdateMaterialWithNewTexture writes
                    // it.
                    cubismGetMainTextureMethod = AccessTools.PropertyGetter(cubismRendererType, "MainTexture");
                    cubismSetMainTextureMethod = AccessTools.PropertySetter(cubismRendererType, "MainTexture");
                    mainTextureProperty = cubismRendererType.GetProperty("MainTexture", BindingFlags.Public | BindingFlags.Instance);
                    loader.log(LogLevel.Info, $"CubismRenderer reflection: get_MainTexture found: {cubismGetMainTextureMethod != null}, set_MainTexture found: {cubismSetMainTextureMethod != null}");
                }
                if (cubismDrawableType != null && cubismModelType != null)
                {
                    cubismDrawableTextureIndexProperty = cubismDrawableType.GetProperty("TextureIndex", BindingFlags.Public | BindingFlags.Instance);
                }
            }
            catch { }

            try
            {
                // Spine's uGUI component. The submesh variant and the atlas chain are probed only
                // when this type exists.
                skeletonGraphicType = AccessTools.TypeByName("Spine.Unity.SkeletonGraphic");
                if (skeletonGraphicType != null)
                {
                    skeletonSubmeshGraphicType = AccessTools.TypeByName("Spine.Unity.SkeletonSubmeshGraphic");
                    skeletonDataAssetProperty = skeletonGraphicType.GetProperty("SkeletonDataAsset", BindingFlags.Public | BindingFlags.Instance);
                    Type skeletonDataAssetType = AccessTools.TypeByName("Spine.Unity.SkeletonDataAsset");
                    if (skeletonDataAssetType != null)
                    {
                        // A public field on SkeletonDataAsset. UpdateMaterialWithNewTexture and
                        // the walk read it as an object array.
                        atlasAssetsField = skeletonDataAssetType.GetField("atlasAssets", BindingFlags.Public | BindingFlags.Instance);
                        Type atlasAssetBaseType = AccessTools.TypeByName("Spine.Unity.AtlasAssetBase");
                        if (atlasAssetBaseType != null)
                        {
                            atlasMaterialsProperty = atlasAssetBaseType.GetProperty("Materials", BindingFlags.Public | BindingFlags.Instance);
                        }
                    }
                    skeletonGraphicMaterialProperty = skeletonGraphicType.GetProperty("material", BindingFlags.Public | BindingFlags.Instance);
                    skeletonGraphicMainTextureProperty = skeletonGraphicType.GetProperty("mainTexture", BindingFlags.Public | BindingFlags.Instance);
                    // Looked up by accessor name with exact signatures, so only a parameterless
                    // getter and a setter taking a Texture are accepted.
                    skeletonGraphicGetOverrideTexture = skeletonGraphicType.GetMethod("get_OverrideTexture", BindingFlags.Public | BindingFlags.Instance, null, new Type[0], null);
                    skeletonGraphicSetOverrideTexture = skeletonGraphicType.GetMethod("set_OverrideTexture", BindingFlags.Public | BindingFlags.Instance, null, new Type[] { typeof(Texture) }, null);
                    loader.log(LogLevel.Info, "Spine.Unity support enabled.");
                }
            }
            catch { }

            // Both checks must finish before any replacement runs, since they choose the threading
            // route and the constructor used for new textures.
            CheckAsyncTaskSupport();
            CheckTexture2DConstructorSupport();

            try
            {
                // If the coroutine cannot start, bUseCoroutine stays false and OnGUI drives DoMain
                // instead.
                StartCoroutine(DoMainCoroutine());
                bUseCoroutine = true;
            }
            catch { }

            harmony = new Harmony("com.zenleza.Texture_Replacer.patch");
            // The + operator evaluates all four calls left to right, so every hook group is tried
            // even after one succeeds. The sum only needs to be above zero.
            if (TryPatchAnima2D() + TryPatchRendererMethods() + TryPatchUIMethods() + TryPatchRawImage() > 0)
            {
                bInterval_SceneScan = false;
            }

            // Objects in the DontDestroyOnLoad scene are not returned by GetSceneAt. This anchor's
            // scene gives the walk a way to collect that scene's roots.
            ddolAnchor = new GameObject("DDOL_Anchor_SW_Decensor");
            DontDestroyOnLoad(ddolAnchor);
            ddolAnchor.hideFlags = HideFlags.HideInHierarchy | HideFlags.DontSaveInEditor | HideFlags.NotEditable;
        }

        /// <summary>
        /// Generic so the delegate made in Start can match the event's parameter types. The
        /// arguments are ignored; the handler only starts two forced walks with cache collection.
        /// </summary>
        private static void OnSceneLoaded<TScene, TMode>(TScene scene, TMode mode)
        {
            try
            {
                loader.log(LogLevel.Info, "OnSceneLoaded event triggered. Requesting a scene scan.");
                PrepareForNewSceneScan();
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, $"Error in OnSceneLoaded event handler: {ex}");
            }
        }

        /// <summary>
        /// Applies postfixes through a local helper that counts only successful patches and skips
        /// targets that were not found. Of the postfixes resolved here, the one applied is the
        /// SetTexture postfix, on both Material.SetTexture overloads: by property name and by
        /// property ID.
        /// </summary>
        private int TryPatchUnityTextureLoading()
        {
            int successfulPatches = 0;

            void ApplyPatch(MethodBase target, MethodInfo postfix)
            {
                if (target == null)
                {
                    return;
                }
                try
                {
                    harmony.Patch(target, null, new HarmonyMethod(postfix));
                    successfulPatches++;
                    loader.log(LogLevel.Info, "Successfully patched: " + target.DeclaringType?.FullName + "." + target.Name);
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, "Failed to patch " + target.DeclaringType?.FullName + "." + target.Name + ": " + ex.Message);
                }
            }

            MethodInfo texturePostfix = AccessTools.Method(typeof(TextureLoading_Patches), "Postfix");
            MethodInfo objectPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "ObjectPostfix");
            MethodInfo objectArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "ObjectArrayPostfix");
            MethodInfo getMaterialPostfix = AccessTools.Method(typeof(Renderer_get_material_Patch), "Postfix");
            MethodInfo setTexturePostfix = AccessTools.Method(typeof(Material_SetTexture_Patch), "Postfix");
            MethodInfo getTexturePostfix = AccessTools.Method(typeof(Material_GetTexture_Patch), "Postfix");
            MethodInfo resourcesLoadPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "ResourcesLoad_Postfix");
            MethodInfo il2CppObjectArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "Il2CppObjectArrayPostfix");

            loader.log(LogLevel.Info, "Attempting to patch: Material.SetTexture(string, Texture)");
            ApplyPatch(AccessTools.Method(typeof(Material), "SetTexture", new Type[] { typeof(string), typeof(Texture) }), setTexturePostfix);
            loader.log(LogLevel.Info, "Attempting to patch: Material.SetTexture(int, Texture)");
            ApplyPatch(AccessTools.Method(typeof(Material), "SetTexture", new Type[] { typeof(int), typeof(Texture) }), setTexturePostfix);

            if (successfulPatches > 0)
            {
                loader.log(LogLevel.Info, $"Successfully applied {successfulPatches} texture loading patches.");
            }
            else
            {
                loader.log(LogLevel.Info, "Could not apply any texture loading patches.");
            }
            return successfulPatches;
        }

        /// <summary>
        /// Hooks sprite assignment on SpriteRenderer and texture assignment on CanvasRenderer.
        /// Returns how many hooks were installed.
        /// </summary>
        private int TryPatchRendererMethods()
        {
            int patchCount = 0;
            try
            {
                // The sprite property's setter, so every sprite change on any SpriteRenderer
                // passes through SetSprite_Postfix.
                MethodInfo setSprite = AccessTools.PropertySetter(typeof(SpriteRenderer), "sprite");
                if (setSprite != null)
                {
                    harmony.Patch(setSprite, null, new HarmonyMethod(AccessTools.Method(typeof(SpriteRenderer_Patches), "SetSprite_Postfix")));
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.SpriteRenderer.set_sprite");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching SpriteRenderer methods: " + ex.Message);
            }

            try
            {
                Type canvasRendererType = AccessTools.TypeByName("UnityEngine.CanvasRenderer");
                if (canvasRendererType != null)
                {
                    MethodInfo setTexture = AccessTools.Method(canvasRendererType, "SetTexture", new Type[] { typeof(Texture) });
                    if (setTexture != null)
                    {
                        // A prefix, not a postfix, so the ref texture argument can be swapped for
                        // a cached replacement before the engine uses it.
                        harmony.Patch(setTexture, new HarmonyMethod(AccessTools.Method(typeof(CanvasRenderer_Patches), "SetTexture_Prefix")));
                        patchCount++;
                        loader.log(LogLevel.Info, "Successfully patched: UnityEngine.CanvasRenderer.SetTexture");
                    }
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching CanvasRenderer methods: " + ex.Message);
            }

            try
            {
                // Only checks that uGUI is present and logs the count. No hook is applied in this
                // block.
                Type uiImageType = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI");
                Type graphicType = Type.GetType("UnityEngine.UI.Graphic, UnityEngine.UI");
                if (uiImageType == null && graphicType == null)
                {
                    return patchCount;
                }
                if (patchCount > 0)
                {
                    loader.log(LogLevel.Info, $"Successfully applied {patchCount} UI patches.");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching UI methods: " + ex.Message);
            }
            return patchCount;
        }

        /// <summary>
        /// Only Live2D hooks are installed here. Their count is added to the total that Start uses
        /// to turn off interval scanning.
        /// </summary>
        private int TryPatchUIMethods()
        {
            int patchCount = 0;
            try
            {
                patchCount += TryPatchLive2D();
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching UI methods: " + ex.Message);
            }
            return patchCount;
        }

        /// <summary>
        /// Installs a prefix on the setter of RawImage.texture, so the assigned texture can be
        /// swapped before the component stores it. Returns 1 or 0.
        /// </summary>
        private int TryPatchRawImage()
        {
            int patchCount = 0;
            try
            {
                Type rawType = Type.GetType("UnityEngine.UI.RawImage, UnityEngine.UI");
                if (rawType != null)
                {
                    MethodInfo setTexture = AccessTools.PropertySetter(rawType, "texture");
                    if (setTexture != null)
                    {
                        harmony.Patch(setTexture, new HarmonyMethod(AccessTools.Method(typeof(UI_Patches), "RawImage_SetTexture_Prefix")));
                        patchCount++;
                        loader.log(LogLevel.Info, "Successfully patched: UnityEngine.UI.RawImage.set_texture");
                    }
                }
            }
            catch { }
            return patchCount;
        }

        /// <summary>
        /// Hooks AssetBundle loading so loaded textures and materials reach the queue. The generic
        /// overloads are asked for with UnityEngine.Object as their type argument, each in its own
        /// try so a failure there does not stop the other hooks.
        /// </summary>
        private void TryPatchAssetBundleMethods()
        {
            void ApplyPatch(MethodBase target, MethodInfo postfix)
            {
                if (target == null)
                {
                    return;
                }
                try
                {
                    harmony.Patch(target, null, new HarmonyMethod(postfix));
                    loader.log(LogLevel.Info, "Successfully patched: " + target.DeclaringType?.FullName + "." + target.Name);
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, "Failed to patch " + target.DeclaringType?.FullName + "." + target.Name + ": " + ex.Message);
                }
            }

            MethodInfo objectPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "ObjectPostfix");
            MethodInfo objectArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "ObjectArrayPostfix");
            MethodInfo il2CppObjectArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), "Il2CppObjectArrayPostfix");

            try
            {
                Type assetBundleType = Type.GetType("UnityEngine.AssetBundle, UnityEngine.CoreModule") ?? Type.GetType("UnityEngine.AssetBundle, UnityEngine");
                Type assetBundleRequestType = Type.GetType("UnityEngine.AssetBundleRequest, UnityEngine.CoreModule") ?? Type.GetType("UnityEngine.AssetBundleRequest, UnityEngine");
                if (assetBundleType != null)
                {
                    ApplyPatch(AccessTools.Method(assetBundleType, "LoadAsset", new Type[] { typeof(string) }), objectPostfix);
                    ApplyPatch(AccessTools.Method(assetBundleType, "LoadAsset", new Type[] { typeof(string), typeof(Type) }), objectPostfix);
                    try
                    {
                        ApplyPatch(AccessTools.Method(assetBundleType, "LoadAsset", new Type[] { typeof(string) }, new Type[] { typeof(UnityEngine.Object) }), objectPostfix);
                    }
                    catch { }

                    ApplyPatch(AccessTools.Method(assetBundleType, "LoadAllAssets", new Type[0]), objectArrayPostfix);
                    ApplyPatch(AccessTools.Method(assetBundleType, "LoadAllAssets", new Type[] { typeof(Type) }), objectArrayPostfix);
                    try
                    {
                        ApplyPatch(AccessTools.Method(assetBundleType, "LoadAllAssets", new Type[0], new Type[] { typeof(UnityEngine.Object) }), objectArrayPostfix);
                    }
                    catch { }

                    if (assetBundleRequestType != null)
                    {
                        // AssetBundleRequest exposes its results through these getters, so
                        // asynchronous loads are seen when the game reads them.
                        ApplyPatch(AccessTools.PropertyGetter(assetBundleRequestType, "asset"), objectPostfix);
                        ApplyPatch(AccessTools.PropertyGetter(assetBundleRequestType, "allAssets"), objectArrayPostfix);
                    }
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Failed to patch AssetBundle methods: " + ex.Message);
            }
        }

        /// <summary>
        /// Looks for the Live2D types first in Assembly-CSharp and then in any loaded assembly.
        /// When they are found, three hooks are added: a postfix on the CubismModel.Drawables
        /// setter that forces a scan, one on the renderer's MainTexture setter, and one on its
        /// getter that swaps in a replacement.
        /// </summary>
        private int TryPatchLive2D()
        {
            int patchCount = 0;
            try
            {
                Assembly gameAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");
                Type rendererType = null;
                if (gameAssembly != null)
                {
                    rendererType = gameAssembly.GetType("Live2D.Cubism.Rendering.CubismRenderer");
                }
                if (rendererType == null)
                {
                    rendererType = AccessTools.TypeByName("Live2D.Cubism.Rendering.CubismRenderer");
                }
                if (rendererType == null)
                {
                    return 0;
                }

                Type modelType = null;
                if (gameAssembly != null)
                {
                    modelType = gameAssembly.GetType("Live2D.Cubism.Core.CubismModel");
                }
                if (modelType == null)
                {
                    modelType = AccessTools.TypeByName("Live2D.Cubism.Core.CubismModel");
                }

                if (modelType != null)
                {
                    // Setting Drawables happens when a model's parts are set up, so the forced
                    // scan then finds the new model's textures.
                    MethodInfo setDrawables = AccessTools.PropertySetter(modelType, "Drawables");
                    if (setDrawables != null)
                    {
                        MethodInfo modelPostfix = AccessTools.Method(typeof(CubismRenderer_Patch), "Model_Postfix");
                        harmony.Patch(setDrawables, null, new HarmonyMethod(modelPostfix));
                        patchCount++;
                        loader.log(LogLevel.Info, "Successfully patched Live2D.Cubism.Core.CubismModel.set_Drawables");
                    }
                }

                MethodInfo setMainTexture = AccessTools.PropertySetter(rendererType, "MainTexture");
                if (setMainTexture != null)
                {
                    MethodInfo setPostfix = AccessTools.Method(typeof(CubismRenderer_Patch), "SetMainTexture_Postfix");
                    harmony.Patch(setMainTexture, null, new HarmonyMethod(setPostfix));
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched Live2D.Cubism.Rendering.CubismRenderer.set_MainTexture");
                }

                MethodInfo getMainTexture = AccessTools.PropertyGetter(rendererType, "MainTexture");
                if (getMainTexture != null)
                {
                    MethodInfo getPostfix = AccessTools.Method(typeof(CubismRenderer_Patch), "GetMainTexture_Postfix");
                    harmony.Patch(getMainTexture, null, new HarmonyMethod(getPostfix));
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched Live2D.Cubism.Rendering.CubismRenderer.get_MainTexture");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching Live2D methods: " + ex.Message);
            }
            return patchCount;
        }

        /// <summary>
        /// Hooks Animation and Animator playback so renderers under an animated object get their
        /// materials checked. Each type is tried in three assemblies. For Play and CrossFade by
        /// name, the full signature is patched, and the short one only when the full one is
        /// missing.
        /// </summary>
        private int TryPatchAnimationMethods()
        {
            int patchCount = 0;
            try
            {
                Type animationType = Type.GetType("UnityEngine.Animation, UnityEngine.AnimationModule");
                if (animationType == null)
                {
                    animationType = Type.GetType("UnityEngine.Animation, UnityEngine.CoreModule");
                }
                if (animationType == null)
                {
                    animationType = Type.GetType("UnityEngine.Animation, UnityEngine");
                }
                if (animationType == null)
                {
                    loader.log(LogLevel.Info, "UnityEngine.Animation type not found. Skipping animation patches.");
                    return 0;
                }

                MethodInfo animationPostfix = AccessTools.Method(typeof(Animation_Play_Patches), "Postfix");
                MethodInfo play = AccessTools.Method(animationType, "Play", new Type[] { typeof(string) });
                if (play != null)
                {
                    harmony.Patch(play, null, new HarmonyMethod(animationPostfix));
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animation.Play");
                }
                MethodInfo crossFade = AccessTools.Method(animationType, "CrossFade", new Type[] { typeof(string) });
                if (crossFade != null)
                {
                    harmony.Patch(crossFade, null, new HarmonyMethod(animationPostfix));
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animation.CrossFade");
                }
                MethodInfo playQueued = AccessTools.Method(animationType, "PlayQueued", new Type[] { typeof(string) });
                if (playQueued != null)
                {
                    harmony.Patch(playQueued, null, new HarmonyMethod(animationPostfix));
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animation.PlayQueued");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching Animation methods: " + ex.Message);
            }

            try
            {
                Type animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
                if (animatorType == null)
                {
                    animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.CoreModule");
                }
                if (animatorType == null)
                {
                    animatorType = Type.GetType("UnityEngine.Animator, UnityEngine");
                }
                if (animatorType == null)
                {
                    loader.log(LogLevel.Info, "UnityEngine.Animator type not found. Skipping animator patches.");
                    return patchCount;
                }

                // One HarmonyMethod object is shared by every Animator hook below.
                HarmonyMethod animatorPostfix = new HarmonyMethod(AccessTools.Method(typeof(Animator_Patches), "Postfix"));

                MethodInfo playFull = AccessTools.Method(animatorType, "Play", new Type[] { typeof(string), typeof(int), typeof(float) });
                if (playFull != null)
                {
                    harmony.Patch(playFull, null, animatorPostfix);
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Play(string, int, float)");
                }
                else
                {
                    MethodInfo playSimple = AccessTools.Method(animatorType, "Play", new Type[] { typeof(string) });
                    if (playSimple != null)
                    {
                        harmony.Patch(playSimple, null, animatorPostfix);
                        patchCount++;
                        loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Play(string)");
                    }
                }

                MethodInfo playHash = AccessTools.Method(animatorType, "Play", new Type[] { typeof(int), typeof(int), typeof(float) });
                if (playHash != null)
                {
                    harmony.Patch(playHash, null, animatorPostfix);
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Play(int, int, float)");
                }

                MethodInfo crossFadeFull = AccessTools.Method(animatorType, "CrossFade", new Type[] { typeof(string), typeof(float), typeof(int), typeof(float) });
                if (crossFadeFull != null)
                {
                    harmony.Patch(crossFadeFull, null, animatorPostfix);
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.CrossFade(string, float, int, float)");
                }
                else
                {
                    MethodInfo crossFadeSimple = AccessTools.Method(animatorType, "CrossFade", new Type[] { typeof(string), typeof(float) });
                    if (crossFadeSimple != null)
                    {
                        harmony.Patch(crossFadeSimple, null, animatorPostfix);
                        patchCount++;
                        loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.CrossFade(string, float)");
                    }
                }

                MethodInfo crossFadeHash = AccessTools.Method(animatorType, "CrossFade", new Type[] { typeof(int), typeof(float), typeof(int), typeof(float) });
                if (crossFadeHash != null)
                {
                    harmony.Patch(crossFadeHash, null, animatorPostfix);
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.CrossFade(int, float, int, float)");
                }

                MethodInfo rebind = AccessTools.Method(animatorType, "Rebind");
                if (rebind != null)
                {
                    harmony.Patch(rebind, null, animatorPostfix);
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Rebind");
                }

                // Patching Update(float) runs the postfix, including its GetComponentsInChildren
                // pass, on every explicit Animator.Update call.
                MethodInfo update = AccessTools.Method(animatorType, "Update", new Type[] { typeof(float) });
                if (update != null)
                {
                    harmony.Patch(update, null, animatorPostfix);
                    patchCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Update");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching Animator methods: " + ex.Message);
            }
            return patchCount;
        }

        /// <summary>
        /// Checks that Task.Run(Action) exists and actually runs a trivial action through it. Any
        /// failure leaves bUseAsync false, so file reads, checksums and dump writes all stay on the
        /// main thread.
        /// </summary>
        private void CheckAsyncTaskSupport()
        {
            try
            {
                Type taskType = Type.GetType("System.Threading.Tasks.Task");
                if (taskType == null)
                {
                    bUseAsync = false;
                    return;
                }
                MethodInfo runMethod = taskType.GetMethod("Run", new Type[] { typeof(Action) });
                if (runMethod == null)
                {
                    bUseAsync = false;
                    return;
                }
                Action testAction = () => Thread.Sleep(1);
                runMethod.Invoke(null, new object[] { testAction });
                bUseAsync = true;
                loader.log(LogLevel.Info, "Async Task support detected.");
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Async Task support check failed: " + ex.Message);
                bUseAsync = false;
            }
        }

        /// <summary>
        /// Tries the five-argument constructor with a bool fourth parameter, then one with an int
        /// fourth parameter, then the four-argument one, and keeps the first found for
        /// CreateTexture2D. If none exists, the field stays null and CreateTexture2D uses the
        /// two-int constructor.
        /// </summary>
        private void CheckTexture2DConstructorSupport()
        {
            try
            {
                texture2DConstructor = typeof(Texture2D).GetConstructor(new Type[] { typeof(int), typeof(int), typeof(TextureFormat), typeof(bool), typeof(bool) });
                if (texture2DConstructor != null)
                {
                    loader.log(LogLevel.Info, "Using Texture2D(int, int, TextureFormat, bool, bool) constructor.");
                    return;
                }
                texture2DConstructor = typeof(Texture2D).GetConstructor(new Type[] { typeof(int), typeof(int), typeof(TextureFormat), typeof(int), typeof(bool) });
                if (texture2DConstructor != null)
                {
                    loader.log(LogLevel.Info, "Using Texture2D(int, int, TextureFormat, int, bool) constructor.");
                    return;
                }
                texture2DConstructor = typeof(Texture2D).GetConstructor(new Type[] { typeof(int), typeof(int), typeof(TextureFormat), typeof(bool) });
                loader.log(LogLevel.Info, "Using Texture2D(int, int, TextureFormat, bool) constructor.");
                if (texture2DConstructor != null)
                {
                    loader.log(LogLevel.Info, "Using Texture2D(int, int, TextureFormat, bool) constructor.");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Failed to check Texture2D constructor support: " + ex.Message);
            }
        }

        private int TryPatchAnima2D()
        {
            int patchCount = 0;
            try
            {
                if (animaSpriteMeshInstanceType == null)
                {
                    // Looked up only in Assembly-CSharp. A postfix on
                    // SpriteMeshInstance.UpdateCurrentMesh then queues its sprite texture whenever
                    // the mesh updates.
                    animaSpriteMeshInstanceType = Type.GetType("Anima2D.SpriteMeshInstance, Assembly-CSharp");
                }
                if (animaSpriteMeshInstanceType == null)
                {
                    return 0;
                }
                MethodInfo updateCurrentMesh = AccessTools.Method(animaSpriteMeshInstanceType, "UpdateCurrentMesh");
                MethodInfo updatePostfix = AccessTools.Method(typeof(Anima2D_Patches), "SpriteMeshInstance_UpdateCurrentMesh_Postfix");
                if (updateCurrentMesh != null)
                {
                    harmony.Patch(updateCurrentMesh, null, new HarmonyMethod(updatePostfix));
                    loader.log(LogLevel.Info, "Anima2D UpdateCurrentMesh patch applied successfully.");
                    patchCount++;
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Anima2D patch failed: " + ex.Message);
            }
            return patchCount;
        }

        /// <summary>
        /// Generic postfixes for loading APIs. Each returns at once in dump mode, where dumping
        /// relies on scene walks. Each also returns while isInsideGetReadable is set, so calls made
        /// during a readback add no new work.
        /// </summary>
        public static class TextureLoading_Patches
        {
            /// <summary>
            /// For instance methods on textures: queues the texture the method was called on, with
            /// no component information.
            /// </summary>
            public static void Postfix(object __instance)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                Texture tex = __instance as Texture;
                if (tex != null)
                {
                    loader.log(LogLevel.Info, $"TextureLoading_Patches Postfix {tex.name}");
                    QueueTextureForProcessing(tex);
                }
            }

            /// <summary>
            /// For methods that return one object. A Texture2D is queued directly; a Material has
            /// its common texture slots checked with no renderer attached.
            /// </summary>
            public static void ObjectPostfix(object __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__result is Texture2D tex2d)
                {
                    QueueTextureForProcessing(tex2d);
                }
                else if (__result is Material mat)
                {
                    Animation_Play_Patches.ProcessMaterial(mat, null);
                }
            }

            /// <summary>
            /// Does not queue the result. Loading any Texture2D forces the two scene walks instead.
            /// </summary>
            public static void ResourcesLoad_Postfix(object __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__result == null || !(__result is Texture2D))
                {
                    return;
                }
                loader.log(LogLevel.Info, $"ResourcesLoad_Postfix {__result}");
                request_sceneScan(true);
            }

            /// <summary>
            /// Queues every Texture2D among the returned objects and ignores all other object
            /// types.
            /// </summary>
            public static void ObjectArrayPostfix(UnityEngine.Object[] __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__result == null)
                {
                    return; // Early exit if nothing was loaded.
                }

                // Iterate through all loaded objects, regardless of their initial type.
                foreach (var asset in __result)
                {
                    if (asset is Texture2D texture)
                    {
                        QueueTextureForProcessing(texture);
                    }
                }
            }

            public static void Il2CppObjectArrayPostfix(object __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

            }
        }

        /// <summary>
        /// Postfix on the Renderer.material getter: checks the returned material's common texture
        /// slots, recording this renderer.
        /// </summary>
        public class Renderer_get_material_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Renderer __instance, Material __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                loader.log(LogLevel.Info, $"Renderer_get_material_Patch {__result?.name}");
                if (__result == null)
                {
                    return;
                }

                Animation_Play_Patches.ProcessMaterial(__result, __instance);
            }
        }

        /// <summary>
        /// Postfix on the Renderer.materials getter. It requests an unforced scan, which has no
        /// effect while walks are still owed.
        /// </summary>
        public class Renderer_get_materials_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Material[] __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__result == null)
                {
                    return;
                }
                request_sceneScan();
            }
        }

        /// <summary>
        /// Postfix on Renderer.SetPropertyBlock. After its guards it only logs the renderer's name.
        /// </summary>
        public class Renderer_SetPropertyBlock_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Renderer __instance, MaterialPropertyBlock properties)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (properties == null)
                {
                    return;
                }
                loader.log(LogLevel.Info, $"Renderer.SetPropertyBlock triggered. Requesting a scan. {__instance.name}");
            }
        }

        /// <summary>
        /// Postfix on the Renderer.material setter: checks the newly assigned material at once.
        /// </summary>
        public class Renderer_set_material_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Renderer __instance, Material value)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (value == null)
                {
                    return;
                }
                Animation_Play_Patches.ProcessMaterial(value, __instance);
                loader.log(LogLevel.Info, $"Renderer_set_material_Patch triggered for material: {value.name}");
            }
        }
        /// <summary>
        /// Postfix on the Renderer.materials setter. It requests a scan rather than checking each
        /// material.
        /// </summary>
        public class Renderer_set_materials_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Material[] value)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (value == null)
                {
                    return;
                }
                // This is a good place to trigger a rescan after a set of materials changes.
                request_sceneScan();
                loader.log(LogLevel.Info, $"Renderer_set_materials_Patch triggered for {value.Length} materials.");
            }
        }

        /// <summary>
        /// Postfixes for animation playback. Every renderer under the animated object, inactive
        /// ones included, has its material and its materials checked.
        /// </summary>
        public static class Animation_Play_Patches
        {
            public static void Postfix(object __instance)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                try
                {
                    var animation = __instance as Animation;
                    if (animation == null)
                    {
                        return;
                    }
                    GameObject animatedObject = animation.gameObject;
                    if (animatedObject == null)
                    {
                        return;
                    }
                    Renderer[] renderers = animatedObject.GetComponentsInChildren<Renderer>(true);
                    foreach (Renderer renderer in renderers)
                    {
                        // Reading Renderer.material gives the renderer its own material instance,
                        // so this check also stops the renderer from sharing its material.
                        if (renderer.material != null)
                        {
                            loader.log(LogLevel.Info, $"Animation {renderer.material.name}");
                            ProcessMaterial(renderer.material, renderer);
                        }
                        if (renderer.materials != null)
                        {
                            foreach (Material mat in renderer.materials)
                            {
                                loader.log(LogLevel.Info, $"Animation {mat.name}");
                                if (mat != null)
                                {
                                    ProcessMaterial(mat, renderer);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, $"Animation_Play_Patches Postfix error: {ex.Message}");
                }
            }

            /// <summary>
            /// Queues each texture found in the fixed property list whose checksum is not in
            /// flight. The record's MaterialIndex is -1, so for a renderer that is not a
            /// SpriteRenderer, UpdateMaterialWithNewTexture writes nothing back. The new pixels
            /// reach such a material only when the file was loaded into the original texture.
            /// </summary>
            internal static void ProcessMaterial(Material mat, Renderer renderer)
            {
                // Check all common texture properties
                foreach (var propertyName in commonTexturePropertyNames)
                {
                    // An error on one property is caught here, so the remaining properties are
                    // still checked.
                    try
                    {
                        if (mat.HasProperty(propertyName))
                        {
                            var texture = mat.GetTexture(propertyName);
                            if (texture != null && !IsTexturePendingOrProcessed(texture.GetInstanceID()))
                            {
                                var info = new TextureInfo(texture) { Renderer = renderer, MaterialIndex = -1, PropertyName = propertyName };
                                EnqueuePendingProcessingQueue(info);
                            }
                        }
                    }
                    catch { /* Ignore errors */ }
                }
            }
        }

        /// <summary>
        /// The same material check as Animation_Play_Patches, driven by Animator calls, and sharing
        /// its ProcessMaterial.
        /// </summary>
        public static class Animator_Patches
        {
            public static void Postfix(object __instance)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                try
                {
                    var animator = __instance as Animator;
                    if (animator == null)
                    {
                        return;
                    }
                    GameObject animatedObject = animator.gameObject;
                    if (animatedObject == null)
                    {
                        return;
                    }
                    Renderer[] renderers = animatedObject.GetComponentsInChildren<Renderer>(true);
                    foreach (Renderer renderer in renderers)
                    {
                        if (renderer.material != null)
                        {
                            Animation_Play_Patches.ProcessMaterial(renderer.material, renderer);
                        }
                        if (renderer.materials != null)
                        {
                            foreach (Material mat in renderer.materials)
                            {
                                if (mat != null)
                                {
                                    Animation_Play_Patches.ProcessMaterial(mat, renderer);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, $"Animator_Patches Postfix error: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Checks the renderer's own material, then its shared materials, or its instance materials
        /// when the shared array is empty.
        /// </summary>
        public static class Renderer_OnEnable_Patch
        {
            public static void Postfix(Renderer __instance)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }

                // Process the primary material
                if (__instance.material != null)
                {
                    Animation_Play_Patches.ProcessMaterial(__instance.material, __instance);
                }
                // Process all other materials assigned to the renderer
                if (__instance.sharedMaterials.Count() > 0)
                {
                    foreach (var mat in __instance.sharedMaterials)
                    {
                        if (mat != null)
                        {
                            Animation_Play_Patches.ProcessMaterial(mat, __instance);
                        }
                    }
                }
                else
                {
                    foreach (var mat in __instance.materials)
                    {
                        if (mat != null)
                        {
                            Animation_Play_Patches.ProcessMaterial(mat, __instance);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Postfix on both Material.SetTexture overloads. It queues whatever texture the game
        /// assigns, without component information.
        /// </summary>
        public static class Material_SetTexture_Patch
        {
            // This patch is for texture loading
            public static void Postfix(Texture value)
            {
                // Set while UpdateMaterialWithNewTexture writes a replacement into a material, so
                // the mod's own SetTexture call does not queue the replacement.
                if (isInsideMaterialReplacement)
                {
                    return;
                }
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                // Skipped by exact name; CheckCandidateTextureName rejects the same name.
                if (value.name == "CurveTexture")
                {
                    return;
                }

                loader.log(LogLevel.Info, $"Material_SetTexture_Patch {value.name} {value.GetInstanceID()}");
                QueueTextureForProcessing(value);
            }
        }

        public static class MaterialPropertyBlock_SetTexture_Patch
        {
            public static void Postfix(Texture value)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                QueueTextureForProcessing(value);
            }
        }

        /// <summary>
        /// Hooks on the Live2D renderer and model types.
        /// </summary>
        public static class CubismRenderer_Patch
        {
            /// <summary>
            /// Frame number of the last Model_Postfix that acted, so it acts at most once per frame
            /// however many models set their drawables.
            /// </summary>
            private static int lastFrame_Model = -1;

            // Postfix to replace the texture when it's accessed later
            public static void GetMainTexture_Postfix(object __instance, ref Texture __result)
            {
                if (__result == null)
                {
                    return;
                }
                // Code that reads MainTexture gets the mapped replacement instead of the stored
                // original, for any renderer whose texture has a mapping.
                int originalId = GetTextureId(__result);
                if (Texture_Replacer.originalToNewTextureMap.TryGetValue(originalId, out Texture newTex))
                {
                    if (newTex != null)
                    {
                        __result = newTex;
                    }
                }
            }

            public static void SetMainTexture_Postfix(object __instance, Texture value)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (value == null)
                {
                    return;
                }
                loader.log(LogLevel.Info, $"CubismRenderer.set_MainTexture called with: {value.name}");
            }

            public static void Model_Postfix(MonoBehaviour __instance)
            {
                // The per-frame throttle comes first, so a throttled call returns even before the
                // dump and readback guards.
                int currentFrame = Time.frameCount;
                if (lastFrame_Model == currentFrame)
                {
                    return;
                }
                lastFrame_Model = currentFrame;
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (__instance == null)
                {
                    return;
                }
                loader.log(LogLevel.Info, $"CubismRenderer_Patch Model_Postfix {__instance.name}");
                // Forced, so every model setup restarts the two walks.
                request_sceneScan(true);
            }
        }

        /// <summary>
        /// Postfix on Material.GetTexture. Any non-null result asks for an unforced scan.
        /// </summary>
        public static class Material_GetTexture_Patch
        {
            [HarmonyPostfix]
            public static void Postfix(Texture __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__result == null)
                {
                    return;
                }
                // The scanner itself calls GetTexture on every material it visits, so requests
                // made during a walk are ignored.
                if (isScanningSceneObjects)
                {
                    return;
                }
                request_sceneScan(false);
                loader.log(LogLevel.Info, $"Material_GetTexture_Patch {__result.name}");
            }
        }

        // Texture/Patch for UI.Image
        public static class UI_Patches
        {
            /// <summary>
            /// The same per-frame throttle as in CubismRenderer_Patch, used by Material_Postfix.
            /// </summary>
            private static int lastFrame_Material = -1;

            // Postfix for the UI.Image.mainTexture property
            public static void MainTexture_Postfix(object __instance, Texture __result)
            {
                // Skips Image itself, so only other Graphic types with a mainTexture are queued
                // here, with the component stored as ImageComponent.
                if (imageType != null && imageType.IsInstanceOfType(__instance))
                {
                    return;
                }
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (__result == null || !(__instance is Component component))
                {
                    return;
                }
                if (IsTexturePendingOrProcessed(Texture_Replacer.GetTextureId(__result)))
                {
                    return;
                }

                if (EnqueuePendingProcessingQueue(new TextureInfo(__result) { ImageComponent = component, MaterialIndex = -1 }))
                {
                    if (Texture_Replacer.bOnDumping)
                    {
                        loader.log(LogLevel.Info, $"Image mainTexture found and queued for dumping: {__result.name} on {component.name}");
                    }
                }
            }

            /// <summary>
            /// Postfix on a sprite getter. It asks for an unforced scan whenever a sprite with a
            /// texture is read.
            /// </summary>
            public static void Sprite_Get_Postfix(Sprite __result)
            {
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (__result == null)
                {
                    return;
                }
                if (__result.texture == null)
                {
                    return;
                }
                request_sceneScan(false);
            }

            /// <summary>
            /// Postfix on the Image.sprite setter. The mod's own sprite writes set
            /// isInsideImageSpriteReplacement, so those are not queued again.
            /// </summary>
            public static void Image_Sprite_Set_Postfix(object __instance, Sprite value)
            {
                if (isInsideImageSpriteReplacement)
                {
                    return;
                }
                if (value == null || !(__instance is Component component))
                {
                    return;
                }
                Texture texture = value.texture;

                if (texture == null)
                {
                    return;
                }

                if (!IsTexturePendingOrProcessed(Texture_Replacer.GetTextureId(texture)))
                {
                    TextureInfo texInfo = new TextureInfo(texture) { ImageComponent = component, MaterialIndex = -1 };

                    // If CheckCandidateTextureName rejects the texture name, for example because
                    // it contains "Atlas", the sprite's name is used instead.
                    // EnqueuePendingProcessingQueue still decides by the texture's own name unless
                    // dumping.
                    string checkedName = CheckCandidateTextureName(texture.name);
                    if (string.IsNullOrEmpty(checkedName))
                    {
                        checkedName = value.name;
                    }
                    texInfo.OriginalTextureName = checkedName;

                    EnqueuePendingProcessingQueue(texInfo);
                    if (Texture_Replacer.bOnDumping)
                    {
                        loader.log(LogLevel.Info, $"Image sprite set and queued for dumping: {texture.name} on {component.name} {texInfo.OriginalTextureInstanceID}");
                    }
                    else
                    {
                        loader.log(LogLevel.Info, $"Image sprite set and queued for replacement: {texture.name} on {component.name} {texInfo.OriginalTextureInstanceID}");
                    }
                }
            }

            // Postfix for the UI.Graphic.material property
            public static void Material_Postfix(Material __result)
            {
                int currentFrame = Time.frameCount;
                if (lastFrame_Material == currentFrame)
                {
                    return;
                }
                lastFrame_Material = currentFrame;

                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (__result == null)
                {
                    return;
                }
                loader.log(LogLevel.Info, $"Material_Postfix {__result.name}");
                request_sceneScan(false);
            }

            // For UI.RawImage.texture
            public static void RawImage_SetTexture_Prefix(object __instance, ref Texture value)
            {
                if (isInsideRawImageReplacement)
                {
                    return;
                }
                if (value == null || !(__instance is Component component))
                {
                    return;
                }
                int instanceId = Texture_Replacer.GetTextureId(value);

                // Check cache first
                if (Texture_Replacer.originalToNewTextureMap.TryGetValue(instanceId, out Texture replacedTex) && replacedTex != null)
                {
                    try
                    {
                        // Assigning to the ref parameter changes the value the original setter
                        // receives.
                        value = replacedTex; // Apply Cached Texture
                        loader.log(LogLevel.Info, $"[RawImage_SetTexture] Applied cached replacement for {value.name}");
                    }
                    catch { }
                    finally
                    {
                        isInsideRawImageReplacement = false;
                    }
                    return;
                }

                // Only queue if not already pending/processed
                if (!IsTexturePendingOrProcessed(instanceId))
                {
                    if (EnqueuePendingProcessingQueue(new TextureInfo(value) { RawImageComponent = component, MaterialIndex = -3 }))
                    {
                        if (Texture_Replacer.bOnDumping)
                        {
                            loader.log(LogLevel.Info, $"RawImage texture set and queued for dumping: {value.name} on {component.name}");
                        }
                        else
                        {
                            loader.log(LogLevel.Info, $"RawImage texture set and queued for replacement: {value.name} on {component.name}");
                        }
                    }
                }
            }
        }

        // CanvasRenderer.SetTexture patch
        public static class CanvasRenderer_Patches
        {
            /// <summary>
            /// Prefix on CanvasRenderer.SetTexture, doing the same swap as for RawImage. This is
            /// the path that shows replacements on Selectables, whose Image is only marked dirty by
            /// UpdateMaterialWithNewTexture.
            /// </summary>
            public static void SetTexture_Prefix(object __instance, ref Texture texture)
            {
                // Set while the mod itself pushes a texture or a sprite, so those calls pass
                // through unchanged.
                if (isInsideCanvasRendererTextureReplacement)
                {
                    return;
                }
                if (Texture_Replacer.bOnDumping)
                {
                    return;
                }
                if (isInsideGetReadable)
                {
                    return;
                }
                if (texture == null || !(__instance is Component component))
                {
                    return;
                }
                int instanceId = Texture_Replacer.GetTextureId(texture);
                if (Texture_Replacer.originalToNewTextureMap.TryGetValue(instanceId, out Texture newTex) && newTex != null)
                {
                    try
                    {
                        texture = newTex;
                        loader.log(LogLevel.Info, $"[CanvasRenderer] Applied cached replacement for {texture.name}");
                    }
                    catch { /* ignore */ }
                    finally
                    {
                        isInsideCanvasRendererTextureReplacement = false;
                    }
                    return;
                }

                // If it's not cached, request a scan to find the Image component that uses this CanvasRenderer.
                if (IsTexturePendingOrProcessed(instanceId))
                {
                    return;
                }
                // Without a cached replacement there is no component record here, so an unforced
                // scan is requested to find the owning Image or renderer.
                request_sceneScan(false);
            }
        }

        // Texture/Patch for SpriteRenderer
        public static class SpriteRenderer_Patches
        {
            /// <summary>
            /// Postfix on the SpriteRenderer.sprite setter. It queues the sprite's texture with
            /// marker -2 and the sprite's name as fallback, unless the mod itself is assigning the
            /// sprite.
            /// </summary>
            public static void SetSprite_Postfix(SpriteRenderer __instance, Sprite value)
            {
                if (isInsideSpriteReplacement)
                {
                    return;
                }

                if (value == null || __instance == null)
                {
                    return;
                }

                Texture texture = value.texture;
                if (texture == null)
                {
                    return;
                }

                int instanceId = Texture_Replacer.GetTextureId(texture);
                loader.log(LogLevel.Info, $"  SetSprite_Postfix {__instance.name} {value.name} {IsTexturePendingOrProcessed(instanceId)}");
                if (IsTexturePendingOrProcessed(instanceId))
                {
                    return;
                }

                var texInfo = new TextureInfo(texture)
                {
                    Renderer = __instance,
                    MaterialIndex = -2, // Use a special index for SpriteRenderer
                    PropertyName = "_MainTex"
                };

                string checkedName = CheckCandidateTextureName(texture.name);
                if (string.IsNullOrEmpty(checkedName))
                {
                    checkedName = value.name;
                }
                texInfo.OriginalTextureName = checkedName;
                if (EnqueuePendingProcessingQueue(texInfo))
                {
                    if (Texture_Replacer.bOnDumping)
                    {
                        loader.log(LogLevel.Info, "SpriteRenderer sprite set and queued for dumping: " + texture.name + " on " + __instance.name);
                    }
                    else
                    {
                        loader.log(LogLevel.Info, "SpriteRenderer sprite set and queued for replacement: " + texture.name + " on " + __instance.name);
                    }
                }
            }
        }

        #region HarmonyPatches_Anima2D
        // Patch for Anima2D
        public static class Anima2D_Patches
        {
            /// <summary>
            /// Postfix on the SpriteMeshInstance spriteTexture getter. It returns a mapped
            /// replacement when there is one; otherwise it asks for a scan and queues the texture
            /// with the component's cachedRenderer and slot 0.
            /// </summary>
            public static void SpriteMeshInstance_get_spriteTexture_Postfix(object __instance, ref Texture2D __result)
            {
                if (__result == null)
                {
                    return;
                }
                int originalId = GetTextureId(__result);

                if (Texture_Replacer.originalToNewTextureMap.TryGetValue(originalId, out Texture replacedTex))
                {
                    if (replacedTex != null)
                    {
                        // The as cast gives null when the replacement is not a Texture2D, and the
                        // getter then returns null.
                        __result = replacedTex as Texture2D;
                        return;
                    }
                }

                if (Texture_Replacer.originalToNewTextureMap.TryGetValue(originalId, out Texture newTex))
                {
                    if (newTex != null)
                    {
                        __result = newTex as Texture2D;
                        loader.log(LogLevel.Info, $"SpriteMeshInstance_get_spriteTexture_Postfix return {__result.name}");
                        return;
                    }
                }
                request_sceneScan();

                // Enqueue for processing
                Component comp = __instance as Component;
                // cachedRenderer is read through reflection, public or not. If the property does
                // not exist, the lookup returns null and the call throws.
                object rendererObj = __instance.GetType().GetProperty("cachedRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(__instance, null);
                if (rendererObj == null)
                {
                    request_sceneScan();
                    return;
                }
                var r = rendererObj as Renderer;

                EnqueuePendingProcessingQueue(new TextureInfo(__result)
                {
                    Renderer = r,
                    Anima2DComponent = comp,
                    MaterialIndex = 0,
                    PropertyName = "_MainTex"
                });
                loader.log(LogLevel.Info, $"Anima2D texture found and queued: {__result.name} on {r.name} {pendingProcessingQueue.Count}");
            }

            /// <summary>
            /// Postfix on UpdateCurrentMesh. It reads cachedRenderer, spriteMesh and the sprite
            /// through reflection, and queues the sprite's texture for material slot 0 with the
            /// component recorded. That keeps the mapping even when the file is loaded in place.
            /// </summary>
            public static void SpriteMeshInstance_UpdateCurrentMesh_Postfix(object __instance)
            {
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }
                MonoBehaviour comp = __instance as MonoBehaviour;
                if (comp == null)
                {
                    return;
                }
                object rendererObj = __instance.GetType().GetProperty("cachedRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(__instance, null);
                // Without a renderer there is nothing to write into, so a scan is requested
                // instead.
                if (rendererObj == null)
                {
                    request_sceneScan(false);
                    return;
                }
                var renderer = rendererObj as Renderer;

                try
                {
                    object spriteMesh = __instance.GetType().GetProperty("spriteMesh", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(__instance, null);
                    if (spriteMesh != null)
                    {
                        Texture2D spriteMeshTexture = spriteMesh.GetType().GetProperty("sprite", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(spriteMesh, null) is Sprite sprite ? sprite.texture : null;
                        if (spriteMeshTexture != null)
                        {
                            if (!IsTexturePendingOrProcessed(GetTextureId(spriteMeshTexture)))
                            {
                                EnqueuePendingProcessingQueue(new TextureInfo(spriteMeshTexture) { Renderer = renderer, Anima2DComponent = comp, MaterialIndex = 0, PropertyName = "_MainTex" });
                                loader.log(LogLevel.Info, $"SpriteMeshInstance_UpdateCurrentMesh_Postfix {comp.name} {spriteMeshTexture.name}");
                            }
                        }
                    }
                }
                catch
                {
                    // Reflection might fail, which is not a critical error.
                }
            }

            /// <summary>
            /// Prefix that reads the public spriteTexture property and queues it in the same way as
            /// UpdateCurrentMesh does.
            /// </summary>
            public static void SpriteMeshInstance_OnWillRenderObject_Prefix(object __instance)
            {
                loader.log(LogLevel.Info, $"SpriteMeshInstance_OnWillRenderObject_Prefix {__instance}");
                if (isInsideGetReadable)
                {
                    return;
                }

                if (__instance == null)
                {
                    return;
                }

                object rendererObj = __instance.GetType().GetProperty("cachedRenderer", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(__instance, null);
                if (rendererObj == null)
                {
                    request_sceneScan(false);
                    return;
                }
                var renderer = rendererObj as Renderer;

                try
                {
                    var spriteTextureProp = __instance.GetType().GetProperty("spriteTexture");
                    if (spriteTextureProp != null)
                    {
                        Texture2D spriteMeshTexture = spriteTextureProp.GetValue(__instance, null) as Texture2D;
                        if (spriteMeshTexture != null)
                        {
                            if (!IsTexturePendingOrProcessed(GetTextureId(spriteMeshTexture)))
                            {
                                EnqueuePendingProcessingQueue(new TextureInfo(spriteMeshTexture) { Renderer = renderer, Anima2DComponent = __instance as Component, MaterialIndex = 0, PropertyName = "_MainTex" });
                            }
                        }
                    }
                }
                catch
                {
                    /* Reflection might fail, which is not a critical error */
                }
            }
        }
        #endregion HarmonyPatches_Anima2D

        /// <summary>
        /// Returns the name unchanged, or an empty string for textures that are never handled:
        /// render targets, fonts, atlases and the curve texture. The tests are case-sensitive, so
        /// "MainFont" is rejected but "mainfont" is kept. The name must not be null.
        /// </summary>
        public static string CheckCandidateTextureName(string texName)
        {
            // Exclude common non-replacement textures
            if (texName.StartsWith("RenderTexture"))
            {
                return string.Empty;
            }

            if (texName.Contains("Font") || texName.Contains("Atlas"))
            {
                return string.Empty;
            }

            if (texName == "CurveTexture")
            {
                return string.Empty;
            }
            return texName;
        }

        /// <summary>
        /// A null or destroyed texture is never a candidate.
        /// </summary>
        public static bool IsReplacementCandidate(Texture texture)
        {
            if (texture == null)
            {
                return false;
            }
            return IsReplacementCandidate(texture.name);
        }
        /// <summary>
        /// True when the name passes the exclusion test and its sanitized form is a key in
        /// replacement_data or the base name of a CRC-suffixed file. With "hero.png" and
        /// "cape_0a1b2c3d.png" present, "hero" and "cape" are candidates and "coat" is not.
        /// </summary>
        public static bool IsReplacementCandidate(string name)
        {
            if (string.IsNullOrEmpty(CheckCandidateTextureName(name)))
            {
                return false;
            }
            string baseName = toValidFilename(name);
            return replacement_data.ContainsKey(baseName) || CheckIfCRC32IsRequired(baseName);
        }

        /// <summary>
        /// Rebuilds replacement_data and select_textures from every PNG under the image folder,
        /// logs counts, and re-applies the current select set. Paths are sorted first, so when two
        /// files share a key, the one whose path sorts first is kept.
        /// </summary>
        private static void getImages()
        {
            if (!Directory.Exists(imagesPath))
            {
                // Create the directory structure including parent directories
                Directory.CreateDirectory(imagesPath);
            }
            try
            {
                // A recursive listing, so files in any subfolder, select folders included, enter
                // the main table.
                string[] files = Directory.GetFiles(imagesPath, "*.png", SearchOption.AllDirectories);
                Array.Sort(files);
                // Cleared only after the listing succeeded, so a failing listing leaves the old
                // tables in place.
                replacement_data.Clear();
                select_textures.Clear();

                foreach (string filePath in files)
                {
                    string[] splitPaths = filePath.Split(Path.DirectorySeparatorChar);
                    String folderName = string.Empty;
                    // Select detection runs only for paths with more than five segments; shorter
                    // paths can be in the main table only.
                    if (splitPaths.Count() > 5)
                    {
                        for (int i = 1; i < splitPaths.Count(); i++)
                        {
                            // Looks for a "select" segment directly under ModImages, followed by
                            // at least a set folder and a file.
                            // ".../ModImages/select/SetA/hero.png" gives the set "SetA", and files
                            // in deeper folders still count toward SetA.
                            if (splitPaths[i - 1] == imagesPath_str && splitPaths[i].ToLower() == select_folder && i + 2 < splitPaths.Count())
                            {
                                folderName = splitPaths[i + 1];
                                break;
                            }
                        }
                    }
                    string key = Path.GetFileNameWithoutExtension(filePath);
                    ReplacementData info = CreateReplacementData(filePath);
                    if (folderName != string.Empty)
                    {
                        SelectTexture selectTexture = null;
                        foreach (SelectTexture st in select_textures)
                        {
                            if (st.SelectName == folderName)
                            {
                                selectTexture = st;
                                break;
                            }
                        }
                        if (selectTexture == null)
                        {
                            selectTexture = new SelectTexture(folderName);
                            select_textures.Add(selectTexture);
                        }
                        // Within a set, the first file for a key wins, as in the main table.
                        if (!selectTexture.IsExistItemKey(key))
                        {
                            selectTexture.items[key] = info;
                        }
                    }
                    // Select files also enter the main table when their key is new. ChangeTextures
                    // below then overwrites those keys with the active set's entries.
                    if (replacement_data.ContainsKey(key))
                    {
                        continue;
                    }
                    replacement_data[key] = info; // Store the full path
                }

                int uniqueNames = 0;
                foreach (ReplacementData data in replacement_data.Values)
                {
                    if (!data.isUseCRC32)
                    {
                        uniqueNames++;
                    }
                }
                HashSet<string> baseNamesForCRC = new HashSet<string>();
                foreach (ReplacementData data in replacement_data.Values)
                {
                    if (data.isUseCRC32)
                    {
                        baseNamesForCRC.Add(data.BaseName);
                    }
                }
                int crcNamesCount = baseNamesForCRC.Count;
                loader.log(LogLevel.Info, $"Total replacement files: {replacement_data.Count}", true);
                loader.log(LogLevel.Info, $"Unique names: {uniqueNames}", true);
                loader.log(LogLevel.Info, $"Names requiring CRC32 check: {crcNamesCount}", true);
                foreach (var pair in replacement_data)
                {
                    loader.log(LogLevel.Info, $"  {pair.Key} {pair.Value.BaseName} {pair.Value.isUseCRC32}");
                }

                loader.log(LogLevel.Info, $"Select textures : {select_textures.Count}", true);
                foreach (var st in select_textures)
                {
                    loader.log(LogLevel.Info, $"  Select {st.SelectName} {st.items.Count}", true);
                    foreach (var item in st.items)
                    {
                        loader.log(LogLevel.Info, $"    {item.Key} {item.Value.BaseName} {item.Value.isUseCRC32}");
                    }
                }
                if (select_textures.Count > 0)
                {
                    // Keeps the current position across rebuilds, and starts at the first set when
                    // none was chosen yet.
                    if (select_textures_index < 0)
                    {
                        select_textures_index = 0;
                    }
                    ChangeTextures(select_textures_index);
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, ex.Message);
            }
        }

        /// <summary>
        /// The same name parsing as AddReplacementData, returned without storing.
        /// "cape_0a1b2c3d.png" becomes Key "cape_0a1b2c3d" and BaseName "cape", with the CRC flag
        /// set.
        /// </summary>
        private static ReplacementData CreateReplacementData(string filePath)
        {
            var crc32pattern = new Regex(@"_([0-9a-fA-F]{8})$"); // Regex for _<8-char-hex-crc32>
            String key = Path.GetFileNameWithoutExtension(filePath);
            string baseName = key;
            bool requiresCRC = false;
            Match match = crc32pattern.Match(key);
            if (match.Success)
            {
                baseName = key.Substring(0, match.Index); // Get "name" from "name_CRC"
                requiresCRC = true;
            }
            ReplacementData info = new ReplacementData
            {
                Key = key,
                BaseName = baseName,
                FilePath = filePath, // Store the full path
                isUseCRC32 = requiresCRC
            };
            return info;
        }

        /// <summary>
        /// A linear search over all entries. True when some CRC-suffixed file has this base name.
        /// </summary>
        internal static bool CheckIfCRC32IsRequired(string baseName)
        {
            foreach (var data in replacement_data.Values)
            {
                if (data.BaseName == baseName && data.isUseCRC32)
                {
                    return true; // CRC32 matching is needed for this baseName
                }
            }
            return false;
        }

        // A small guard to prevent re-entrancy for the current call stack.
        private static bool isInsideGetReadable = false;
        /// <summary>
        /// Each flag is set around one kind of write the mod makes, so the hook watching that write
        /// ignores it. They are plain static bools, so they only work for calls made on the main
        /// thread, one at a time.
        /// </summary>
        internal static bool isInsideSpriteReplacement = false;
        internal static bool isInsideImageSpriteReplacement = false;
        internal static bool isInsideRawImageReplacement = false;
        internal static bool isInsideCanvasRendererTextureReplacement = false;
        internal static bool isInsideMaterialReplacement = false;

        /// <summary>
        /// Returns PNG bytes of a texture's current pixels. A readable Texture2D is encoded
        /// directly; anything else is blitted on the GPU into a temporary render texture and read
        /// back. Returns null when the texture is too large for a 32-bit process, or when a GPU
        /// readback is already in progress.
        /// </summary>
        private static byte[] GetReadableTextureData(Texture source, int width = 0, int height = 0)
        {
            // Determine final dimensions
            int texWidth = width > 0 ? width : source.width;
            int texHeight = height > 0 ? height : source.height;

            // Memory safety check for 32-bit processes
            if (IntPtr.Size == 4)
            {
                // 8192x8192 ARGB32 is 256MB, which is too much for 32-bit environment
                if (texWidth > 8192 || texHeight > 8192)
                {
                    loader.log(LogLevel.Info, $"[Texture_Replacer] Skipped processing oversized texture: {source.name} ({texWidth}x{texHeight}) to prevent OOM.");
                    return null;
                }
            }

            // If it's a readable Texture2D, encode it directly
            if (source is Texture2D tex2d && IsReadable(tex2d))
            {
                try
                {
                    // If encoding the readable texture throws, the GPU copy below is tried
                    // instead.
                    return EncodeToPNGEx(tex2d);
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, $"Failed to encode readable texture '{source.name}' directly: {ex.Message}. Falling back to GPU copy.");
                }
            }

            // Only the GPU path is guarded. A nested call made during the readback gets null
            // instead of starting a second readback.
            if (isInsideGetReadable)
            {
                return null; // Return null to be safe
            }
            isInsideGetReadable = true;

            RenderTexture rt = null;
            Texture2D readableTexture = null;
            bool previousSRGBWrite = GL.sRGBWrite;
            // A RenderTexture keeps its own format; any other texture uses the default format.
            RenderTextureFormat sourceFormat = (source is RenderTexture rt_source) ? rt_source.format : RenderTextureFormat.Default;
            RenderTexture previousActive = RenderTexture.active;
            try
            {
                // Explicit sizes make Blit scale the source. With zero for both, a 1024x512
                // texture is copied at 1024x512.
                if (width == 0)
                {
                    width = source.width;
                }
                if (height == 0)
                {
                    height = source.height;
                }
                rt = RenderTexture.GetTemporary(width, height, 0, sourceFormat, RenderTextureReadWrite.sRGB);
                rt.filterMode = FilterMode.Point; // Use Point filter for pixel-perfect copy
                // Writes with sRGB conversion on, into an sRGB render texture. The previous
                // GL.sRGBWrite value is restored in finally.
                GL.sRGBWrite = true;
                Graphics.Blit(source, rt);
                // ReadPixels reads from the active render texture, so the copy is made active here
                // and the previous one is restored afterwards.
                RenderTexture.active = rt;

                // Create a new Texture2D to hold the data from GPU
                readableTexture = CreateTexture2D(width, height);

                readableTexture.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readableTexture.Apply();

                return EncodeToPNGEx(readableTexture);
            }
            finally
            {
                // The temporary readback texture is destroyed at once, also when the read or the
                // encode throws, because only the encoded bytes are needed.
                if (readableTexture != null)
                {
                    UnityEngine.Object.DestroyImmediate(readableTexture);
                }
                // Restored even when the read or encode throws, so the game's render target is
                // unchanged afterwards.
                RenderTexture.active = previousActive;
                if (rt != null)
                {
                    RenderTexture.ReleaseTemporary(rt);
                }
                GL.sRGBWrite = previousSRGBWrite;
                isInsideGetReadable = false;
            }
        }

        /// <summary>
        /// Makes an ARGB32 texture with no mipmaps, filling the chosen constructor's arguments by
        /// its shape. For five parameters, a bool fourth means mipChain false and linear false, and
        /// an int fourth means a mip count of 0. Four parameters means mipChain false.
        /// </summary>
        private static Texture2D CreateTexture2D(int width, int height)
        {
            if(texture2DConstructor == null)
            {
                // Without a probed constructor, the two-int constructor is used, giving the
                // engine's default format.
                var constructor = typeof(Texture2D).GetConstructor(new Type[] { typeof(int), typeof(int) });
                return (Texture2D)constructor.Invoke(new object[] { width, height });
            }
            var parameters = texture2DConstructor.GetParameters();
            if (parameters.Length == 5)
            {
                if (parameters[3].ParameterType == typeof(bool))
                {
                    return (Texture2D)texture2DConstructor.Invoke(new object[] { width, height, TextureFormat.ARGB32, false, false });
                }
                else
                {
                    return (Texture2D)texture2DConstructor.Invoke(new object[] { width, height, TextureFormat.ARGB32, 0, false });
                }
            }
            else
            {
                return (Texture2D)texture2DConstructor.Invoke(new object[] { width, height, TextureFormat.ARGB32, false });
            }
        }

        /// <summary>
        /// Tries ImageConversion.EncodeToPNG, then Texture2D.EncodeToPNG, treating an exception or
        /// a null or empty result as failure. Throws when both fail.
        /// </summary>
        private static byte[] EncodeToPNGEx(Texture2D texture)
        {
            if (texture == null) return null;

            // Priority 1: ImageConversion.EncodeToPNG (Unity 2018.1+)
            if (EncodeToPNG_ImageConversion != null)
            {
                try
                {
                    byte[] buffer = EncodeToPNG_ImageConversion.Invoke(null, new object[] { texture }) as byte[];
                    if (buffer != null && buffer.Length > 0) return buffer;
                }
                catch { /* Fallback */ }
            }

            // Priority 2: Texture2D.EncodeToPNG
            if (EncodeToPNG_Texture2D != null)
            {
                try
                {
                    byte[] buffer = EncodeToPNG_Texture2D.Invoke(texture, null) as byte[];
                    if (buffer != null && buffer.Length > 0) return buffer;
                }
                catch { /* Fallback */ }
            }

            // This escapes to GetReadableTextureData's caller. On the direct path, the catch there
            // turns it into a GPU copy instead.
            throw new NotSupportedException("No way to encode the texture to PNG.");
        }

        /// <summary>
        /// Writes one texture to ModImagesDump/&lt;scene&gt;/&lt;name&gt;_&lt;crc&gt;.png. Returns
        /// true only when a new file was written; zero-sized textures and an existing file of the
        /// same name write nothing.
        /// </summary>
        private bool DumpFile(Texture tex, string tex_name)
        {
            if (tex.width == 0 || tex.height == 0)
            {
                return false;
            }
            bool dumped = false;
            string sceneName = GetActiveSceneName();

            String dirpath = Path.Combine(imagesDumpPath, sceneName);
            if (!Directory.Exists(dirpath))
            {
                Directory.CreateDirectory(dirpath);
            }

            byte[] readableData = GetReadableTextureData(tex);
            if (readableData != null && readableData.Length > 0)
            {
                // The checksum is taken over the PNG bytes about to be written, so the file's name
                // matches what CRC lookups compute from the same texture.
                string checksum = CalculateCrc32FromBytes(readableData);
                string filename = Path.Combine(dirpath, tex_name + "_" + checksum + ".png");
                if (!File.Exists(filename))
                {
                    File.WriteAllBytes(filename, readableData);
                    dumped = true;
                }
            }
            return dumped;
        }

        // CalculateCrc32FromBytes
        private static string CalculateCrc32FromBytes(byte[] data)
        {
            uint calculatedCrc32 = Crc32.Compute(data);
            return calculatedCrc32.ToString("x8"); // Format as 8-digit lowercase hexadecimal string
        }

        // MakeCrc32
        internal static void MakeCrc32_async(Texture source, Action<string> onCheckSumReady)
        {
            if (original_crc32_cache.TryGetValue(GetTextureId(source), out var cachedChecksum))
            {
                onCheckSumReady(cachedChecksum);
                return;
            }

            byte[] texels = GetReadableTextureData(source);
            string sourceName = source.name;
            backgroundActions.Enqueue(() =>
            {
                // A failed readback calls back with the fallback checksum and caches nothing, so
                // the next request reads the texture again.
                if (texels == null || texels.Length == 0)
                {
                    loader.log(LogLevel.Info, "MakeCrc32_async: Failed to get texture data for " + sourceName);
                    lock (mainThreadActions)
                    {
                        mainThreadActions.Enqueue(() =>
                        {
                            onCheckSumReady("00000000");
                        });
                    }
                    return;
                }
                string checksum = CalculateCrc32FromBytes(texels);

                lock (mainThreadActions)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        // The cache is written on the main thread, where every other reader of the
                        // table runs.
                        original_crc32_cache[GetTextureId(source)] = checksum;
                        onCheckSumReady(checksum);
                    });
                }
            });
        }

        /// <summary>
        /// The synchronous form of MakeCrc32_async: returns the cached value, or else reads back
        /// and checksums on this thread and caches the result.
        /// </summary>
        internal static string MakeCrc32(Texture source)
        {
            if (original_crc32_cache.TryGetValue(GetTextureId(source), out var cachedChecksum))
            {
                return cachedChecksum;
            }

            byte[] texels = GetReadableTextureData(source);
            if (texels == null || texels.Length == 0)
            {
                loader.log(LogLevel.Info, "MakeCrc32: Failed to get texture data for " + source.name);
                return "00000000";
            }
            string checksum = CalculateCrc32FromBytes(texels);
            original_crc32_cache[GetTextureId(source)] = checksum;
            return checksum;
        }

        // Check if a texture is readable by trying to read one pixel
        private static bool IsReadable(Texture2D tex)
        {
            if (tex == null)
            {
                return false;
            }
            try
            {
                tex.GetPixel(0, 0);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Loads the file for one texture and passes the bytes to ProcessTextureReplacement, unless
        /// a live replacement already exists, in which case it is only re-applied. When bUseAsync
        /// is set, the file is read on the pool and the result queued to the main thread; otherwise
        /// it is read and applied inline.
        /// </summary>
        internal static void ReplaceFile(TextureInfo texInfo, string path)
        {
            loader.log(LogLevel.Info, "ReplaceFile " + texInfo.OriginalTextureName);

            // --- CACHE CHECK START ---
            // If this texture has already been replaced in a previous call (and stored in the map),
            // we just reuse it instead of reading the file and creating a new texture again.
            if (texInfo.TryGetOriginalTexture(out Texture originalTexCheck))
            {
                if (originalToNewTextureMap.TryGetValue(GetTextureId(originalTexCheck), out Texture previouslyCreatedTexture))
                {
                    if (previouslyCreatedTexture != null)
                    {
                        loader.log(LogLevel.Info, $"[Cache] Reusing texture for {originalTexCheck.name}");
                        // Re-apply to material, the game might have reset the material texture.
                        UpdateMaterialWithNewTexture(texInfo, previouslyCreatedTexture);
                        return;
                    }
                    else
                    {
                        // A mapping whose texture was destroyed is dropped here, so the steps
                        // below can make a new one.
                        originalToNewTextureMap.Remove(GetTextureId(originalTexCheck));
                    }
                }
            }
            // --- CACHE CHECK END ---

            // Check image dimensions to avoid OOM before reading/loading large files
            // Reading IHDR chunk is fast, does not load whole image and does not cause OOM
            try
            {
                // Only a 32-bit process rejects files. A header that cannot be read does not block
                // the load.
                if (IsTextureTooLarge(path))
                {
                    loader.log(LogLevel.Info, $"[Texture_Replacer] Skipped oversized texture: {path}");
                    return;
                }
            }
            catch (Exception finalEx)
            {
                loader.log(LogLevel.Info, $"[Texture_Replacer] Failed to check texture dimensions for {path}: {finalEx.Message}");
            }

            // Async/Background part: Read Bytes (Safe)
            if (bUseAsync)
            {
                // Queue the main logic on the background thread
                backgroundActions.Enqueue(() =>
                {
                    // Runs on a pool thread and does only the file read. A read failure just logs,
                    // leaving the texture as it was.
                    byte[] fileData = null;
                    try
                    {
                        fileData = File.ReadAllBytes(path);
                    }
                    catch (Exception e)
                    {
                        loader.log(LogLevel.Info, $"Async file read failed for {path}: {e.Message}");
                        return;
                    }

                    if (fileData == null)
                    {
                        return;
                    }

                    // Pass the data to the main thread for all GL/Texture operations
                    lock (mainThreadActions)
                    {
                        // texInfo and fileData are captured, so the Unity work uses them when the
                        // main thread drains the queue on a later call.
                        mainThreadActions.Enqueue(() => ProcessTextureReplacement(texInfo, fileData));
                    }

                });
            }
            else
            {
                // Sync part
                try
                {
                    // The inline path reads and applies in one step. Exceptions from either are
                    // logged here.
                    byte[] fileData = File.ReadAllBytes(path);
                    ProcessTextureReplacement(texInfo, fileData);
                }
                catch (Exception e)
                {
                    loader.log(LogLevel.Info, $"Sync file read/process failed for {path}: {e.Message}");
                }
            }
        }

        // Main Thread part of the replacement
        private static void ProcessTextureReplacement(TextureInfo texInfo, byte[] fileData)
        {
            try
            {
                if (!texInfo.TryGetOriginalTexture(out Texture originalTex))
                {
                    return;
                }
                var originalTex2d = originalTex as Texture2D;

                // Check if we already have a replacement for this texture
                if (originalToNewTextureMap.TryGetValue(GetTextureId(originalTex), out Texture existingTex))
                {
                    // A replacement may have been made after this record was queued, for example
                    // by an earlier record for the same texture, so it is reused instead of
                    // loading the file again.
                    if (existingTex != null)
                    {
                        loader.log(LogLevel.Info, $"Reusing already created replacement texture for '{originalTex.name}'.");

                        // Re-apply to material and skip everything else
                        UpdateMaterialWithNewTexture(texInfo, existingTex);

                        replaced_instance_ids.Add(GetTextureId(originalTex));
                        replaced_texture_names[GetTextureId(originalTex)] = texInfo.OriginalTextureName;
                        return; // Exit the method, nothing more to do
                    }
                }

                bool isNew = false;

                // Sprite users start on the new-texture path. Only the size comparison below can
                // move a sprite back to loading in place.
                bool hasSprite = (texInfo.Renderer is SpriteRenderer) || (texInfo.ImageComponent != null);
                if (hasSprite)
                {
                    // Only treat as a shared atlas sprite if sizes differ.
                    Sprite currentSprite = null;
                    if (texInfo.Renderer is SpriteRenderer sr) currentSprite = sr.sprite;
                    else if (texInfo.ImageComponent != null)
                    {
                        try { if(imageOverrideSpriteProperty != null) currentSprite = imageOverrideSpriteProperty.GetValue(texInfo.ImageComponent, null) as Sprite; 
                              if(currentSprite == null && imageSpriteProperty != null) currentSprite = imageSpriteProperty.GetValue(texInfo.ImageComponent, null) as Sprite; } catch { }
                    }

                    if (currentSprite != null && originalTex != null)
                    {
                        // If dimensions differ, it's likely an atlas. Otherwise, let's treat it as a direct replacement.
                        if (Math.Abs(currentSprite.rect.width - originalTex.width) < 0.1f && 
                            Math.Abs(currentSprite.rect.height - originalTex.height) < 0.1f) 
                        {
                            // A sprite whose rect matches the texture size within 0.1 pixel covers
                            // the whole texture, so it is loaded in place. A 256x256 sprite on a
                            // 256x256 texture is loaded in place; a 64x64 sprite on a 1024x1024
                            // atlas is not.
                            hasSprite = false; 
                        }
                    }
                }

                if (texInfo.ImageComponent != null)
                {
                    try
                    {
                        Type selectableType = Type.GetType("UnityEngine.UI.Selectable, UnityEngine.UI");
                        if (selectableType != null && texInfo.ImageComponent.GetComponent(selectableType) != null)
                        {
                            // Selectables always get a new texture. Their Image is then only
                            // marked dirty, and the CanvasRenderer prefix swaps the texture, which
                            // needs the mapping that only a separate new texture produces.
                            hasSprite = true;
                        }
                    }
                    catch { }
                    // Old uGUI: force the new texture path
                    if (isEarlyUGUI)
                    {
                        hasSprite = true;
                    }
                }

                // Try direct replacement into the original texture first
                if (originalTex2d != null && !hasSprite)
                {
                    // The load overwrites the original's size and pixels in place, so every
                    // material and sprite already holding it shows the file without reassignment.
                    // With the three-argument overload, the texture is also marked non-readable.
                    if (LoadImageToTexture(originalTex2d, fileData))
                    {
                        loader.log(LogLevel.Info, $"Replacing texture (direct): {originalTex.name}");
                        UpdateMaterialWithNewTexture(texInfo, originalTex2d);
                        isNew = true;
                    }
                }

                // Fallback: Create a new texture if we couldn't modify the original, or if it has sprites
                if (!isNew)
                {
                    // Reached when the record needs a separate texture, when the original is not a
                    // Texture2D, or when loading into it failed.
                    loader.log(LogLevel.Info, $"Texture '{originalTex.name}' is not a direct Texture2D or load failed. Creating a new texture for replacement.");
                    // Sized like the original, but loading the PNG resizes it to the file's own
                    // dimensions.
                    Texture2D newTexture = CreateTexture2D(originalTex.width, originalTex.height);
                    newTexture.name = originalTex.name;

                    if (LoadImageToTexture(newTexture, fileData))
                    {
                        // newCreated makes UpdateMaterialWithNewTexture record the mapping, which
                        // the hooks need to swap this texture in later.
                        UpdateMaterialWithNewTexture(texInfo, newTexture, true);
                    }
                    else
                    {
                        // A texture that could not be loaded is destroyed here, and nothing is
                        // recorded for the original.
                        UnityEngine.Object.Destroy(newTexture);
                    }
                }
            }
            catch (Exception e)
            {
                loader.log(LogLevel.Info, $"ProcessTextureReplacement failed for texture '{texInfo.OriginalTextureName}': {e}");
            }
        }

        /// <summary>
        /// Puts the replacement where the game shows it, choosing the first branch that matches the
        /// record: material slot, RawImage, Image, CanvasRenderer, then SpriteRenderer, Spine or
        /// Live2D. Afterwards it records a mapping when the replacement is a separate object or
        /// Anima2D is involved, and marks the original as replaced. The Live2D branch records its
        /// own mapping and returns early.
        /// </summary>
        private static void UpdateMaterialWithNewTexture(TextureInfo originalTexInfo, Texture newTex, bool newCreated = false)
        {
            if (!originalTexInfo.TryGetOriginalTexture(out Texture originalTexture))
            {
                return;
            }
            Texture2D newTex2D = newTex as Texture2D;
            // Taken before any assignment, so the mapping below is keyed by the original even if a
            // component now holds the replacement.
            int originalInstanceId = originalTexture.GetInstanceID();

            // Material Replacement
            if (originalTexInfo.Renderer != null && !string.IsNullOrEmpty(originalTexInfo.PropertyName) && originalTexInfo.MaterialIndex >= 0)
            {
                // Writes to the shared material, so every renderer sharing that material shows the
                // replacement. An index beyond the current slot count writes nothing.
                if (originalTexInfo.Renderer.sharedMaterials.Length > originalTexInfo.MaterialIndex)
                {
                    Material mat = originalTexInfo.Renderer.sharedMaterials[originalTexInfo.MaterialIndex];
                    if (mat != null)
                    {
                        try
                        {
                            isInsideMaterialReplacement = true;
                            mat.SetTexture(originalTexInfo.PropertyName, newTex);
                            loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.Renderer.name} material '{mat.name}' (Index: {originalTexInfo.MaterialIndex}) property '{originalTexInfo.PropertyName}'.");
                        }
                        catch { }
                        finally { isInsideMaterialReplacement = false; }
                    }
                }
            }
            // RawImage.texture - https://docs.unity3d.com/ScriptReference/UI.RawImage-texture.html
            else if (originalTexInfo.RawImageComponent != null)
            {
                // RawImage records take the texture as it is, with no sprite built.
                if (originalTexInfo.RawImageComponent != null && rawImageTextureProperty != null)
                {
                    try
                    {
                        isInsideRawImageReplacement = true;
                        rawImageTextureProperty.SetValue(originalTexInfo.RawImageComponent, newTex, null);
                        loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.RawImageComponent.name} RawImage component.");
                    }
                    catch (Exception ex)
                    {
                        loader.log(LogLevel.Info, $"Failed to set texture on RawImage: {ex.Message}");
                    }
                    finally
                    {
                        isInsideRawImageReplacement = false;
                    }
                }
            }
            // UI.Image.overrideSprite or sprite (Sprite)
            // See Also, https://docs.unity3d.com/ScriptReference/UI.Image-overrideSprite.html
            // And https://docs.unity3d.com/ScriptReference/UI.Image-sprite.html
            else if (originalTexInfo.ImageComponent != null && newTex2D != null)
            {
                // Without the sprite property the Image cannot be handled, and nothing at all is
                // recorded for it.
                if (imageSpriteProperty == null)
                {
                    return;
                }

                // Check if the component is a Native UI Selectable (Button, Toggle, etc.)
                bool isSelectable = false;
                // Any component deriving from Selectable on the same object counts, such as a
                // button or toggle.
                try
                {
                    Type selectableType = Type.GetType("UnityEngine.UI.Selectable, UnityEngine.UI");
                    if (selectableType != null && originalTexInfo.ImageComponent.GetComponent(selectableType) != null)
                    {
                        isSelectable = true;
                    }
                }
                catch { }

                // No sprite is assigned here. The dirty Image is rebuilt later, during the canvas
                // update and after the mapping below is stored, and the CanvasRenderer prefix then
                // swaps the texture.
                if (isSelectable)
                {
                    // Skip native sprite replacement for Selectables.
                    // We rely on CanvasRenderer_Patches (which handles SetTexture calls) to apply the texture.
                    loader.log(LogLevel.Info, $"Selectable detected on '{originalTexInfo.ImageComponent.name}'. Skipping direct sprite replacement, relying on CanvasRenderer patch.");
                    
                    // Mark as dirty to trigger the CanvasRenderer update
                    try {
                        if (imageSetAllDirtyMethod != null) {
                            imageSetAllDirtyMethod.Invoke(originalTexInfo.ImageComponent, null);
                        }
                        loader.log(LogLevel.Info, $"Marked '{originalTexInfo.ImageComponent.name}' as dirty to trigger CanvasRenderer update.");
                    } catch (Exception ex) { 
                        loader.log(LogLevel.Info, $"Failed to mark selectable as dirty: {ex.Message}");
                    }
                }
                else
                {
                    try
                    {
                    // 1. First, try replacing the sprite via the overrideSprite property.
                    Sprite currentSprite = null;
                    // overrideSprite is read first, because an Image shows it instead of sprite
                    // whenever it is set.
                    if (imageOverrideSpriteProperty != null)
                    {
                        currentSprite = imageOverrideSpriteProperty.GetValue(originalTexInfo.ImageComponent, null) as Sprite;
                    }
                    if (currentSprite == null && imageSpriteProperty != null)
                    {
                        currentSprite = imageSpriteProperty.GetValue(originalTexInfo.ImageComponent, null) as Sprite;
                    }

                    if (currentSprite != null)
                    {
                        // Defaults used when the pivot or pixels-per-unit properties could not be
                        // read.
                        Vector2 pivot = new Vector2(0.5f, 0.5f);
                        float ppu = 100f;
                        Vector4 border = Vector4.zero;
                        try
                        {
                            #region CalcurationPivot
                            if (spritePivotProperty != null && spritePixelsPerUnitProperty != null)
                            {
                                // Sprite.pivot is in pixels, while Sprite.Create wants a fraction
                                // of the rect. A pivot of (32, 16) in a 64x32 rect becomes (0.5,
                                // 0.5).
                                Vector2 sourcePivot = (Vector2)spritePivotProperty.GetValue(currentSprite, null);
                                ppu = (float)spritePixelsPerUnitProperty.GetValue(currentSprite, null);

                                if (currentSprite.rect.width > 0 && currentSprite.rect.height > 0)
                                {
                                    pivot = new Vector2(sourcePivot.x / currentSprite.rect.width, sourcePivot.y / currentSprite.rect.height);
                                }
                            }
                            #endregion
                        }
                        catch { }

                        loader.log(LogLevel.Info, $"Creating new sprite for UI.Image '{currentSprite.name}'. Pivot: {pivot}, PPU: {ppu}");
                        Rect uvRect;

                        // Matching names mean the sprite is the whole texture, so the whole new
                        // image is used. Otherwise the sprite's rect is scaled by the size ratio:
                        // rect (100, 200, 64, 32) on a 1024x1024 original becomes (200, 400, 128,
                        // 64) with a 2048x2048 file.
                        if (originalTexInfo.OriginalTextureName == currentSprite.name)
                        {
                            // The sprite covers the whole texture: map the whole new texture
                            uvRect = new Rect(0, 0, newTex2D.width, newTex2D.height);
                        }
                        else
                        {
                            // Atlas sprite: scale the original sprite rect to the new texture size
                            float scaleX = (float)newTex2D.width / originalTexture.width;
                            float scaleY = (float)newTex2D.height / originalTexture.height;
                            uvRect = new Rect(
                                currentSprite.rect.x * scaleX,
                                currentSprite.rect.y * scaleY,
                                currentSprite.rect.width * scaleX,
                                currentSprite.rect.height * scaleY
                            );
                        }
                        // Built with FullRect, zero extrusion and a zero border. The pivot and
                        // pixels per unit come from the sprite being replaced.
                        var newSprite = Sprite.Create(
                            newTex2D, 
                            uvRect, 
                            pivot, 
                            ppu, 
                            0, 
                            SpriteMeshType.FullRect, 
                            border
                        );
                        // Keeps the old sprite's name, so later checks that compare sprite names
                        // with recorded texture names still match.
                        newSprite.name = currentSprite.name;

                        try
                        {
                            if (imageOverrideSpriteProperty != null)
                            {
                                // The override is assigned, leaving the Image's own sprite
                                // untouched. Both flags keep the Image and CanvasRenderer hooks
                                // from acting on this write.
                                isInsideImageSpriteReplacement = true;
                                isInsideCanvasRendererTextureReplacement = true;
                                imageOverrideSpriteProperty.SetValue(originalTexInfo.ImageComponent, newSprite, null);
                                if (imageSetAllDirtyMethod != null)
                                {
                                    imageSetAllDirtyMethod.Invoke(originalTexInfo.ImageComponent, null);
                                }
                                loader.log(LogLevel.Info, $"  Replaced {currentSprite.name}");
                            }
                        }
                        catch { /* Ignore failed methods */ }
                        finally
                        {
                            isInsideImageSpriteReplacement = false;
                            isInsideCanvasRendererTextureReplacement = false;
                        }

                        loader.log(LogLevel.Info, $"Replaced sprite on {originalTexInfo.ImageComponent.name} Image component.");
                    }
                    // 2. If it's a UGUI, try to create a new sprite and assign it.
                    else if (originalTexInfo.ImageComponent.GetComponent("RectTransform") != null)
                    {
                        // For other UI elements, creating a new sprite is a reasonable fallback.
                        Rect rect = new Rect(0, 0, newTex2D.width, newTex2D.height);
                        // An Image with a RectTransform but no sprite gets a whole-texture sprite
                        // with a centred pivot and the default of 100 pixels per unit. It is
                        // assigned to sprite rather than overrideSprite.
                        var pivot = new Vector2(0.5f, 0.5f); // Default pivot
                        Sprite newSprite = Sprite.Create(newTex2D, rect, pivot);
                        newSprite.name = newTex2D.name;

                        try
                        {
                            isInsideImageSpriteReplacement = true;
                            isInsideCanvasRendererTextureReplacement = true;
                            imageSpriteProperty.SetValue(originalTexInfo.ImageComponent, newSprite, null);
                        }
                        catch { /* Ignore failed methods */ }
                        finally
                        {
                            isInsideImageSpriteReplacement = false;
                            isInsideCanvasRendererTextureReplacement = false;
                        }
                        loader.log(LogLevel.Info, $"Created and replaced sprite on {originalTexInfo.ImageComponent.name} Image component from mainTexture.");
                    }
                    }
                    catch (Exception ex)
                    {
                        loader.log(LogLevel.Info, $"Error during UI.Image replacement: {ex.Message}");
                    }
                }
            }
            // CanvasRenderer.SetTexture(Texture)
            // https://docs.unity3d.com/uGUI/2.0.0/api/UnityEngine.UI.CanvasRenderer.html?q=CanvasRenderer&sq=#UnityEngine_UI_CanvasRenderer_SetTexture_UnityEngine_Texture_
            else if (originalTexInfo.CanvasRendererComponent != null)
            {
                Component canvasRendererComponent = originalTexInfo.CanvasRendererComponent;
                // Only a component whose type is named CanvasRenderer is used; the method is
                // looked up on that type.
                if (canvasRendererComponent.GetType().Name == "CanvasRenderer")
                {
                    MethodInfo setTextureMethod = AccessTools.Method(canvasRendererComponent.GetType(), "SetTexture", new Type[] { typeof(Texture) });
                    if (setTextureMethod != null)
                    {
                        try
                        {
                            isInsideCanvasRendererTextureReplacement = true;
                            setTextureMethod.Invoke(canvasRendererComponent, new object[] { newTex });
                        }
                        catch (Exception ex)
                        {
                            // Not recorded as replaced, so a later scan tries again.
                            loader.log(LogLevel.Info, $"Failed to set texture on {canvasRendererComponent.name} CanvasRenderer component: {ex.Message}");
                            // A texture made for this call is destroyed before returning.
                            if (newCreated)
                            {
                                UnityEngine.Object.Destroy(newTex);
                            }
                            return;
                        }
                        finally
                        {
                            isInsideCanvasRendererTextureReplacement = false;
                        }

                        loader.log(LogLevel.Info, $"Replaced texture on {canvasRendererComponent.name} CanvasRenderer component.");
                    }
                }
            }
            // UGUI or SpriteRenderer modification
            // UnityEngine.SpriteRenderer.sprite (set)
            // https://docs.unity3d.com/ScriptReference/SpriteRenderer-sprite.html
            // Using Sprite.Create - https://docs.unity3d.com/ScriptReference/Sprite.Create.html
            else
            {
                // Reached for records with no material slot, RawImage, Image or CanvasRenderer. A
                // SpriteRenderer gets a new sprite, built the same way as for an Image.
                SpriteRenderer spriteRenderer = originalTexInfo.Renderer as SpriteRenderer;

                if (spriteRenderer != null && newTex2D != null)
                {
                    try
                    {
                        Sprite sprite = spriteRenderer.sprite;
                        if (sprite != null)
                        {
                            // Calculate UVs based on Sprite.rect + normalized original/new texture ratios
                            Vector2 pivot = new Vector2(0.5f, 0.5f);
                            float ppu = 100f;
                            try
                            {
                                if (spritePivotProperty != null && spritePixelsPerUnitProperty != null)
                                {
                                    Vector2 sourcePivot = (Vector2)spritePivotProperty.GetValue(sprite, null);
                                    ppu = (float)spritePixelsPerUnitProperty.GetValue(sprite, null);
                                    if (sprite.rect.width > 0 && sprite.rect.height > 0)
                                    {
                                        pivot = new Vector2(sourcePivot.x / sprite.rect.width, sourcePivot.y / sprite.rect.height);
                                    }
                                    loader.log(LogLevel.Info, $"Creating new sprite for SpriteRenderer '{spriteRenderer.name}'. Pivot: {pivot}, PPU: {ppu}");
                                }
                            }
                            catch { }

                            Rect uvRect;
                            // The same choice as for UI.Image: the whole new texture, or the old
                            // rect scaled by the new-to-old size ratio.
                            if (originalTexInfo.OriginalTextureName == sprite.name)
                            {
                                uvRect = new Rect(0, 0, newTex2D.width, newTex2D.height);
                            }
                            else
                            {
                                float scaleX = (float)newTex2D.width / originalTexture.width;
                                float scaleY = (float)newTex2D.height / originalTexture.height;
                                uvRect = new Rect(
                                    sprite.rect.x * scaleX,
                                    sprite.rect.y * scaleY,
                                    sprite.rect.width * scaleX,
                                    sprite.rect.height * scaleY
                                );
                            }

                            Sprite newSprite = Sprite.Create(
                                newTex2D,
                                uvRect,
                                pivot,
                                ppu,
                                0,
                                SpriteMeshType.FullRect
                            );
                            newSprite.name = sprite.name;
                            try
                            {
                                // Keeps SetSprite_Postfix from queueing the mod's own sprite.
                                isInsideSpriteReplacement = true;
                                spriteRenderer.sprite = newSprite;
                                loader.log(LogLevel.Info, $"Replaced sprite on {spriteRenderer.name} SpriteRenderer component.");
                            }
                            finally
                            {
                                isInsideSpriteReplacement = false;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        loader.log(LogLevel.Info, $"Failed to replace sprite on SpriteRenderer: {ex.Message}");
                    }
                }
                else if (originalTexInfo.SkeletonGraphicComponent != null)
                {
                    // The atlas route gives every atlas material whose main texture is the
                    // original the replacement, which changes all graphics using that atlas. The
                    // override and material route runs only when the atlas accessors were not all
                    // found.
                    if (skeletonDataAssetProperty != null && atlasAssetsField != null && atlasMaterialsProperty != null)
                    {
                        try
                        {
                            object skeletonDataAsset = skeletonDataAssetProperty.GetValue(originalTexInfo.SkeletonGraphicComponent, null);
                            if (skeletonDataAsset != null)
                            {
                                // Array covariance lets an array of an atlas asset type be read as
                                // object[].
                                var atlasAssets = atlasAssetsField.GetValue(skeletonDataAsset) as object[];
                                if (atlasAssets != null)
                                {
                                    foreach (var atlasAsset in atlasAssets)
                                    {
                                        var materials = atlasMaterialsProperty.GetValue(atlasAsset, null) as Material[];
                                        if (materials != null)
                                        {
                                            foreach (var mat in materials)
                                            {
                                                if (mat != null && mat.mainTexture == originalTexture)
                                                {
                                                    mat.mainTexture = newTex;
                                                    loader.log(LogLevel.Info, $"Replaced texture on {originalTexInfo.SkeletonGraphicComponent.name} via Atlas material '{mat.name}'.");
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            loader.log(LogLevel.Info, $"Failed to set texture on SkeletonGraphic via Atlas method: {ex.Message}");
                        }
                    }
                    else
                    {
                        try
                        {
                            // Tries the override texture first; otherwise writes the graphic's
                            // material and assigns it back.
                            if (skeletonGraphicSetOverrideTexture != null)
                            {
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
                        catch (Exception ex)
                        {
                            loader.log(LogLevel.Info, $"Failed to set texture on SkeletonGraphic (Fallback): {ex.Message}");
                        }
                    }
                }
                else if (originalTexInfo.CubismRendererComponent != null && originalTexInfo.MaterialIndex == -6)
                {
                    // Live2D records carry marker -6. The mapping is recorded even when the
                    // texture was loaded in place, mapping the ID to itself, so
                    // GetMainTexture_Postfix still returns it. The original's ID then also enters
                    // new_texture_ids, and ProcessTextureInternal ignores it afterwards.
                    if (cubismSetMainTextureMethod != null)
                    {
                        try
                        {
                            cubismSetMainTextureMethod.Invoke(originalTexInfo.CubismRendererComponent, new object[] { newTex });
                            loader.log(LogLevel.Info, $"[Live2D] Directly set MainTexture on {originalTexInfo.CubismRendererComponent.name}.");
                        }
                        catch { /* Reflection might fail, ignore */ }
                    }
                    if (!originalToNewTextureMap.ContainsKey(originalInstanceId))
                    {
                        originalToNewTextureMap[originalInstanceId] = newTex;
                        new_texture_ids.Add(GetTextureId(newTex));
                        original_to_new_id_map[originalInstanceId] = GetTextureId(newTex);
                        loader.log(LogLevel.Info, $"Created new texture mapping for Live2D: Original ID {originalInstanceId} -> New Texture '{newTex.name}' ID {GetTextureId(newTex)}");
                    }
                    replaced_instance_ids.Add(originalInstanceId);
                    replaced_texture_names[originalInstanceId] = originalTexInfo.OriginalTextureName;

                    // Signal immediate refresh
                    if (originalTexInfo.CubismRendererComponent is MonoBehaviour cubismMonoBehaviour)
                    {
                        // Makes the model redraw with the new texture without waiting for its own
                        // update.
                        Instance.ForceCubismRefresh(cubismMonoBehaviour);
                    }
                    return;
                }
            }

            // A mapping is kept when the replacement is a separate object, or for Anima2D even
            // when loaded in place, so the hooks on the spriteTexture getter can return it.
            if (newCreated || GetTextureId(originalTexture) != GetTextureId(newTex) || originalTexInfo.Anima2DComponent != null)
            {
                if (!originalToNewTextureMap.ContainsKey(originalInstanceId))
                {
                    originalToNewTextureMap[originalInstanceId] = newTex;
                    new_texture_ids.Add(GetTextureId(newTex));
                    original_to_new_id_map[originalInstanceId] = GetTextureId(newTex);
                    loader.log(LogLevel.Info, $"Created new texture mapping: Original ID {originalInstanceId} -> New Texture '{newTex.name}' ID {GetTextureId(newTex)}");
                }

                // Copy the CRC cache to ensure the replaced texture passes CRC checks without recalculation.
                if (original_crc32_cache.TryGetValue(originalInstanceId, out var cachedCRC32))
                {
                    // The new ID gets the original's checksum, so a CRC lookup on the replacement
                    // does not read it back.
                    original_crc32_cache[GetTextureId(newTex)] = cachedCRC32;
                    loader.log(LogLevel.Info, $"Copied CRC cache from original ID {originalInstanceId} to new ID {GetTextureId(newTex)}.");
                }
            }

            // Add to replaced list
            replaced_instance_ids.Add(GetTextureId(originalTexture));
            // Recorded for every outcome that reaches this point, including branches above that
            // assigned nothing.
            replaced_texture_names[GetTextureId(originalTexture)] = originalTexInfo.OriginalTextureName;
        }

        /// <summary>
        /// Moves the name, checksum and replaced flag from the record's original ID to another ID,
        /// leaving the texture maps unchanged.
        /// </summary>
        private static void UpdateTextureKey(TextureInfo texInfo, int newInstanceID)
        {
            int oldInstanceID = texInfo.OriginalTextureInstanceID;

            // Update replaced_texture_names
            if (replaced_texture_names.TryGetValue(oldInstanceID, out string originalTexName))
            {
                replaced_texture_names.Remove(oldInstanceID);
                replaced_texture_names[newInstanceID] = originalTexName;
            }

            // Update original_crc32_cache
            if (original_crc32_cache.TryGetValue(oldInstanceID, out string crc32))
            {
                original_crc32_cache.Remove(oldInstanceID);
                original_crc32_cache[newInstanceID] = crc32;
            }

            // Update replaced_instance_ids
            if (replaced_instance_ids.Contains(oldInstanceID))
            {
                replaced_instance_ids.Remove(oldInstanceID);
                replaced_instance_ids.Add(newInstanceID);
            }
        }

        /// <summary>
        /// The main process to manipulate Textures.
        /// This function handles texture info from all patches.
        /// </summary>
        public static bool ProcessTexture(TextureInfo texInfo)
        {
            // Check if the texInfo and its texture are valid
            if (texInfo == null || !texInfo.TryGetOriginalTexture(out Texture texture))
            {
                return false;
            }

            // Marks the ID as seen while a collection is pending, then hands the record to
            // ProcessTextureInternal, whose result it returns.
            int instanceId = texInfo.OriginalTextureInstanceID;

            // Mark as seen for Garbage Collection
            if (isPerformingGC)
            {
                lock (queueLock)
                {
                    gc_seen_ids.Add(instanceId);
                }
            }

            loader.log(LogLevel.Info, $"ProcessTexture {texInfo.OriginalTextureName} {texInfo.OriginalTextureInstanceID} {pendingProcessingQueue.Count}");
            return ProcessTextureInternal(texInfo);
        }

        /// <summary>
        /// Despite the name, only IDs whose checksum is in flight count. Textures waiting in the
        /// queue or already replaced return false; duplicates in the queue are kept out by
        /// EnqueueIfNew instead.
        /// </summary>
        private static bool IsTexturePendingOrProcessed(int instanceId)
        {
            lock (queueLock)
            {
                if (processingCrcCalculation.Contains(instanceId))
                {
                    return true; // Already in queue
                }
            }
            return false;
        }

        /// <summary>
        /// Loads PNG bytes into an existing texture through ImageConversion.LoadImage, or through
        /// Texture2D.LoadImage when that is missing. Returns the call's result, and false on any
        /// exception, for example when the texture is not a Texture2D.
        /// </summary>
        private static bool LoadImageToTexture(Texture tex, byte[] fileData)
        {
            try
            {
                if (LoadImage_ImageConversion != null)
                {
                    // Signature: public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
                    // If markNonReadable is missing, use the (Texture2D, byte[]) signature
                    ParameterInfo[] parameters = LoadImage_ImageConversion.GetParameters();
                    object ret;

                    // Passing true for markNonReadable frees the CPU copy, so GetPixel fails on
                    // this texture afterwards and later readbacks take the GPU path.
                    if (parameters.Length == 3 && parameters[2].ParameterType == typeof(bool))
                    {
                        ret = LoadImage_ImageConversion.Invoke(null, new object[] { tex, fileData, true });
                    }
                    else
                    {
                        ret = LoadImage_ImageConversion.Invoke(null, new object[] { tex, fileData });
                    }

                    if (ret is bool success)
                    {
                        loader.log(LogLevel.Info, $"ImageConversion.LoadImage for '{tex.name}' returned: {success}");
                        return success;
                    }
                    return false;
                }

                // Fallback to classic Texture2D.LoadImage
                MethodInfo loadImageMethod = typeof(Texture2D).GetMethod("LoadImage", new Type[] { typeof(byte[]) });
                if (loadImageMethod != null)
                {
                    object result = loadImageMethod.Invoke(tex, new object[] { fileData });
                    if (result is bool success)
                    {
                        loader.log(LogLevel.Info, $"Texture2D.LoadImage for '{tex.name}' returned: {success}");
                        return success;
                    }
                }
                return false;
            }
            catch (Exception e)
            {
                loader.log(LogLevel.Info, $"LoadImageToTexture failed: {e}");
                return false;
            }
        }

        /// <summary>
        /// Replaces each invalid file-name character with an underscore; on Windows, "a:b" becomes
        /// "a_b". The set differs by platform, so the same texture name can give different keys on
        /// different systems.
        /// </summary>
        internal static string toValidFilename(string fileName)
        {
            foreach (var item in invalid)
            {
                fileName = fileName.Replace(item, '_');
            }
            return fileName;
        }

        /// <summary>
        /// Returns zero for null and, through Unity's null test, for a destroyed texture. Otherwise
        /// it returns the instance ID, which is unique per object only within the current run.
        /// </summary>
        internal static int GetTextureId(Texture tex)
        {
            if (tex == null)
            {
                return 0;
            }
            return tex.GetInstanceID();
        }

        /// <summary>
        /// Reads the width and height from a PNG's IHDR chunk without decoding the image. True only
        /// in a 32-bit process, for a side above 8192; on 64-bit, or when the header cannot be
        /// read, it returns false.
        /// </summary>
        private static bool IsTextureTooLarge(string path)
        {
            // Reads the PNG header to check dimensions without loading the whole image
            try
            {
                // Opened with ReadWrite sharing, so a file that another program still has open for
                // writing can be read.
                using (var fs = new System.IO.FileStream(path, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite))
                {
                    // 24 bytes cover the 8-byte signature, the first chunk's length and type, and
                    // the two 4-byte size fields.
                    if (fs.Length < 24) return false; // Invalid or too small PNG
                    fs.Seek(16, System.IO.SeekOrigin.Begin); // Skip signature (8) and chunk length(4) and type(4)
                    byte[] buffer = new byte[8];
                    fs.Read(buffer, 0, 8);

                    // PNG is Big-Endian; swap to match BitConverter (Little Endian)
                    Array.Reverse(buffer, 0, 4);
                    // After the swap, the big-endian bytes 00 00 20 01 read as 8193.
                    Array.Reverse(buffer, 4, 4);
                    int w = BitConverter.ToInt32(buffer, 0);
                    int h = BitConverter.ToInt32(buffer, 4);

                    // 32-bit safety limit: 8192x8192 ARGB32 is 256MB, which is too much for 32-bit env
                    if (IntPtr.Size == 4 && (w > 8192 || h > 8192)) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Uses SceneManager when available. The result names the dump subfolder and is used to
        /// detect scene changes.
        /// </summary>
        private static string GetActiveSceneName()
        {
            if(IsSupportSceneManager && getActiveSceneMethod != null && sceneNameProperty != null)
            {
                try
                {
                    object activeScene = getActiveSceneMethod.Invoke(null, null);
                    return (string)sceneNameProperty.GetValue(activeScene, null);
                }
                catch { }
            }
            // The older engine API, used when the SceneManager route is missing or throws.
            return Application.loadedLevelName;
        }

        /// <summary>
        /// Makes one select set active. Its entries overwrite same-keyed entries in
        /// replacement_data, while keys the set lacks keep their current files. Replaced textures
        /// whose recorded name matches one of the set's base names lose their replaced flag and
        /// mapping, and a forced scan applies the set's files.
        /// </summary>
        private static void ChangeTextures(int index)
        {
            SelectTexture selectTexture = select_textures[index];
            loader.log(LogLevel.Info, $"Changing texture set to: {selectTexture.SelectName}");
            foreach (var kvp in select_textures[index].items)
            {
                replacement_data[kvp.Key] = kvp.Value;
            }
            // Base names, so a set file "hero_0a1b2c3d.png" matches textures recorded as "hero".
            var targetNewBaseNames = new HashSet<string>(selectTexture.items.Values.Select(d => d.BaseName));
            var idsToRedo = new List<int>();
            foreach (var kvp in replaced_texture_names)
            {
                // Only IDs still flagged as replaced are redone, matched by their sanitized
                // recorded name.
                if (replaced_instance_ids.Contains(kvp.Key) && targetNewBaseNames.Contains(toValidFilename(kvp.Value))) {
                    idsToRedo.Add(kvp.Key);
                }
            }

            foreach (var id in idsToRedo)
            {
                replaced_instance_ids.Remove(id);
                // The old replacement texture is not destroyed here. Only the mapping and its
                // new-ID entry are dropped, so the next replacement makes a fresh mapping.
                if (originalToNewTextureMap.TryGetValue(id, out Texture newTexture))
                {
                    originalToNewTextureMap.Remove(id);
                    if (original_to_new_id_map.TryGetValue(id, out int newId))
                    {
                        new_texture_ids.Remove(newId);
                        original_to_new_id_map.Remove(id);
                    }
                }
                string originalName = replaced_texture_names.ContainsKey(id) ? replaced_texture_names[id] : "N/A";
                loader.log(LogLevel.Info, $"Removed texture instance ID {id} ({originalName}) from replaced list to allow re-replacement.");
            }
            request_sceneScan(true);
        }

        /// <summary>
        /// Tries to make a Live2D model redraw. It calls LateUpdate on a parent
        /// CubismRenderController and stops there if found. Otherwise it calls the renderer's own
        /// LateUpdate and then toggles its enabled state when its object is active.
        /// </summary>
        private void ForceCubismRefresh(MonoBehaviour cubismRenderer)
        {
            if (cubismRenderer == null)
            {
                return;
            }

            try
            {
                // Option 1: Call LateUpdate on the CubismRenderController.
                Type controllerType = AccessTools.TypeByName("Live2D.Cubism.Rendering.CubismRenderController");
                if (controllerType != null)
                {
                    Component controller = cubismRenderer.GetComponentInParent(controllerType);
                    if (controller != null)
                    {
                        // LateUpdate is non-public, so it is found with NonPublic binding and
                        // invoked through reflection.
                        MethodInfo lateUpdateMethod = controller.GetType().GetMethod("LateUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
                        if (lateUpdateMethod != null)
                        {
                            lateUpdateMethod.Invoke(controller, null);
                            loader.log(LogLevel.Info, $"Invoked LateUpdate on CubismRenderController for model '{controller.name}'.");
                            return;
                        }
                    }
                }

                // Option 2: Fallback to calling LateUpdate directly on the Renderer
                MethodInfo rendererLateUpdate = cubismRenderer.GetType().GetMethod("LateUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
                if (rendererLateUpdate != null)
                {
                    rendererLateUpdate.Invoke(cubismRenderer, null);
                    loader.log(LogLevel.Info, $"Invoked LateUpdate on CubismRenderer: {cubismRenderer.name}");
                }

                // Option 3: Disable and re-enable the component to force OnDisable/OnEnable cycles.
                if (cubismRenderer.gameObject.activeInHierarchy)
                {
                    cubismRenderer.enabled = false;
                    cubismRenderer.enabled = true;
                    loader.log(LogLevel.Info, $"Toggled CubismRenderer enabled state: {cubismRenderer.name}");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, $"Failed to force refresh CubismRenderer '{cubismRenderer.name}': {ex.Message}");
            }
        }

        /// <summary>
        /// Reacts on key release. Alt-F11 toggles dump mode and resets all replacement state; plain
        /// F11 toggles interval scanning; F12 moves to the next select set when no work is pending.
        /// It also draws the banner and, without the coroutine, drives DoMain.
        /// </summary>
        public void OnGUI()
        {
            if (Event.current.type == EventType.KeyUp)
            {
                if (Event.current.keyCode == KeyCode.F11)
                {
                    if (Event.current.alt)
                    {
                        bOnDumping = !bOnDumping;
                        // Destroys created replacements so the originals show again. A self-mapped
                        // entry is the original itself and is kept; textures loaded in place keep
                        // the file's pixels.
                        foreach (var kvp_tex in originalToNewTextureMap)
                        {
                            if (kvp_tex.Value != null && kvp_tex.Key != kvp_tex.Value.GetInstanceID())
                            {
                                UnityEngine.Object.DestroyImmediate(kvp_tex.Value);
                            }
                        }
                        originalToNewTextureMap.Clear();
                        replaced_texture_names.Clear();
                        replaced_instance_ids.Clear();
                        new_texture_ids.Clear();
                        original_to_new_id_map.Clear();
                        // Clearing the checksums and dumped IDs makes dumping and CRC matching
                        // start fresh in the new mode.
                        original_crc32_cache.Clear();
                        toast_txt = "Dumping mode " + (bOnDumping ? "ON" : "OFF");
                        dtStartToast = DateTime.Now;
                        dumped_instance_ids.Clear();
                        dumped_count = 0;
                        // Forced, so the two walks start at once in the new mode.
                        request_sceneScan(true);
                    }
                    else if (!Event.current.shift && !Event.current.control)
                    {
                        bInterval_SceneScan = !bInterval_SceneScan;
                        toast_txt = "Interval Scene Scan mode " + (bInterval_SceneScan ? "ON" : "OFF");
                        dtStartToast = DateTime.Now;
                    }
                }
                else if (select_textures_index > -1 && Event.current.keyCode == KeyCode.F12)
                {
                    // F12 is refused while any queue holds work or any checksum is in flight; the
                    // banner asks for a retry.
                    if (pendingProcessingQueue.Count > 0 || mainThreadActions.Count > 0 || backgroundActions.Count > 0 || processingCrcCalculation.Count > 0)
                    {
                        toast_txt = "Processing textures, please try again shortly.";
                    }
                    else
                    {
                        // Wraps back to the first set: with three sets, index 2 becomes 0.
                        select_textures_index = select_textures_index < select_textures.Count - 1 ? select_textures_index + 1 : 0;
                        ChangeTextures(select_textures_index);
                        toast_txt = "Change texture set to " + select_textures[select_textures_index].SelectName;
                    }
                    dtStartToast = DateTime.Now;
                }
            }
            if (dtStartToast != null)
            {
                try
                {
                    // A full-width button serves as the banner. It is hidden two seconds after
                    // dtStartToast.
                    GUI.Button(new Rect(10, 10, Screen.width - 20, 20), "\n" + toast_txt + "\n");
                    if ((DateTime.Now - ((DateTime)dtStartToast)) > new TimeSpan(0, 0, 2))
                        dtStartToast = null;
                }
                catch (Exception) { dtStartToast = null; }
            }

            // OnGUI can run several times per frame, so without the coroutine, DoMain may run more
            // than once per frame.
            if (!bUseCoroutine)
                DoMain();
        }

        /// <summary>
        /// Yields first, so the first DoMain runs on the frame after Start.
        /// </summary>
        private IEnumerator DoMainCoroutine()
        {
            while (true)
            {
                yield return null;
                DoMain();
            }
        }

        /// <summary>
        /// One frame of work, in order: run queued main-thread actions, hand background actions to
        /// the pool, then either drain the pending queue within LoopTimeLimit or, when it is empty,
        /// advance the scene walk within LoopTimeLimit_ScanScene. Draining and walking never happen
        /// in the same call.
        /// </summary>
        private void DoMain()
        {
            try
            {
                // One start time is shared by both budgets, so main-thread actions run at the top
                // count against them too.
                DateTime dtStartLoop = DateTime.Now;

                // Main-thread actions run first, so results from earlier pool work are applied
                // before new work is taken.
                ProcessMainThreadActions();
                ProcessBackgroundActions();

                // Process the pending queue
                string SceneName = GetActiveSceneName();
                // The scene name is read once per call and captured by dump writes, so each file
                // goes to the scene that was active when its record was drained.
                if (pendingProcessingQueue.Count > 0)
                {
                    if (bOnDumping)
                    {
                        // Dump loop. Each texture object is read back once, named by its own name
                        // or the record's name after exclusions, and written as <name>_<crc>.png
                        // under the scene folder.
                        do
                        {
                            TextureInfo texInfo = null;
                            lock (queueLock)
                            {
                                if (pendingProcessingQueue.Count > 0)
                                {
                                    texInfo = pendingProcessingQueue.Dequeue();
                                }
                            }
                            if (texInfo == null)
                            {
                                break;
                            }

                            if (texInfo.TryGetOriginalTexture(out Texture texture))
                            {
                                int instanceId = texture.GetInstanceID();
                                // DUMP ONLY!
                                if (!dumped_instance_ids.Contains(instanceId))
                                {
                                    string tex_name = CheckCandidateTextureName(texture.name);
                                    if (string.IsNullOrEmpty(tex_name))
                                    {
                                        tex_name = CheckCandidateTextureName(texInfo.OriginalTextureName);
                                    }
                                    if (tex_name.Length > 0)
                                    {
                                        tex_name = toValidFilename(tex_name);
                                        // The readback must run here, on the main thread. Only the
                                        // checksum and the file write may move to the pool.
                                        byte[] bytes = GetReadableTextureData(texture);
                                        if (bytes != null && bytes.Length > 0)
                                        {
                                            // Async background dump
                                            if (bUseAsync)
                                            {
                                                backgroundActions.Enqueue(() =>
                                                {
                                                    string checksum = CalculateCrc32FromBytes(bytes);
                                                    String dirpath = Path.Combine(imagesDumpPath, SceneName);
                                                    string filename = Path.Combine(dirpath, tex_name + "_" + checksum + ".png");
                                                    try
                                                    {
                                                        if (!File.Exists(filename))
                                                        {
                                                            // Creating a folder that already exists does
                                                            // nothing, so the write proceeds either way.
                                                            Directory.CreateDirectory(dirpath);
                                                            File.WriteAllBytes(filename, bytes);
                                                            lock (mainThreadActions)
                                                            {
                                                                mainThreadActions.Enqueue(() =>
                                                                {
                                                                    // The count changes on the main thread, where the
                                                                    // completion banner reads it.
                                                                    dumped_count++;
                                                                    loader.log(LogLevel.Info, $"Dumped: {filename}");
                                                                });
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        loader.log(LogLevel.Error, $"Async dump file write failed for {filename}: {ex.Message}");
                                                    }
                                                });
                                            }
                                            else
                                            {
                                                string checksum = CalculateCrc32FromBytes(bytes);
                                                String dirpath = Path.Combine(imagesDumpPath, SceneName);
                                                string filename = Path.Combine(dirpath, tex_name + "_" + checksum + ".png");
                                                if (!File.Exists(filename))
                                                {
                                                    if (!Directory.Exists(dirpath))
                                                    {
                                                        Directory.CreateDirectory(dirpath);
                                                    }
                                                    File.WriteAllBytes(filename, bytes);
                                                    dumped_count++;
                                                    loader.log(LogLevel.Info, $"Dumped: {filename}");
                                                }
                                            }
                                        }
                                    }
                                    // Marked even when the name was excluded or the readback
                                    // failed, so such a texture is not tried again in this dump
                                    // session.
                                    dumped_instance_ids.Add(instanceId);
                                }
                            } // End if texture
                        } while (DateTime.Now - dtStartLoop < LoopTimeLimit);

                        // Display dump count
                        bool finished = false;
                        lock (queueLock)
                        {
                            finished = pendingProcessingQueue.Count == 0;
                        }
                        // The banner appears once the queue is empty and something was written.
                        // Async writes still running at that point are counted in a later batch.
                        if (finished && dumped_count > 0)
                        {
                            toast_txt = $"Scene dumping completed. count: {dumped_count}";
                            dtStartToast = DateTime.Now;
                            dumped_count = 0;
                        }
                    }
                    // Process textures within the time limit to avoid blocking the game (Replacement)
                    else
                    {
                        // Replacement loop. It hands each record with a live texture to
                        // ProcessTexture until the budget is spent.
                        do
                        {
                            TextureInfo texInfo = null;
                            lock (queueLock)
                            {
                                if (pendingProcessingQueue.Count > 0)
                                {
                                    texInfo = pendingProcessingQueue.Dequeue();
                                }
                            }
                            if (texInfo == null)
                            {
                                break;
                            }
                            if (texInfo.TryGetOriginalTexture(out Texture texture))
                            {
                                ProcessTexture(texInfo);
                            }
                        } while (DateTime.Now - dtStartLoop < LoopTimeLimit);
                    }
                }
                else
                {
                    // When idle and not yet due, the whole pass is skipped. The first pass, with
                    // next_check still null, always runs.
                    bool isTimeToScan = (next_check != null && next_check < DateTime.Now);
                    if (next_check != null && !isTimeToScan && !isScanningSceneObjects && transformStack.Count <= 0)
                    {
                        return;
                    }
                    bool wasScanningSceneObjects = isScanningSceneObjects;

                    // While dumping, walks are requested on every idle pass, even when hooks are
                    // installed.
                    if (bInterval_SceneScan || bOnDumping)
                    {
                        request_sceneScan();
                    }

                    if (sceneScansRemaining > 0)
                    {
                        // Owed walks are treated like a walk in progress, so the test below starts
                        // a new walk whenever one is owed and none is running.
                        wasScanningSceneObjects = true;
                    }
                    // Without the sceneLoaded event, a scene change is noticed here by name. It
                    // starts two forced walks with cache collection.
                    if (!bUseSceneLoadedEvent && OldSceneName != SceneName)
                    {
                        PrepareForNewSceneScan();
                    }

                    // Starts a walk. The collection set is cleared at the start of each walk, so
                    // PerformGC later sees only what the last walk met.
                    if (wasScanningSceneObjects && !isScanningSceneObjects && transformStack.Count == 0 && sceneScansRemaining > 0)
                    {
                        if (isPerformingGC)
                        {
                            lock (queueLock) { gc_seen_ids.Clear(); }
                        }

                        try
                        {
                            isScanningSceneObjects = true;
                            // A set, so a root reached through more than one route is pushed only
                            // once.
                            HashSet<GameObject> rootObjects = new HashSet<GameObject>();
                            if(IsSupportSceneManager && getActiveSceneMethod != null && getRootGameObjectsMethod != null && sceneNameProperty != null)
                            {
                                Type sceneManagerType = Type.GetType("UnityEngine.SceneManagement.SceneManager, UnityEngine.CoreModule");
                                var sceneCountProp = sceneManagerType.GetProperty("sceneCount", BindingFlags.Public | BindingFlags.Static);
                                var getSceneAtMethod = sceneManagerType.GetMethod("GetSceneAt", BindingFlags.Public | BindingFlags.Static, null, new[] { typeof(int) }, null);

                                int sceneCount = (int)sceneCountProp.GetValue(null, null);
                                // Collects the roots of every loaded scene, not just the active
                                // one.
                                for (int i = 0; i < sceneCount; i++)
                                {
                                    var scene = getSceneAtMethod.Invoke(null, new object[] { i });
                                    bool isLoaded = (bool)scene.GetType().GetProperty("isLoaded").GetValue(scene, null);
                                    if (isLoaded)
                                    {
                                        var roots = getRootGameObjectsMethod.Invoke(scene, null) as GameObject[];
                                        if (roots != null)
                                        {
                                            foreach (var r in roots) rootObjects.Add(r);
                                        }
                                    }
                                }

                                // SCAN DDOL ANCHOR
                                if (ddolAnchor != null && gameObjectSceneProperty != null)
                                {
                                    // The anchor's scene is the DontDestroyOnLoad scene, whose
                                    // roots GetSceneAt does not return.
                                    object ddolScene = gameObjectSceneProperty.GetValue(ddolAnchor, null);
                                    if (ddolScene != null)
                                    {
                                        var roots = getRootGameObjectsMethod.Invoke(ddolScene, null) as GameObject[];
                                        if (roots != null)
                                        {
                                            foreach (var r in roots) rootObjects.Add(r);
                                        }
                                    }
                                }

                                foreach (var root in rootObjects)
                                {
                                    if (root != null) transformStack.Push(root.transform);
                                }
                                loader.log(LogLevel.Info, $"Starting scene scan with {transformStack.Count} root objects.");
                            }
                            else
                            {
                                // FindObjectsOfType returns only active objects, so inactive roots
                                // are not walked on this route.
                                Transform[] allTransforms = FindObjectsOfType<Transform>();
                                foreach (var t in allTransforms)
                                {
                                    if (t.parent == null) rootObjects.Add(t.gameObject);
                                }
                                foreach (var root in rootObjects)
                                {
                                    if (root != null) transformStack.Push(root.transform);
                                }
                                loader.log(LogLevel.Info, $"Starting scene scan with {transformStack.Count} root objects.");
                            }
                        }
                        catch (Exception ex)
                        {
                            loader.log(LogLevel.Info, $"Failed to get root game objects: {ex}");
                            // Leaves the walk off. The scans stay owed, and a later idle pass
                            // tries again.
                            isScanningSceneObjects = false; // Abort scan
                        }
                    }

                    // Pops one transform at a time, checks its components and pushes its children,
                    // until the stack is empty or the budget is used. The stack persists, so the
                    // walk resumes on the next call.
                    if (isScanningSceneObjects)
                    {
                        do
                        {
                            if (transformStack.Count == 0)
                            {
                                isScanningSceneObjects = false;
                                // The last owed walk triggers PerformGC when a collection was
                                // requested; earlier walks only lower the count.
                                if (sceneScansRemaining > 0)
                                {
                                    sceneScansRemaining--;
                                    if (sceneScansRemaining == 0 && isPerformingGC)
                                    {
                                        PerformGC();
                                        isPerformingGC = false;
                                    }

                                }
                                loader.log(LogLevel.Info, $"Scene scan finished. sceneScansRemaining {sceneScansRemaining}");
                                break;
                            }

                            Transform currentTransform = transformStack.Pop();
                            if (currentTransform == null) continue;

                            // --- Mesh renderer patch ---
                            // Look for SkinnedMeshRenderer components on the GameObject
                            SkinnedMeshRenderer[] smrArray = currentTransform.GetComponents<SkinnedMeshRenderer>();
                            // Skinned meshes: every material slot's texture properties are
                            // checked, recording the slot index.
                            foreach (SkinnedMeshRenderer smr in smrArray)
                            {
                                if (smr == null)
                                {
                                    continue;
                                }
                                for (int i = 0; i < smr.sharedMaterials.Length; i++)
                                {
                                    Material material = smr.sharedMaterials[i];
                                    if (material == null)
                                    {
                                        continue;
                                    }
                                    ProcessMaterialForScanner(material, smr, i);
                                }

                                // ALSO: Scan sharedMesh submeshes
                                if (smr.sharedMesh != null)
                                {
                                    // Visits the same slots again when the mesh has that many
                                    // submeshes. EnqueueIfNew drops the repeated records.
                                    for (int subIdx = 0; subIdx < smr.sharedMesh.subMeshCount; subIdx++)
                                    {
                                        if (subIdx < smr.sharedMaterials.Length)
                                        {
                                            Material subMat = smr.sharedMaterials[subIdx];
                                            if (subMat == null) continue;
                                            ProcessMaterialForScanner(subMat, smr, subIdx);
                                        }
                                    }
                                }
                            }

                            // SpriteRenderers: the texture's name, or the sprite's name when the
                            // texture name is excluded, decides candidacy and becomes the record's
                            // name.
                            SpriteRenderer[] srArray = currentTransform.GetComponents<SpriteRenderer>();
                            foreach (SpriteRenderer sr in srArray)
                            {
                                if (sr?.sprite?.texture == null)
                                {
                                    continue;
                                }
                                Texture texture = sr.sprite.texture;
                                int instanceId = GetTextureId(texture);
                                if (isPerformingGC)
                                {
                                    lock (queueLock) { gc_seen_ids.Add(instanceId); }
                                }

                                string nameToCheck = CheckCandidateTextureName(texture.name);
                                if (string.IsNullOrEmpty(nameToCheck))
                                {
                                    nameToCheck = sr.sprite.name;
                                }

                                if (bOnDumping || IsReplacementCandidate(nameToCheck))
                                {
                                    if (!IsTexturePendingOrProcessed(instanceId))
                                    {
                                        EnqueueIfNew(new TextureInfo(texture) { Renderer = sr, MaterialIndex = -2, PropertyName = "_MainTex", OriginalTextureName = nameToCheck });
                                    }
                                }
                            }

                            // Look for other Renderer types (like CubismRenderer for Live2D)
                            Renderer[] rendererArray = currentTransform.GetComponents<Renderer>();
                            // The remaining renderers, skipping the two kinds handled above.
                            foreach (Renderer renderer in rendererArray)
                            {
                                if (renderer == null || renderer is SkinnedMeshRenderer || renderer is SpriteRenderer)
                                {
                                    continue;
                                }

                                for (int i = 0; i < renderer.sharedMaterials.Length; i++)
                                {
                                    Material material = renderer.sharedMaterials[i];
                                    if (material == null)
                                    {
                                        continue;
                                    }
                                    ProcessMaterialForScanner(material, renderer, i);
                                }
                            }

                            // UI Image components
                            if (imageType != null)
                            {
                                // UI.Image: prefers the override sprite, then the sprite, then the
                                // Image's mainTexture. A sprite's name is used when the texture
                                // name is excluded, and only sprite-based records keep the Image,
                                // so a mainTexture record has no component to write to.
                                try
                                {
                                    if (imageSpriteProperty != null && spriteTextureProperty != null)
                                    {
                                        var images = currentTransform.GetComponents(imageType);
                                        if (images == null)
                                        {
                                            continue;
                                        }

                                        foreach (var imageComp in images)
                                        {
                                            if(imageComp == null)
                                            {
                                                continue;
                                            }
                                            Texture2D uiSpriteTexture = null;
                                            bool isFromSprite = false;
                                            // Get the sprite's texture instead
                                            object spriteObj = null;
                                            if (imageOverrideSpriteProperty != null) spriteObj = imageOverrideSpriteProperty.GetValue(imageComp, null);
                                            if (spriteObj == null) spriteObj = imageSpriteProperty.GetValue(imageComp, null);
                                            string name_image_texture= string.Empty;
                                            string name_sprite = string.Empty;
                                            if (spriteObj != null)
                                            {
                                                uiSpriteTexture = spriteTextureProperty.GetValue(spriteObj, null) as Texture2D;
                                                isFromSprite = true;
                                                UnityEngine.Object sprite_obj = spriteObj as UnityEngine.Object;
                                                if(sprite_obj != null)
                                                {
                                                    name_sprite = CheckCandidateTextureName(sprite_obj.name);
                                                    name_image_texture = name_sprite;
                                                }
                                            }
                                            else if (imageMainTextureProperty != null)
                                            {
                                                uiSpriteTexture = imageMainTextureProperty.GetValue(imageComp, null) as Texture2D;
                                                if (uiSpriteTexture != null)
                                                {
                                                    name_image_texture = uiSpriteTexture.name;
                                                }
                                            }

                                            if (uiSpriteTexture == null)
                                            {
                                                continue;
                                            }

                                            // A texture name from mainTexture is filtered here as
                                            // well, so an excluded name leaves the record nameless
                                            // unless a sprite name exists.
                                            name_image_texture = CheckCandidateTextureName(name_image_texture);
                                            if (string.IsNullOrEmpty(name_image_texture) & isFromSprite && !string.IsNullOrEmpty(name_sprite))
                                            {
                                                name_image_texture = name_sprite;
                                            }
                                            int uiTextureInstanceId = GetTextureId(uiSpriteTexture);
                                            if (isPerformingGC)
                                            {
                                                lock (queueLock) { gc_seen_ids.Add(uiTextureInstanceId); }
                                            }

                                            if (bOnDumping || IsReplacementCandidate(name_image_texture))
                                            {
                                                if (!IsTexturePendingOrProcessed(uiTextureInstanceId))
                                                {
                                                    var texInfo = new TextureInfo(uiSpriteTexture);
                                                    if (isFromSprite)
                                                    {
                                                        texInfo.ImageComponent = imageComp;
                                                        texInfo.OriginalTextureName = name_image_texture;
                                                    }
                                                    else
                                                    {
                                                        texInfo.OriginalTextureName = name_image_texture;
                                                    }
                                                    EnqueueIfNew(texInfo);
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { /* Reflection might fail */ }
                            }

                            // For RawImage
                            // https://docs.unity3d.com/ScriptReference/UI.RawImage-texture.html
                            if (rawImageType != null)
                            {
                                // RawImage textures are queued with marker -3 and their component,
                                // judged by the texture's own name.
                                try
                                {
                                    if (rawImageTextureProperty != null)
                                    {
                                        var rawImages = currentTransform.GetComponents(rawImageType);
                                        if (rawImages == null)
                                        {
                                            continue;
                                        }
                                        foreach (var rawImageComp in rawImages)
                                        {
                                            if (rawImageComp == null)
                                            {
                                                continue;
                                            }
                                            Texture rawImageTexture = rawImageTextureProperty.GetValue(rawImageComp, null) as Texture;
                                            if (rawImageTexture == null)
                                            {
                                                continue;
                                            }
                                            int rawImageInstanceId = GetTextureId(rawImageTexture);
                                            if (isPerformingGC)
                                            {
                                                lock (queueLock) { gc_seen_ids.Add(rawImageInstanceId); }
                                            }
                                            if (bOnDumping || IsReplacementCandidate(rawImageTexture))
                                            {
                                                if (!IsTexturePendingOrProcessed(rawImageInstanceId))
                                                {
                                                    EnqueueIfNew(new TextureInfo(rawImageTexture) { RawImageComponent = rawImageComp, MaterialIndex = -3 });
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { /* Reflection might fail */ }
                            }

                            if (cubismRendererType != null && cubismGetMainTextureMethod != null)
                            {
                                // Live2D renderers: the MainTexture value is queued with marker
                                // -6, so the Live2D branch writes it back through the setter.
                                try
                                {
                                    var cubismRenders = currentTransform.GetComponents(cubismRendererType);
                                    if (cubismRenders == null)
                                    {
                                        continue;
                                    }

                                    foreach (var cubismRenderer in cubismRenders)
                                    {
                                        if (cubismRenderer == null)
                                        {
                                            continue;
                                        }
                                        Texture2D cubismTexture = mainTextureProperty.GetValue(cubismRenderer, null) as Texture2D;
                                        if (cubismTexture == null)
                                        {
                                            continue;
                                        }

                                        int texInstanceId = GetTextureId(cubismTexture);
                                        if (isPerformingGC)
                                        {
                                            lock (queueLock) { gc_seen_ids.Add(texInstanceId); }
                                        }

                                        if (bOnDumping || IsReplacementCandidate(cubismTexture))
                                        {
                                            if (!IsTexturePendingOrProcessed(texInstanceId))
                                            {
                                                Renderer r = cubismRenderer.GetComponent<Renderer>();
                                                EnqueueIfNew(new TextureInfo(cubismTexture) { CubismRendererComponent = cubismRenderer, MaterialIndex = -6, PropertyName = "MainTexture" });
                                            }
                                        }
                                    }
                                }
                                catch { /* Reflection might fail */ }
                            }

                            // Handle Spine.Unity
                            if (skeletonGraphicType != null && skeletonGraphicMaterialProperty != null)
                            {
                                // Spine: SkeletonGraphic and SkeletonSubmeshGraphic components on
                                // this transform are handled together. For each one, the atlas
                                // route is tried first; when it runs without error, the
                                // public-property route is skipped for that component.
                                try
                                {
                                    // Shared by every component on this transform. Once one
                                    // texture is found, later components skip the property route
                                    // and the submesh step.
                                    bool foundTexture = false;
                                    var skeletonGraphics = currentTransform.GetComponents(skeletonGraphicType);
                                    Component[] submeshGraphics = null;
                                    if (skeletonSubmeshGraphicType != null)
                                    {
                                        submeshGraphics = currentTransform.GetComponents(skeletonSubmeshGraphicType);
                                        if (submeshGraphics != null && submeshGraphics.Length > 0)
                                        {
                                            skeletonGraphics = skeletonGraphics.Concat(submeshGraphics).ToArray();
                                        }
                                    }
                                    if (skeletonGraphics != null)
                                    {
                                        foreach (var skeletonGraphic in skeletonGraphics)
                                        {
                                            if (skeletonGraphic == null)
                                            {
                                                continue;
                                            }

                                            // Strategy 1: Trace from SkeletonDataAsset -> AtlasAssets -> Materials
                                            if (skeletonDataAssetProperty != null && atlasAssetsField != null && atlasMaterialsProperty != null)
                                            {
                                                try
                                                {
                                                    object skeletonDataAsset = skeletonDataAssetProperty.GetValue(skeletonGraphic, null);
                                                    if (skeletonDataAsset != null)
                                                    {
                                                        var atlasAssets = atlasAssetsField.GetValue(skeletonDataAsset) as object[]; // AtlasAssetBase[]
                                                        if (atlasAssets != null)
                                                        {
                                                            foreach (var atlasAsset in atlasAssets)
                                                            {
                                                                var materials = atlasMaterialsProperty.GetValue(atlasAsset, null) as Material[];
                                                                if (materials != null)
                                                                {
                                                                    foreach (var mat in materials)
                                                                    {
                                                                        if (mat != null && mat.mainTexture != null)
                                                                        {
                                                                            Texture tex = mat.mainTexture;
                                                                            int instanceId = GetTextureId(tex);
                                                                            if (isPerformingGC)
                                                                            {
                                                                                lock (queueLock) { gc_seen_ids.Add(instanceId); }
                                                                            }

                                                                            if (bOnDumping || IsReplacementCandidate(tex))
                                                                            {
                                                                                if (!IsTexturePendingOrProcessed(instanceId))
                                                                                {
                                                                                    EnqueueIfNew(new TextureInfo(tex) { SkeletonGraphicComponent = skeletonGraphic, MaterialIndex = -1, PropertyName = "_MainTex" });
                                                                                }
                                                                            }
                                                                            foundTexture = true;
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }
                                                    // Reached after the atlas route ran, whether or not
                                                    // it found a material.
                                                    continue; // Skip this skeletonGraphic in the legacy path below
                                                }
                                                catch { /* Fallback if atlas-based access fails */ }
                                            }

                                            // Strategy 2: Fallback to public methods/properties
                                            try
                                            {
                                                // Priority 1: get_OverrideTexture (Public)
                                                if (!foundTexture && skeletonGraphicGetOverrideTexture != null && skeletonGraphicType.IsInstanceOfType(skeletonGraphic))
                                                {
                                                    // Each later priority is tried only while nothing
                                                    // has been found on this transform.
                                                    Texture tex = skeletonGraphicGetOverrideTexture.Invoke(skeletonGraphic, new object[0]) as Texture;
                                                    if (tex != null)
                                                    {
                                                        ProcessSpineTexture(tex, skeletonGraphic);
                                                        foundTexture = true;
                                                    }
                                                }

                                                // Priority 2: Direct UnityEngine.Graphic.mainTexture (Public)
                                                if (!foundTexture && skeletonGraphicMainTextureProperty != null && skeletonGraphicType.IsInstanceOfType(skeletonGraphic))
                                                {
                                                    Texture tex = skeletonGraphicMainTextureProperty.GetValue(skeletonGraphic, null) as Texture;
                                                    if (tex != null)
                                                    {
                                                        ProcessSpineTexture(tex, skeletonGraphic);
                                                        foundTexture = true;
                                                    }
                                                }

                                                // Priority 3: skeletonGraphic.material.mainTexture via Public Property
                                                if (!foundTexture && skeletonGraphicMaterialProperty != null)
                                                {
                                                    Material mat = skeletonGraphicMaterialProperty.GetValue(skeletonGraphic, null) as Material;
                                                    if (mat != null)
                                                    {
                                                        ProcessMaterialForScanner(mat, null, -1, skeletonGraphic);
                                                    }
                                                }
                                            }
                                            catch { /* Public API failed, giving up legacy path */ }
                                        }
                                    }

                                    // Handle SkeletonSubmeshGraphic
                                    if (submeshGraphics != null)
                                    {
                                        // Submesh graphics read material 0 from their
                                        // CanvasRenderer and queue its _MainTex, but only when
                                        // nothing was found earlier on this transform.
                                        foreach (var subComp in submeshGraphics)
                                        {
                                            if (!foundTexture && skeletonSubmeshGraphicType != null && skeletonSubmeshGraphicType.IsInstanceOfType(subComp))
                                            {
                                                Component canvasRenderer = subComp.GetComponent("CanvasRenderer");
                                                if (canvasRenderer != null)
                                                {
                                                    try
                                                    {
                                                        MethodInfo getMaterialMethod = canvasRenderer.GetType().GetMethod("GetMaterial", new Type[] { typeof(int) });
                                                        if (getMaterialMethod != null)
                                                        {
                                                            Material mat = getMaterialMethod.Invoke(canvasRenderer, new object[] { 0 }) as Material;
                                                            if (mat != null)
                                                            {
                                                                Texture2D submeshMat_tex = null;
                                                                if (mat.HasProperty("_MainTex"))
                                                                {
                                                                    Texture tex = mat.GetTexture("_MainTex");
                                                                    if (tex != null)
                                                                    {
                                                                        Texture2D submeshMat_texture2d = tex as Texture2D;
                                                                        if (submeshMat_texture2d != null)
                                                                        {
                                                                            submeshMat_tex = submeshMat_texture2d;
                                                                        }
                                                                    }
                                                                }
                                                                if (submeshMat_tex != null)
                                                                {
                                                                    ProcessSpineTexture(submeshMat_tex, subComp);
                                                                }
                                                            }
                                                        }
                                                    }
                                                    catch { }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { } // ignore reflection errors
                            }

                            //
                            // Anima2D replacement
                            //
                            if (animaSpriteMeshInstanceType != null)
                            {
                                // Anima2D: the sprite texture of each SpriteMeshInstance is queued
                                // for material slot 0 of its cachedRenderer. The component is
                                // kept, so the mapping is recorded even when the file is loaded in
                                // place.
                                try
                                {
                                    var a2dInstances = currentTransform.GetComponents(animaSpriteMeshInstanceType);
                                    if (a2dInstances != null)
                                    {
                                        foreach (var a2dComp in a2dInstances)
                                        {
                                            if (a2dComp == null)
                                            {
                                                continue;
                                            }

                                            // Get the renderer
                                            var cachedRendererProp = a2dComp.GetType().GetProperty("cachedRenderer", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                                            object rendererObj = cachedRendererProp.GetValue(a2dComp, null);
                                            if (rendererObj == null)
                                            {
                                                continue;
                                            }

                                            Renderer renderer = rendererObj as Renderer;

                                            // Get SpriteMesh
                                            var spriteMeshProp = animaSpriteMeshInstanceType.GetProperty("spriteMesh", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                                            if (spriteMeshProp != null)
                                            {
                                                object spriteMeshObj = spriteMeshProp.GetValue(a2dComp, null);
                                                if (spriteMeshObj != null)
                                                {
                                                    var spriteProp = spriteMeshObj.GetType().GetProperty("sprite", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                                                    if (spriteProp != null)
                                                    {
                                                        Sprite sprite = spriteProp.GetValue(spriteMeshObj, null) as Sprite;
                                                        if (sprite != null && sprite.texture != null)
                                                        {
                                                            Texture tex = sprite.texture;
                                                            int instanceId = GetTextureId(tex);

                                                            if (isPerformingGC)
                                                            {
                                                                lock (queueLock) { gc_seen_ids.Add(instanceId); }
                                                            }

                                                            if (bOnDumping || IsReplacementCandidate(tex))
                                                            {
                                                                if (!IsTexturePendingOrProcessed(instanceId))
                                                                {
                                                                    EnqueueIfNew(new TextureInfo(tex)
                                                                    {
                                                                        Renderer = renderer,
                                                                        Anima2DComponent = a2dComp,
                                                                        MaterialIndex = 0,
                                                                        PropertyName = "_MainTex"
                                                                    });
                                                                }
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                catch { /* Reflection might fail */ }
                            }
                            // 
                            // Make child queues
                            //
                            for (int i = 0; i < currentTransform.childCount; i++)
                            {
                                // Children go on the stack after this node is done, so the walk is
                                // depth-first and visits siblings in reverse order.
                                Transform child = currentTransform.GetChild(i);
                                if (child != null)
                                {
                                    transformStack.Push(child);
                                }
                            }

                        } while (transformStack.Count > 0 && DateTime.Now - dtStartLoop < LoopTimeLimit_ScanScene);
                    } // End of if (isScanningSceneObjects)

                    // Set after every idle pass, whether or not a walk ran, so idle work happens
                    // at most once per check_span.
                    next_check = DateTime.Now + check_span;
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, $"DoMain Fatal Error: {ex}");
            }
        }

        /// <summary>
        /// Queues one scanned texture with its renderer, slot and property when it is a candidate,
        /// or always in dump mode. The ID is recorded as seen first, so collection keeps it even
        /// when it is not a candidate.
        /// </summary>
        private static void ProcessScannedTexture(Texture tex, Renderer renderer, int materialIndex, string propertyName)
        {
            if (tex == null)
            {
                return;
            }

            int instanceId = GetTextureId(tex);

            // Mark as seen for GC
            if (isPerformingGC)
            {
                lock (queueLock) { gc_seen_ids.Add(instanceId); }
            }

            // Check if it's a candidate for dumping or replacement
            if (bOnDumping || IsReplacementCandidate(tex))
            {
                // Use the instance ID to prevent duplicate processing in the same queue.
                if (!IsTexturePendingOrProcessed(instanceId))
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
        /// Drops cached replacements whose original was not met in the last walk. An original is
        /// also kept when its replacement's ID was seen: with 100 mapped to 200 and only 200 seen,
        /// 100 stays. Dropped entries lose their mapping, replaced flag and name; checksums are
        /// kept.
        /// </summary>
        private static void PerformGC()
        {
            loader.log(LogLevel.Info, "Performing GC on Texture Cache...");
            HashSet<int> keepIDs = new HashSet<int>(gc_seen_ids);
            foreach (var kvp in originalToNewTextureMap)
            {
                if (kvp.Value != null && keepIDs.Contains(GetTextureId(kvp.Value)))
                {
                    keepIDs.Add(kvp.Key);
                }
            }
            // Collected into a list first, because the map cannot be changed while it is being
            // enumerated.
            List<int> keysToRemove = originalToNewTextureMap.Keys.Where(k => !keepIDs.Contains(k)).ToList();
            foreach (int k in keysToRemove)
            {
                // A created replacement goes with its entry, as on ALT-F11; an original loaded in
                // place is kept.
                Texture newTexture = originalToNewTextureMap[k];
                if (newTexture != null && k != newTexture.GetInstanceID())
                {
                    UnityEngine.Object.DestroyImmediate(newTexture);
                }
                if (original_to_new_id_map.TryGetValue(k, out int newId))
                {
                    new_texture_ids.Remove(newId);
                    original_to_new_id_map.Remove(k);
                }
                originalToNewTextureMap.Remove(k);
            }

            // Counts the removals by comparing the set's size before and after.
            int replacedRemoved = replaced_instance_ids.Count;
            replaced_instance_ids.RemoveWhere(id => !keepIDs.Contains(id));
            replacedRemoved -= replaced_instance_ids.Count;

            var nameKeysToRemove = replaced_texture_names.Keys.Where(k => !keepIDs.Contains(k)).ToList();
            foreach (int k in nameKeysToRemove)
            {
                replaced_texture_names.Remove(k);
            }

            loader.log(LogLevel.Info, $"GC Complete. Removed {keysToRemove.Count} maps, {replacedRemoved} replaced flags. Active Replaced: {replaced_instance_ids.Count}");
            gc_seen_ids.Clear();
        }

        /// <summary>
        /// Remembers the scene, asks the coming walks to collect stale cache entries, and forces
        /// two walks.
        /// </summary>
        private static void PrepareForNewSceneScan()
        {
            OldSceneName = GetActiveSceneName();
            isPerformingGC = true;
            request_sceneScan(true);
        }

        /// <summary>
        /// Checks one material's texture properties for a scanned renderer or Spine component; with
        /// neither, nothing is checked. A Spine component is checked only for _MainTex, whatever
        /// its shader declares.
        /// </summary>
        private static void ProcessMaterialForScanner(Material mat, Renderer renderer, int materialIndex, Component skeletonGraphicComponent = null)
        {
            if (mat == null)
            {
                return;
            }
            if (renderer == null && skeletonGraphicComponent == null)
            {
                return;
            }

            // Spine Graphic Specific Path (Bypasses commonTexturePropertyNames and GetTexturePropertyNames)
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
                return; // Strictly skip commonTexturePropertyNames for SkeletonGraphics
            }

            foreach (string propertyName in GetMaterialTexturePropertyNames(mat))
            {
                // Get the texture property. The property to check is defined in the Shader.
                if (mat.HasProperty(propertyName))
                {
                    Texture tex = null;
                    // An exception reading one property skips that property, and the loop goes on.
                    try
                    {
                        tex = mat.GetTexture(propertyName);
                    }
                    catch
                    {
                        continue;
                    };
                    
                    if (tex == null)
                    {
                        continue;
                    }

                    ProcessScannedTexture(tex, renderer, materialIndex, propertyName, skeletonGraphicComponent);
                }
            }
        }

        /// <summary>
        /// Like the overload above, but it also records a Spine component.
        /// </summary>
        private static void ProcessScannedTexture(Texture tex, Renderer renderer, int materialIndex, string propertyName, Component skeletonGraphicComponent = null)
        {
            if (tex == null)
            {
                return;
            }

            // The same candidate test and seen-marking as the overload above. The renderer and
            // Spine component are set only when they are non-null.
            int instanceId = tex.GetInstanceID();

            // Mark as seen for GC
            if (isPerformingGC)
            {
                lock (queueLock) { gc_seen_ids.Add(instanceId); }
            }

            bool isCandidate = bOnDumping || IsReplacementCandidate(tex);
            if (isCandidate)
            {
                // Use the instance ID to prevent duplicate processing in the same queue.
                if (!IsTexturePendingOrProcessed(instanceId))
                {
                    TextureInfo textureInfo = new TextureInfo(tex) { MaterialIndex = materialIndex, PropertyName = propertyName };
                    if (renderer != null)
                    {
                        textureInfo.Renderer = renderer;
                    }
                    if (skeletonGraphicComponent != null)
                    {
                        textureInfo.SkeletonGraphicComponent = skeletonGraphicComponent;
                    }

                    EnqueueIfNew(textureInfo);
                }
            }
        }

        /// <summary>
        /// Spine records carry no renderer and slot -1, so replacement goes through the
        /// SkeletonGraphic branch.
        /// </summary>
        private static void ProcessSpineTexture(Texture tex, Component skeletonGraphicComponent)
        {
            ProcessScannedTexture(tex, null, -1, "_MainTex", skeletonGraphicComponent);
        }

        // Thread-safe method to add a TextureInfo object to the queue if it's not already there.
        private static void EnqueueIfNew(TextureInfo newInfo)
        {
            lock (queueLock)
            {
                foreach (var info in pendingProcessingQueue)
                {
                    // Two records match when they share a texture ID and the same Image component,
                    // or both have none. One texture is therefore queued once per Image, but only
                    // once in total for renderers.
                    if (info.OriginalTextureInstanceID == newInfo.OriginalTextureInstanceID && info.ImageComponent == newInfo.ImageComponent)
                    {
                        // Already in the queue
                        return;
                    }
                }
                pendingProcessingQueue.Enqueue(newInfo);
            }
        }

        /// <summary>
        /// Without GetTexturePropertyNames, only the fixed list is probed. With it, the shader's
        /// names follow the fixed list, and Union removes duplicates.
        /// </summary>
        private static IEnumerable<string> GetMaterialTexturePropertyNames(Material mat)
        {
            if (getTexturePropertyNamesMethod != null)
            {
                try
                {
                    var props = getTexturePropertyNamesMethod.Invoke(mat, null) as string[];
                    if (props != null)
                    {
                        return commonTexturePropertyNames.Union(props);
                    }
                }
                catch { }
            }
            return commonTexturePropertyNames;
        }

        /// <summary>
        /// Takes one action at a time under the lock and runs it outside the lock, so actions may
        /// queue further actions, which run in the same call. An exception stops the drain and
        /// leaves the rest for the next call.
        /// </summary>
        private void ProcessMainThreadActions()
        {
            while (true)
            {
                Action action = null;
                lock (mainThreadActions)
                {
                    if (mainThreadActions.Count > 0)
                    {
                        action = mainThreadActions.Dequeue();
                    }
                }

                if (action != null)
                {
                    action(); // Execute on main thread
                }
                else
                {
                    break; // Exit when main thread actions are empty
                }
            }
        }

        /// <summary>
        /// Moves the whole queue out under its lock and gives each action to the thread pool, so
        /// the order in which the actions finish is not fixed.
        /// </summary>
        private void ProcessBackgroundActions()
        {
            // Flush all background actions to the ThreadPool at once without waiting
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
                    ThreadPool.QueueUserWorkItem(_ => action());
                }
            }
        }

        /// <summary>
        /// Decides how one record gets its file. In order: a replacement texture is refused, a
        /// texture already replaced with a live mapping is re-applied, and a name that is not a
        /// candidate is refused. A plain file for the base name is then loaded directly; only
        /// otherwise is the CRC computed and base name plus checksum looked up. Returns whether a
        /// load or checksum was started.
        /// </summary>
        private static bool ProcessTextureInternal(TextureInfo texInfo)
        {
            bool replacementStarted = false;

            try
            {
                if (texInfo == null || !texInfo.TryGetOriginalTexture(out Texture texture))
                    return false;

                int instanceId = texInfo.OriginalTextureInstanceID;

                // PROTECT against self-reprocessing
                if (new_texture_ids.Contains(instanceId)) return false;

                // Re-sync / Persistence Logic
                if (replaced_instance_ids.Contains(instanceId) && originalToNewTextureMap.TryGetValue(instanceId, out Texture existingTex) && existingTex != null)
                {
                    UpdateMaterialWithNewTexture(texInfo, existingTex);
                    return true;
                }

                string tex_name = texInfo.OriginalTextureName;
                if (tex_name.Length > 0)
                {
                    string baseName = toValidFilename(tex_name);
                    
                    if(!IsReplacementCandidate(tex_name)) return false;

                    // A plain file wins. With "cape.png" and "cape_0a1b2c3d.png" both present, the
                    // checksum is never computed.
                    if (replacement_data.TryGetValue(baseName, out var data) && !data.isUseCRC32)
                    {
                        loader.log(LogLevel.Info, $"  Starting direct replacement for: {tex_name}");
                        ReplaceFile(texInfo, data.FilePath);
                        replacementStarted = true;
                    }
                    else if (CheckIfCRC32IsRequired(baseName))
                    {
                        bool isDuplicate = false;
                        lock (queueLock)
                        {
                            // Add fails when this ID is already in flight, so one texture is
                            // checksummed only once at a time. While in flight,
                            // IsTexturePendingOrProcessed reports it.
                            if (!processingCrcCalculation.Add(instanceId))
                            {
                                isDuplicate = true;
                            }
                        }

                        if (isDuplicate)
                        {
                            loader.log(LogLevel.Info, $"  Skipping duplicate CRC32 check request for: {tex_name}");
                            return false;
                        }

                        loader.log(LogLevel.Info, $"  Checking CRC32 for texture: {tex_name}");
                        var checkSumCallback = new Action<string>((checksum) =>
                        {
                            lock (queueLock)
                            {
                                processingCrcCalculation.Remove(instanceId);
                            }

                            // The key is rebuilt from the base name, so "cape" with checksum
                            // "0a1b2c3d" looks up "cape_0a1b2c3d".
                            string keyWithChecksum = baseName + "_" + checksum;
                            if (replacement_data.TryGetValue(keyWithChecksum, out var data))
                            {
                                loader.log(LogLevel.Info, $"  CRC match. Starting direct replacement for: {tex_name}");
                                ReplaceFile(texInfo, data.FilePath);
                                // On the synchronous path the callback runs before the method
                                // returns, so this value is what gets returned. On the async path
                                // the callback runs later, and the flag set below is what the
                                // caller sees.
                                replacementStarted = true;
                            }
                            else
                            {
                                loader.log(LogLevel.Info, $"  CRC32 mismatch for {tex_name}. Checksum: {checksum}. No replacement found.");
                            }
                        });
                        if (bUseAsync)
                        {
                            MakeCrc32_async(texture, checkSumCallback);
                            replacementStarted = true;
                        }
                        else
                        {
                            try
                            {
                                checkSumCallback(MakeCrc32(texture));
                            }
                            catch
                            {
                                // The in-flight mark is removed before rethrowing, so a failed
                                // check can be retried. The outer catch then ends the call and
                                // returns false.
                                lock (queueLock)
                                {
                                    processingCrcCalculation.Remove(instanceId);
                                }
                                throw;
                            }
                        }
                    }
                } // End: tex_name
            }
            catch { /* ignore */ }

            return replacementStarted;
        }

        /// <summary>
        /// Wraps a texture from a generic hook without component information and passes it through
        /// the same filter the other hooks use.
        /// </summary>
        public static void QueueTextureForProcessing(Texture texture)
        {
            if (isInsideGetReadable || texture == null) return;

            var texInfo = new TextureInfo(texture);

            EnqueuePendingProcessingQueue(texInfo);
            loader.log(LogLevel.Info, $"Texture queued from generic patch: {texture.name}");
        }

        /// <summary>
        /// In dump mode every record is queued. Otherwise only a texture whose own name is a
        /// candidate and whose checksum is not in flight. Returns whether the record was offered to
        /// the queue, even if EnqueueIfNew then drops it as a duplicate.
        /// </summary>
        public static bool EnqueuePendingProcessingQueue(TextureInfo texInfo)
        {
            bool queued = false;
            if (isInsideGetReadable)
            {
                return queued;
            }
            if (bOnDumping || (IsReplacementCandidate(texInfo.OriginalTexture) && !IsTexturePendingOrProcessed(texInfo.OriginalTextureInstanceID)))
            {
                queued = true;
                EnqueueIfNew(texInfo);
                loader.log(LogLevel.Info, $"ProcessMaterial queued: {texInfo.OriginalTextureName} from {texInfo.Renderer?.name}");
            }
            return queued;
        }

        public static void request_sceneScan(bool forced = false)
        {
            // An unforced request starts walks only when none are owed. A forced one resets the
            // count to two even during a walk, and the remainder of that walk then counts as the
            // first.
            if (sceneScansRemaining <= 0 || forced)
            {
                // Request a scan
                sceneScansRemaining = 2;
            }
        }
    }
}
