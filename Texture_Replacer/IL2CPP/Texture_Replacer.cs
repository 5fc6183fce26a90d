/*
 * Texture_Replacer is a Unity component hosted on a hidden, persistent GameObject, set up under
 * IL2CPP from a BepInEx plugin to swap game textures for PNG files on disk. Init runs first: it
 * registers and creates the component, resolves the image encode and load methods by reflection,
 * builds the replacement table through getImages, and starts a FileSystemWatcher whose PNG events
 * are queued for the main thread. Watcher_Changed either rebuilds that table or reloads the pixels
 * of textures already replaced, then requests a scene scan. Start runs later, once Unity starts
 * the component: it resolves scene and material APIs by reflection, subscribes OnSceneLoaded,
 * creates the Harmony instance and installs the renderer, UI and Live2D patches through it.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Texture_Replacer;

public partial class Texture_Replacer : MonoBehaviour
{
	/// <summary>
	/// mod details
	/// </summary>
	public const string MODNAME = "Texture_Replacer", AUTHOR = "zenleza", GUID = "com.zenleza.Texture_Replacer", VERSION = "1.2.0.4";
	/// <summary>
	/// Stays null until Start assigns it, so every TryPatch method must run after that assignment.
	/// </summary>
	private static Harmony harmony;
	/// <summary>
	/// Keeps the watcher created in Init referenced after Init returns.
	/// </summary>
	private static FileSystemWatcher watcher;

	/// <summary>
	/// The component that Setup attaches to the hidden host object.
	/// </summary>
	internal static Texture_Replacer Instance { get; private set; }

	/// <summary>
	/// Assigned once in Init, and a non-null value is how Init detects a second call.
	/// </summary>
	public static loader Loader { get; private set; }

	/// <summary>
	/// Creates the single host object and its component; Init calls it right after storing Loader.
	/// </summary>
	internal static void Setup() //called on plugin awake
	{
		// The managed subclass has to be registered with the IL2CPP runtime before AddComponent
		// below can attach it.
		ClassInjector.RegisterTypeInIl2Cpp<Texture_Replacer>();

		GameObject gameObject = new GameObject(MODNAME);
		// DontDestroyOnLoad keeps the host alive across scene loads, and HideAndDontSave keeps it
		// out of the hierarchy and out of saving and unloading.
		UnityEngine.Object.DontDestroyOnLoad(gameObject);
		gameObject.hideFlags = HideFlags.HideAndDontSave;
		Instance = gameObject.AddComponent<Texture_Replacer>();
	}
	/// <summary>
	/// A second call throws before it has any side effect. Reflection failures are swallowed and
	/// leave the MethodInfo fields null, while failures in the path or watcher setup are logged and
	/// leave no watcher running.
	/// </summary>
	public static void Init(loader loader)
	{
		// This function is called once on plugin awake.
		if (Loader != null) throw new Exception("Texture_Replacer is already loaded.");
		Loader = loader;
        Texture_Replacer.Setup();

		// --- Initialize Reflection for Texture Saving & Loading ---
		try
		{
			// Attempt to get the ImageConversion class
			Type imageConversionType = Type.GetType("UnityEngine.ImageConversion, UnityEngine.ImageConversionModule");

			// When ImageConversion cannot be resolved, both ImageConversion fields stay null and
			// only the Texture2D instance lookup below is tried.
			if (imageConversionType != null)
			{
				const BindingFlags staticFlags = BindingFlags.Public | BindingFlags.Static;

				// 1. Encode (Texture2D -> PNG)
				EncodeToPNG_ImageConversion = imageConversionType.GetMethod("EncodeToPNG", staticFlags, null, new Type[] { typeof(Texture2D) }, null);

				// 2. Load (PNG -> Texture2D) - Robust Search
				// Because Il2Cpp re-maps byte[] to Il2CppStructArray<byte>, we must check both names.
				MethodInfo[] loadMethods = imageConversionType.GetMethods(staticFlags);
				// A three-parameter overload (Texture2D, bytes, bool) ends the search, while a
				// two-parameter one is stored and the loop goes on, so a later three-parameter
				// overload still replaces it. For overloads ordered [two-param, three-param] the
				// result is the three-param one; when only the two-param one exists, it stays.
				foreach (var m in loadMethods)
				{
					if (m.Name == "LoadImage")
					{
						var p = m.GetParameters();
						// Check for (Texture2D, Il2Cpp<Array<byte>>, bool) or (Texture2D, byte[], bool)
						bool dataTypeMatch = p.Length > 1 && (p[1].ParameterType == typeof(byte[]) || p[1].ParameterType == typeof(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>));

						if (p.Length == 3 && p[0].ParameterType == typeof(Texture2D) && dataTypeMatch && p[2].ParameterType == typeof(bool))
						{
							LoadImage_ImageConversion = m;
							break; // Perfect match
						}
						else if (p.Length == 2 && p[0].ParameterType == typeof(Texture2D) && dataTypeMatch)
						{
							LoadImage_ImageConversion = m; // Fallback match
						}
					}
				}
			}

            // Fallback for EncodeToPNG (older versions or specific instance context)
            EncodeToPNG_Texture2D = typeof(Texture2D).GetMethod("EncodeToPNG", BindingFlags.Public | BindingFlags.Instance);
        }
        // No specific exception type known/expected during reflection preparation.
        // Using a broad catch to ensure initialization doesn't crash the plugin entirely.
#pragma warning disable CA1031 // Do not catch general exception types
        catch { }
#pragma warning restore CA1031 // Do not catch general exception types
		// ----------------------------------------------------------------

		try
		{
			// Both paths are assigned before getImages runs, so the table is built with them in
			// place.
			imagesPath = Path.Combine(Paths.PluginPath, imagesPath_str);
			imagesDumpPath = Path.Combine(Paths.PluginPath, imagesDumpPath_str);
			getImages();
			loader.log(LogLevel.Info, "Press ALT-F11 to dumps all texture2D images on Scene.", true);
			// The F12 hint is logged only when a selection index of zero or more is set.
			if (select_textures_index > -1)
			{
				loader.log(LogLevel.Info, "Press F12 to apply the select textures.", true);
			}
			// Setting Path to a directory that does not exist throws ArgumentException; the catch
			// below logs it and no events are raised.
			watcher = new FileSystemWatcher();
			watcher.Path = imagesPath;
			watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size;
			// All four event kinds share one handler, which tells them apart by ChangeType. The
			// watcher raises them on a pool thread, so the handler is queued to run on the main
			// thread, where the tables and engine objects are used.
			FileSystemEventHandler onMainThread = (sender, e) => { lock (mainThreadActions) { mainThreadActions.Enqueue(() => Watcher_Changed(sender, e)); } };
			watcher.Changed += onMainThread;
			watcher.Created += onMainThread;
			watcher.Deleted += onMainThread;
			// Renamed needs a RenamedEventHandler, so a lambda adapts it. RenamedEventArgs derives
			// from FileSystemEventArgs, so Watcher_Changed still sees ChangeType Renamed.
			watcher.Renamed += (sender, e) => onMainThread(sender, e);

			//Watch for PNG only
			watcher.Filter = "*.png";
			// With subfolders included, e.Name carries the relative path, and Watcher_Changed
			// strips the folder part through Path.GetFileNameWithoutExtension.
			watcher.IncludeSubdirectories = true;
			// Events are enabled last, after the filter and all handlers are in place, so no event
			// arrives against a half-configured watcher.
			watcher.EnableRaisingEvents = true;
		}
#pragma warning disable CA1031 // Do not catch general exception types
		catch (Exception e) { loader.log(LogLevel.Info, "instance Init Error " + e.Message); }
#pragma warning restore CA1031 // Do not catch general exception types
	}
	/// <summary>
	/// Runs on the main thread, dequeued from mainThreadActions. A create, delete or rename
	/// rebuilds the whole table through getImages and does no per-texture work. A modification
	/// reloads the textures that were already replaced from that file.
	/// </summary>
	private static void Watcher_Changed(object sender, FileSystemEventArgs e)
	{
		loader.log(LogLevel.Info, $"File system event: {e.ChangeType} for {e.Name}");

		// --- Handling Create, Delete, Rename at Runtime ---
		if (e.ChangeType == WatcherChangeTypes.Created || e.ChangeType == WatcherChangeTypes.Deleted ||
			e.ChangeType == WatcherChangeTypes.Renamed)
		{
			getImages();
			return;
		}
		// --- Handling Hot Reload (Changed/Modified) ---
		string changedKey = Path.GetFileNameWithoutExtension(e.Name);
		// The key is the bare file name, so "Body_1A2B3C4D.png" in any subfolder looks up
		// "Body_1A2B3C4D"; a file with no entry is ignored.
		if (!replacement_data.TryGetValue(changedKey, out ReplacementData changedData)) return;

		// Find Textures to Update
		List<int> textureIdsToUpdate = new List<int>();
		// Every replaced texture whose cleaned name equals the entry's BaseName is collected, so
		// one CRC-suffixed file can match several originals. The IDs are gathered first and
		// handled in a second loop.
		try
		{
			foreach (System.Collections.Generic.KeyValuePair<int, string> kvp in replaced_texture_names)
			{
				if (toValidFilename(kvp.Value) == changedData.BaseName) textureIdsToUpdate.Add(kvp.Key);
			}
		}
		catch (Exception ex) { loader.log(LogLevel.Info, "Error reading replaced_texture_names in Watcher_Changed: " + ex.Message); }

		// For each match, an in-place pixel reload is tried first; only when that fails is the
		// texture's bookkeeping cleared so that it gets replaced again.
		foreach (int originalId in textureIdsToUpdate)
		{
			bool updatedTexturePixels = false;

			// Update Texture Pixels
			if (originalToNewTextureMap.TryGetValue(originalId, out Texture texture) && texture != null)
			{
				// If the file has gone between the event and this read, File.Exists fails, no
				// pixels are updated, and the reset path below runs.
				string filePath = changedData.FilePath; // Get the full path
				try
				{
					if (File.Exists(filePath))
					{
						// Use the helper function which handles reflection loading to Texture2D
						byte[] fileBytes = File.ReadAllBytes(filePath);
						// The bytes are written into the texture already mapped for this ID, so
						// objects holding that texture need no reassignment.
						if (LoadImageToTexture(texture, fileBytes))
						{
							loader.log(LogLevel.Info, $"[Hot Reload] Updated texture pixels for ID {originalId} ({changedData.BaseName})");
							updatedTexturePixels = true;
						}
					}
				}
				catch (Exception ex) { loader.log(LogLevel.Info, $"[Hot Reload] Failed to update texture ID {originalId}: {ex.Message}"); }
			}

			// Reset DONE List (If Pixel Update Failed)
			if (!updatedTexturePixels && replaced_instance_ids.Contains(originalId))
			{
				// Runs only when the reload failed and the ID is recorded as done. Removing it
				// lets the next scan treat the original as not yet replaced.
				replaced_instance_ids.Remove(originalId);
				loader.log(LogLevel.Info, $"  File changed: Resetting status for texture ID {originalId} ({changedData.BaseName}) to allow re-replacement.");

				// Also remove the mapping for the original ID
				if (originalToNewTextureMap.TryGetValue(originalId, out Texture oldTexture))
				{
					// The new ID is dropped from new_texture_ids and the ID map together, so no
					// stale replacement ID stays recorded for the original.
					originalToNewTextureMap.Remove(originalId);
					if (original_to_new_id_map.TryGetValue(originalId, out int newId)) { new_texture_ids.Remove(newId); original_to_new_id_map.Remove(originalId); }
					loader.log(LogLevel.Info, $"  Also removed mapping for original ID {originalId} to allow re-creation.");

					// Reset OverrideTexture on Animators (Checker) for SkeletonGraphic
					if (skeletonGraphicType != null && skeletonGraphicSetOverrideTexture != null)
					{
						// Il2CppType.From turns the managed type into the IL2CPP type that
						// FindObjectsOfType expects. Only overrides equal to the dropped texture
						// are cleared; a failure on one object is logged and the loop moves on.
						foreach (UnityEngine.Object go in UnityEngine.Object.FindObjectsOfType(Il2CppType.From(skeletonGraphicType)))
						{
							try
							{
								// FindObjectsOfType hands back base wrappers; each is cast to the
								// SkeletonGraphic type so the reflected accessors accept it.
								object graphic = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(skeletonGraphicType).Invoke(go, null);
								Texture currentOverride = skeletonGraphicGetOverrideTexture.Invoke(graphic, null) as Texture;
								if (currentOverride != null && currentOverride == oldTexture)
								{
									// Set to null to allow re-patching
									skeletonGraphicSetOverrideTexture.Invoke(graphic, new object[] { null });
									loader.log(LogLevel.Info, "  Reset OverrideTexture on " + go.name + " to null.");
								}
							}
							catch (Exception ex) { loader.log(LogLevel.Info, "  Failed to reset OverrideTexture on a SkeletonGraphic: " + ex.Message); }
						}
					}
				}
			}
		}
		// Reached for every modification of a known file, whether the textures were updated in
		// place or reset.
		request_sceneScan(true);
	}
	// Helper Logic
	private static void AddReplacementData(string filePath)
	{
		// Use Regex to detect: BaseName_Hex8
		// Pattern: _([0-9a-fA-F]{8})$
		Regex crcRegex = new Regex(@"_([0-9a-fA-F]{8})$");
		// The key is the file name without its extension, so files with the same name in different
		// folders share one entry.
		string fullKey = Path.GetFileNameWithoutExtension(filePath);
		string baseName = fullKey;
		bool usesCrc = false;

		// The suffix must be an underscore followed by exactly eight hex digits at the end.
		// "hero_DEADBEEF" gives BaseName "hero" and isUseCRC32 true, while "hero_face" and
		// "hero_1234567" (seven digits) keep the full key as BaseName.
		Match match = crcRegex.Match(fullKey);
		if (match.Success)
		{
			baseName = fullKey.Substring(0, match.Index);
			usesCrc = true;
		}

		var data = new ReplacementData
		{
			Key = fullKey,
			BaseName = baseName,
			FilePath = filePath,
			isUseCRC32 = usesCrc
		};

		// The indexer overwrites an existing entry with the same key, so adding a file again
		// updates that entry instead of duplicating it.
		replacement_data[fullKey] = data;
		loader.log(LogLevel.Info, "Added/Updated replacement data for key: " + fullKey);
	}

	/// <summary>
	/// Unity calls this once after Setup attaches the component, so everything Init prepared is
	/// already in place. Each reflection lookup has its own try, so one missing API leaves only its
	/// fields null.
	/// </summary>
	private void Start()
	{
		try
		{
			// Parse Unity Version (e.g., "5.3.4f1" -> 5.3.4)
			Match match = Regex.Match(Application.unityVersion, @"^(\d+\.\d+\.\d+)");
			// If the version string does not start with three dotted numbers, unityVersion keeps
			// its earlier value, and while that value is null isEarlyUGUI is false.
			if (match.Success)
			{
				unityVersion = new Version(match.Groups[1].Value);
				loader.log(LogLevel.Info, $"Detected Unity Version: {unityVersion}");
			}

			// Check if < 5.4
			isEarlyUGUI = unityVersion != null && unityVersion < new Version(5, 4);
		}
		catch (Exception ex)
		{
			loader.log(LogLevel.Info, $"Failed to parse Unity version: {ex.Message}");
		}
		try
		{
			// Resolved by assembly-qualified name; a null result skips all scene support and
			// leaves its MethodInfo fields null.
			Type sceneManagerType = Type.GetType("UnityEngine.SceneManagement.SceneManager, UnityEngine.CoreModule");
			if (sceneManagerType != null)
			{
				getActiveSceneMethod = sceneManagerType.GetMethod("GetActiveScene", BindingFlags.Public | BindingFlags.Static);
				Type sceneType = Type.GetType("UnityEngine.SceneManagement.Scene, UnityEngine.CoreModule");
				if (getActiveSceneMethod != null && sceneType != null)
				{
					sceneNameProperty = sceneType.GetProperty("name", BindingFlags.Public | BindingFlags.Instance);
					getRootGameObjectsMethod = sceneType.GetMethod("GetRootGameObjects", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
					loadSceneMethod = sceneManagerType.GetMethod("LoadScene", BindingFlags.Public | BindingFlags.Static, null, new Type[] { typeof(string) }, null);
				}
				// Scene support depends only on GetRootGameObjects being found; the name property
				// and LoadScene may still be null.
				IsSupportSceneManager = (getRootGameObjectsMethod != null);

				// --- Use C# Event Subscription via reflection ---
				sceneLoadedEvent = sceneManagerType.GetEvent("sceneLoaded", BindingFlags.Public | BindingFlags.Static);
				if (sceneLoadedEvent != null)
				{
					// Explicitly get the method info from this object type
					MethodInfo handler = typeof(Texture_Replacer).GetMethod("OnSceneLoaded", BindingFlags.Static | BindingFlags.NonPublic);

					// Safe delegate creation using the resolved MethodInfo
					onSceneLoadedAction = Delegate.CreateDelegate(sceneLoadedEvent.EventHandlerType, handler);

					// The event is static, so the target object is null.
					sceneLoadedEvent.AddEventHandler(null, onSceneLoadedAction);
					bUseSceneLoadedEvent = true;
					loader.log(LogLevel.Info, "Successfully subscribed to SceneManager.sceneLoaded event via reflection.");
				}
			}
		}
		#pragma warning disable CA1031 // Do not catch general exception types
		catch { }
		#pragma warning restore CA1031 // Do not catch general exception types
		try
		{
			// Stays null when Material has no parameterless GetTexturePropertyNames, and the
			// success message is logged only when it was found.
			getTexturePropertyNamesMethod = typeof(Material).GetMethod("GetTexturePropertyNames", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null);
			if (getTexturePropertyNamesMethod != null) loader.log(LogLevel.Info, "Material.GetTexturePropertyNames method found. Dynamic texture property scanning enabled.");
		}
		#pragma warning disable CA1031 // Do not catch general exception types
		catch { }
		#pragma warning restore CA1031 // Do not catch general exception types
		try
		{
			gameObjectSceneProperty = typeof(GameObject).GetProperty("scene", BindingFlags.Public | BindingFlags.Instance);
		}
		#pragma warning disable CA1031 // Do not catch general exception types
		catch { }
		#pragma warning restore CA1031 // Do not catch general exception types
		RetryFailedReflections();

		CheckAsyncTaskSupport();
		CheckRenderTextureDescriptorSupport();
		CheckTexture2DConstructorSupport();

		// Has to be created before the TryPatch calls below, which all patch through it.
		harmony = new Harmony("com.zenleza.Texture_Replacer.patch");

		// Each patch group catches its own errors, so a failure in one group does not stop the
		// others.
		int patchCount = TryPatchAnima2D();
		patchCount += TryPatchRendererMethods();
		patchCount += TryPatchUIMethods();
		TryPatchRawImage(); // This patches UI.RawImage

		// A second hidden object that survives scene loads, separate from the component's own
		// host.
		ddolAnchor = new GameObject("DDOL_Anchor_SW_Decensor");
		UnityEngine.Object.DontDestroyOnLoad(ddolAnchor);
		ddolAnchor.hideFlags = HideFlags.HideAndDontSave;
	}
    /// <summary>
    /// Its parameters match sceneLoaded's delegate, which is what lets Start bind it with
    /// CreateDelegate. The catch keeps an exception from reaching the engine's event dispatch.
    /// </summary>
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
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
    /// Only the two Material.SetTexture overloads are patched here, and both share matSetPostfix;
    /// the count covers successful patches only.
    /// </summary>
    private int TryPatchUnityTextureLoading()
	{
		int successfulPatches = 0;

		// A null target is skipped silently, and a failed patch is logged without being counted.
		void ApplyPatch(MethodBase target, MethodInfo postfix)
		{
			if (target != null)
			{
				try
				{
					// A postfix runs after the original method has finished.
					harmony.Patch(target, postfix: new HarmonyMethod(postfix));
					successfulPatches++;
					loader.log(LogLevel.Info, $"Successfully patched: {target.DeclaringType?.FullName}.{target.Name}");
				}
				catch (Exception ex)
				{
					loader.log(LogLevel.Info, $"Failed to patch {target.DeclaringType?.FullName}.{target.Name}: {ex.Message}");
				}
			}
		}

		MethodInfo loadTexturePostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.Postfix));
		MethodInfo loadObjPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.ObjectPostfix));
		MethodInfo loadObjArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.ObjectArrayPostfix));

		MethodInfo rendererGetPostfix = AccessTools.Method(typeof(Renderer_get_material_Patch), nameof(Renderer_get_material_Patch.Postfix));
		MethodInfo matSetPostfix = AccessTools.Method(typeof(Material_SetTexture_Patch), nameof(Material_SetTexture_Patch.Postfix));
        MethodInfo matGetPostfix = AccessTools.Method(typeof(Material_GetTexture_Patch), nameof(Material_GetTexture_Patch.Postfix));

		MethodInfo resLoadPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.ResourcesLoad_Postfix));
		MethodInfo resLoadArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.Il2CppObjectArrayPostfix));

		// --- MATERIAL & RENDERERS ---
		loader.log(LogLevel.Info, "Attempting to patch: Material.SetTexture(string, Texture)");
		ApplyPatch(AccessTools.Method(typeof(Material), nameof(Material.SetTexture), new[] { typeof(string), typeof(Texture) }), matSetPostfix);

		loader.log(LogLevel.Info, "Attempting to patch: Material.SetTexture(int, Texture)");
		ApplyPatch(AccessTools.Method(typeof(Material), nameof(Material.SetTexture), new[] { typeof(int), typeof(Texture) }), matSetPostfix);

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
	private int TryPatchRendererMethods()
	{
		int successfulPatches = 0;
		try
		{
			// Returns the count of patches applied across three groups (SpriteRenderer,
			// CanvasRenderer and UI.Image); each group has its own try, so a failure in one does
			// not block the rest.
			MethodInfo setSprite = AccessTools.PropertySetter(typeof(SpriteRenderer), nameof(SpriteRenderer.sprite));
			if (setSprite != null)
			{
				harmony.Patch(setSprite, postfix: new HarmonyMethod(AccessTools.Method(typeof(SpriteRenderer_Patches), nameof(SpriteRenderer_Patches.SetSprite_Postfix))));
				successfulPatches++;
				loader.log(LogLevel.Info, "Successfully patched: UnityEngine.SpriteRenderer.set_sprite");
			}
		}
		catch (Exception ex) { loader.log(LogLevel.Info, "Error patching SpriteRenderer methods: " + ex.Message); }

		// --- CanvasRenderer.SetTexture ---
		try
		{
			Type canvasRendererType = typeof(CanvasRenderer);
			if (canvasRendererType != null)
			{
				MethodInfo setTexture = AccessTools.Method(canvasRendererType, "SetTexture", new[] { typeof(Texture) });
				if (setTexture != null)
				{
					// Patched with a prefix, so the hook runs before CanvasRenderer.SetTexture
					// with the incoming texture.
					harmony.Patch(original: setTexture, prefix: new HarmonyMethod(AccessTools.Method(typeof(CanvasRenderer_Patches), nameof(CanvasRenderer_Patches.SetTexture_Prefix))));
					successfulPatches++;
					loader.log(LogLevel.Info, $"Successfully patched: UnityEngine.CanvasRenderer.SetTexture");
				}
			}
		}
		catch (Exception ex) { loader.log(LogLevel.Info, "Error patching CanvasRenderer methods: " + ex.Message); }
		// -------------------------------------

		try
		{
			// Type.GetType returns null when the UI assembly is not loaded; graphicType is only
			// used in the condition below.
			Type imageType = System.Type.GetType("UnityEngine.UI.Image, UnityEngine.UI");
			Type graphicType = System.Type.GetType("UnityEngine.UI.Graphic, UnityEngine.UI");

			if (imageType != null || graphicType != null)
			{
				if (imageType != null)
				{
					MethodInfo spriteSetter = AccessTools.PropertySetter(imageType, "sprite");
					if (spriteSetter != null)
					{
						harmony.Patch(original: spriteSetter, postfix: new HarmonyMethod(AccessTools.Method(typeof(UI_Patches), nameof(UI_Patches.Image_Sprite_Set_Postfix))));
						successfulPatches++;
						loader.log(LogLevel.Info, $"Successfully patched: UnityEngine.UI.Image.set_sprite");
					}

					// sprite and overrideSprite share one postfix.
					MethodInfo overrideSpriteSetter = AccessTools.PropertySetter(imageType, "overrideSprite");
					if (overrideSpriteSetter != null)
					{
						harmony.Patch(original: overrideSpriteSetter, postfix: new HarmonyMethod(AccessTools.Method(typeof(UI_Patches), nameof(UI_Patches.Image_Sprite_Set_Postfix))));
						successfulPatches++;
						loader.log(LogLevel.Info, $"Successfully patched: UnityEngine.UI.Image.set_overrideSprite");
					}
				}

				// The count also includes the SpriteRenderer and CanvasRenderer patches above, so
				// the logged number covers those as well.
				if (successfulPatches > 0)
				{
					loader.log(LogLevel.Info, $"Successfully applied {successfulPatches} UI patches.");
				}
			}
		}
		catch (Exception ex) { loader.log(LogLevel.Info, "Error patching UI methods: " + ex.Message); }

		return successfulPatches;
	}
    /// <summary>
    /// Delegates entirely to TryPatchLive2D and returns its count.
    /// </summary>
    private int TryPatchUIMethods()
    {
        int successfulPatches = 0;

        try
        {
            // Only use Live2D patches.
            successfulPatches += TryPatchLive2D();
        }
        catch (Exception ex) { loader.log(LogLevel.Info, "Error patching UI methods: " + ex.Message); }

        return successfulPatches;
    }
	/// <summary>
	/// Installs a prefix on RawImage.texture's setter and returns 1 on success or 0 otherwise;
	/// every error is ignored.
	/// </summary>
	private int TryPatchRawImage()
	{
		int successfulPatches = 0;
		try
		{
			Type rawImageType = Type.GetType("UnityEngine.UI.RawImage, UnityEngine.UI");
			if (rawImageType != null)
			{
				MethodInfo textureSetter = AccessTools.PropertySetter(rawImageType, "texture");
				if (textureSetter != null)
				{
					harmony.Patch(original: textureSetter, prefix: new HarmonyMethod(AccessTools.Method(typeof(UI_Patches), nameof(UI_Patches.RawImage_SetTexture_Prefix))));
					successfulPatches++;
					loader.log(LogLevel.Info, $"Successfully patched: UnityEngine.UI.RawImage.set_texture");
				}
			}
		}
		catch { /* Ignore errors */ }
		return successfulPatches;
	}

	/// <summary>
	/// Patches AssetBundle loads through ApplyPatch. Single-object loads and the request's asset
	/// getter get ObjectPostfix, while LoadAllAssets and allAssets get Il2CppObjectArrayPostfix.
	/// The generic variants have their own try, so failing to build the generic form skips only
	/// that patch.
	/// </summary>
	private void TryPatchAssetBundleMethods()
	{
		void ApplyPatch(MethodBase target, MethodInfo postfix)
		{
			if (target != null)
			{
				try
				{
					harmony.Patch(target, postfix: new HarmonyMethod(postfix));
					loader.log(LogLevel.Info, $"Successfully patched: {target.DeclaringType?.FullName}.{target.Name}");
				}
				catch (Exception ex)
				{
					loader.log(LogLevel.Info, $"Failed to patch {target.DeclaringType?.FullName}.{target.Name}: {ex.Message}");
				}
			}
		}

		MethodInfo loadObjPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.ObjectPostfix));
		MethodInfo loadObjArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.ObjectArrayPostfix));
		MethodInfo loadIl2CppArrayPostfix = AccessTools.Method(typeof(TextureLoading_Patches), nameof(TextureLoading_Patches.Il2CppObjectArrayPostfix));

		// We patch Object-based loads.
		// If the game casts the result to Texture2D, the patch will run.
		try
		{
			Type assetBundleType = typeof(AssetBundle);
			Type assetBundleRequestType = typeof(AssetBundleRequest);
			if (assetBundleType != null)
			{
				ApplyPatch(AccessTools.Method(assetBundleType, nameof(AssetBundle.LoadAsset), new[] { typeof(string) }), loadObjPostfix);
				ApplyPatch(AccessTools.Method(assetBundleType, nameof(AssetBundle.LoadAsset), new[] { typeof(string), typeof(Type) }), loadObjPostfix);
				try { ApplyPatch(AccessTools.Method(assetBundleType, nameof(AssetBundle.LoadAsset), new[] { typeof(string) }, new[] { typeof(UnityEngine.Object) }), loadObjPostfix); } catch { }
				ApplyPatch(AccessTools.Method(assetBundleType, nameof(AssetBundle.LoadAllAssets), Type.EmptyTypes, null), loadIl2CppArrayPostfix);
				ApplyPatch(AccessTools.Method(assetBundleType, nameof(AssetBundle.LoadAllAssets), new[] { typeof(Type) }), loadIl2CppArrayPostfix);
				// Also patch the generic LoadAllAssets<Object>() variant
				try { ApplyPatch(AccessTools.Method(assetBundleType, nameof(AssetBundle.LoadAllAssets), Type.EmptyTypes, new[] { typeof(UnityEngine.Object) }), loadIl2CppArrayPostfix); } catch { }
				if (assetBundleRequestType != null)
				{
					// The AssetBundleRequest getters catch assets that arrive through asynchronous
					// loads.
					ApplyPatch(AccessTools.PropertyGetter(assetBundleRequestType, "asset"), loadObjPostfix);
					ApplyPatch(AccessTools.PropertyGetter(assetBundleRequestType, "allAssets"), loadIl2CppArrayPostfix);
				}
			}
		}
		catch (Exception ex) { loader.log(LogLevel.Info, "Failed to patch AssetBundle methods: " + ex.Message); }
	}

	/// <summary>
	/// Finds the types in Assembly-CSharp first, then by name across the loaded assemblies. It then
	/// patches CubismModel's Drawables setter and CubismRenderer's MainTexture setter and getter,
	/// returning 0 to 3.
	/// </summary>
	private int TryPatchLive2D()
	{
		int successfulPatches = 0;
		try
		{
			// FirstOrDefault yields null when Assembly-CSharp is not loaded, and the name search
			// below is then the only route.
			Assembly assemblyCSharp = AppDomain.CurrentDomain.GetAssemblies()
				.FirstOrDefault(a => a.GetName().Name == "Assembly-CSharp");

			// --- 1. Get the main renderer type (CubismRenderer) ---
			Type cubismRendererType = null;
            if (assemblyCSharp != null)
			{
				cubismRendererType = assemblyCSharp.GetType("Live2D.Cubism.Rendering.CubismRenderer");
			}
			if (cubismRendererType == null)
			{
				cubismRendererType = AccessTools.TypeByName("Live2D.Cubism.Rendering.CubismRenderer");
			}

			// Without the renderer type, nothing is patched, the CubismModel patch included, even
			// though that is a separate type.
			if (cubismRendererType == null)
			{
                return 0;
			}

			// --- 2. Patch Live2D.Cubism.Core.CubismModel.Drawables setter ---
			Type cubismModelType = null;
            if (assemblyCSharp != null)
			{
				cubismModelType = assemblyCSharp.GetType("Live2D.Cubism.Core.CubismModel");
			}
			if (cubismModelType == null)
			{
				cubismModelType = AccessTools.TypeByName("Live2D.Cubism.Core.CubismModel");
			}

            if (cubismModelType != null)
            {
                MethodInfo setDrawablesMethod = AccessTools.PropertySetter(cubismModelType, "Drawables");
                if (setDrawablesMethod != null)
                {
                    MethodInfo postfixMethod = AccessTools.Method(typeof(CubismRenderer_Patch), nameof(CubismRenderer_Patch.Model_Postfix));
                    harmony.Patch(original: setDrawablesMethod, postfix: new HarmonyMethod(postfixMethod));
                    successfulPatches++;
                    loader.log(LogLevel.Info, "Successfully patched Live2D.Cubism.Core.CubismModel.set_Drawables");
                }
            }


			// --- 3. Patch get/set for "MainTexture" ---
			MethodInfo setPropertyMethod = AccessTools.PropertySetter(cubismRendererType, "MainTexture");
			if (setPropertyMethod != null)
			{
				MethodInfo postfixMethod = AccessTools.Method(typeof(CubismRenderer_Patch), nameof(CubismRenderer_Patch.SetMainTexture_Postfix));
				harmony.Patch(original: setPropertyMethod, postfix: new HarmonyMethod(postfixMethod));
				successfulPatches++;
				loader.log(LogLevel.Info, "Successfully patched Live2D.Cubism.Rendering.CubismRenderer.set_MainTexture");
			}

			MethodInfo getPropertyMethod = AccessTools.PropertyGetter(cubismRendererType, "MainTexture");
			if (getPropertyMethod != null)
			{
				MethodInfo postfixMethod = AccessTools.Method(typeof(CubismRenderer_Patch), nameof(CubismRenderer_Patch.GetMainTexture_Postfix));
				harmony.Patch(original: getPropertyMethod, postfix: new HarmonyMethod(postfixMethod));
				successfulPatches++;
				loader.log(LogLevel.Info, "Successfully patched Live2D.Cubism.Rendering.CubismRenderer.get_MainTexture");
			}
		}
		catch (Exception ex)
		{
			loader.log(LogLevel.Info, "Error patching Live2D methods: " + ex.Message);
		}
		// Counts only patches that were applied before any exception; a failure partway keeps the
		// earlier patches and their count.
		return successfulPatches;
	}
}
