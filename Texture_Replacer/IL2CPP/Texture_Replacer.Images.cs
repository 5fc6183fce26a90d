/*
 * Finds replacement PNG files on disk and decides which game textures have a matching file. It
 * also reads textures back from the GPU so they can be hashed, dumped or replaced. getImages sorts
 * the files into replacement_data and select_textures, which IsReplacementCandidate and
 * CheckIfCRC32IsRequired then search by plain name or by base name plus an eight-digit hex suffix.
 * MakeCrc32, MakeCrc32_async and DumpFile all go through GetReadableTextureData and EncodeToPNGEx,
 * so every checksum is taken over PNG bytes and cached per texture id. The Check methods store
 * flags and a constructor that steer later readbacks and file loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using UnityEngine.UI;
using Il2CppInterop.Runtime;

namespace Texture_Replacer
{
    public partial class Texture_Replacer : MonoBehaviour
    {
        /// <summary>
        /// Attaches the shared Animation postfix and the shared Animator postfix to each overload
        /// it can find, and returns how many patches were applied, from 0 up to 9. The two blocks
        /// have separate try blocks, so a failure while patching Animation still lets Animator be
        /// tried. Patches applied before an exception stay in place and stay counted.
        /// </summary>
        private int TryPatchAnimationMethods()
        {
            int patchedCount = 0;

            // Standard Animation Patches
            try
            {
                // The type is looked up by assembly-qualified name in the split AnimationModule
                // and CoreModule layouts first, then in the single UnityEngine assembly. A null
                // result in all of them means nothing is patched.
                Type animationType = Type.GetType("UnityEngine.Animation, UnityEngine.AnimationModule");
                if (animationType == null) animationType = Type.GetType("UnityEngine.Animation, UnityEngine.CoreModule");
                if (animationType == null) animationType = Type.GetType("UnityEngine.Animation, UnityEngine");

                if (animationType == null)
                {
                    loader.log(LogLevel.Info, "UnityEngine.Animation type not found. Skipping animation patches.");
                    return 0;
                }

                // With null parameter and generic lists, AccessTools selects the Postfix method by
                // name only.
                var animationPostfix = AccessTools.Method(
                    typeof(Animation_Play_Patches),
                    nameof(Animation_Play_Patches.Postfix),
                    null,
                    null
                );

                // 1. Play(string)
                var playMethod = AccessTools.Method(animationType, "Play", new Type[] { typeof(string) });
                // Each Animation overload is patched on its own; a missing one is skipped without
                // a log line.
                if (playMethod != null)
                {
                    harmony.Patch(playMethod, postfix: new HarmonyMethod(animationPostfix));
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animation.Play");
                }

                // 2. CrossFade(string)
                var crossFadeMethod = AccessTools.Method(animationType, "CrossFade", new Type[] { typeof(string) });
                if (crossFadeMethod != null)
                {
                    harmony.Patch(crossFadeMethod, postfix: new HarmonyMethod(animationPostfix));
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animation.CrossFade");
                }

                // 3. PlayQueued(string)
                var playQueuedMethod = AccessTools.Method(animationType, "PlayQueued", new Type[] { typeof(string) });
                if (playQueuedMethod != null)
                {
                    harmony.Patch(playQueuedMethod, postfix: new HarmonyMethod(animationPostfix));
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animation.PlayQueued");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching Animation methods: " + ex.Message);
            }

            // Animator Patches
            try
            {
                Type animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.AnimationModule");
                if (animatorType == null) animatorType = Type.GetType("UnityEngine.Animator, UnityEngine.CoreModule");
                if (animatorType == null) animatorType = Type.GetType("UnityEngine.Animator, UnityEngine");

                // Returning here keeps the count of Animation patches already applied.
                if (animatorType == null)
                {
                    loader.log(LogLevel.Info, "UnityEngine.Animator type not found. Skipping animator patches.");
                    return patchedCount;
                }

                // One HarmonyMethod wraps the shared postfix and is reused for every Animator
                // target below.
                var animatorPostfix = new HarmonyMethod(AccessTools.Method(typeof(Animator_Patches), nameof(Animator_Patches.Postfix)));

                // 1. Play(string, int, float)
                var playMethod3 = AccessTools.Method(animatorType, "Play", new Type[] { typeof(string), typeof(int), typeof(float) });
                // The three-argument Play is preferred, and the one-argument Play is looked up
                // only when it is missing, so at most one string-based Play overload gets the
                // postfix.
                if (playMethod3 != null)
                {
                     harmony.Patch(playMethod3, postfix: animatorPostfix);
                    patchedCount++;
                     loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Play(string, int, float)");
                }
                else
                {
                    var playMethod1 = AccessTools.Method(animatorType, "Play", new Type[] { typeof(string) });
                    if (playMethod1 != null)
                    {
                        harmony.Patch(playMethod1, postfix: animatorPostfix);
                        patchedCount++;
                         loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Play(string)");
                    }
                }

                // 2. Play(int, int, float) - Using hashes
                var playMethodHash = AccessTools.Method(animatorType, "Play", new Type[] { typeof(int), typeof(int), typeof(float) });
                // The hash-based overload is patched regardless of which string overload was
                // found, so calls by name and calls by hash both reach the postfix.
                if (playMethodHash != null)
                {
                    harmony.Patch(playMethodHash, postfix: animatorPostfix);
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Play(int, int, float)");
                }

                // 3. CrossFade(string, float, int, float)
                var crossFadeMethod4 = AccessTools.Method(animatorType, "CrossFade", new Type[] { typeof(string), typeof(float), typeof(int), typeof(float) });
                // Same preference as Play: the four-argument CrossFade first, and the two-argument
                // form only as a fallback.
                if (crossFadeMethod4 != null)
                {
                    harmony.Patch(crossFadeMethod4, postfix: animatorPostfix);
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.CrossFade(string, float, int, float)");
                }
                else
                {
                    // Fallback CrossFade(string, float)
                    var crossFadeMethod2 = AccessTools.Method(animatorType, "CrossFade", new Type[] { typeof(string), typeof(float) });
                    if (crossFadeMethod2 != null)
                    {
                        harmony.Patch(crossFadeMethod2, postfix: animatorPostfix);
                        patchedCount++;
                         loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.CrossFade(string, float)");
                    }
                }

                // 4. CrossFade(int, float, int, float) - Hash based
                var crossFadeMethodHash = AccessTools.Method(animatorType, "CrossFade", new Type[] { typeof(int), typeof(float), typeof(int), typeof(float) });
                if (crossFadeMethodHash != null)
                {
                     harmony.Patch(crossFadeMethodHash, postfix: animatorPostfix);
                     patchedCount++;
                     loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.CrossFade(int, float, int, float)");
                }

                // Additional methods: Rebind(), Update(float)
                var rebindMethod = AccessTools.Method(animatorType, "Rebind");
                // Rebind is looked up without a parameter list, so AccessTools matches it by name.
                if (rebindMethod != null) 
                { 
                    harmony.Patch(rebindMethod, postfix: animatorPostfix); 
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Rebind");
                }

                // Only the Update overload taking a single float is matched.
                var updateMethod = AccessTools.Method(animatorType, "Update", new Type[] { typeof(float) });
                if (updateMethod != null) 
                { 
                    harmony.Patch(updateMethod, postfix: animatorPostfix); 
                    patchedCount++;
                    loader.log(LogLevel.Info, "Successfully patched: UnityEngine.Animator.Update");
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Error patching Animator methods: " + ex.Message);
            }
            return patchedCount;
        }

        /// <summary>
        /// Sets bUseAsync by finding Task.Run(Action) through reflection and actually calling it
        /// with a one-millisecond sleep. Support therefore counts as present only when a task can
        /// be started, not merely when the type exists. Any exception from the lookup or the call
        /// leaves bUseAsync false. ReplaceFile reads this flag to choose between a background file
        /// read and an inline one.
        /// </summary>
        private void CheckAsyncTaskSupport()
        {
            try
            {
                Type taskType = Type.GetType("System.Threading.Tasks.Task");
                if (taskType == null) { bUseAsync = false; return; }

                MethodInfo method = taskType.GetMethod("Run", new Type[] { typeof(Action) });
                if (method == null) { bUseAsync = false; return; }

                // The started task is not awaited; the call only has to return without throwing.
                Action dummyAction = () => { Thread.Sleep(1); return; };
                method.Invoke(null, new object[] { dummyAction });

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
        /// Stores the first Texture2D constructor found, trying the overload with two bools, then
        /// the one with an int and a bool, then the one with a single bool after the format. The
        /// stored value may end up null, which CreateTexture2D handles by falling back to the
        /// width/height constructor.
        /// </summary>
        private void CheckTexture2DConstructorSupport()
        {
            try
            {
                texture2DConstructor = typeof(Texture2D).GetConstructor(new Type[]
                {
                    typeof(int), typeof(int), typeof(TextureFormat), typeof(bool), typeof(bool)
                });
                if (texture2DConstructor != null)
                {
                    loader.log(LogLevel.Info, "Using Texture2D(int, int, TextureFormat, bool, bool) constructor.");
                    return;
                }

                texture2DConstructor = typeof(Texture2D).GetConstructor(new Type[]
                {
                    typeof(int), typeof(int), typeof(TextureFormat), typeof(int), typeof(bool)
                });
                if (texture2DConstructor != null)
                {
                    loader.log(LogLevel.Info, "Using Texture2D(int, int, TextureFormat, int, bool) constructor.");
                    return;
                }

                texture2DConstructor = typeof(Texture2D).GetConstructor(new Type[]
                {
                    typeof(int), typeof(int), typeof(TextureFormat), typeof(bool)
                });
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

        /// <summary>
        /// Sets bUseRenderTextureDescriptor only when both the RenderTextureDescriptor type and a
        /// public static RenderTexture.GetTemporary overload taking it are found.
        /// GetReadableTextureData then allocates its temporary target from a descriptor instead of
        /// the width/height overload. Any exception clears the flag.
        /// </summary>
        private void CheckRenderTextureDescriptorSupport()
        {
            try
            {
                Type descriptorType = Type.GetType("UnityEngine.RenderTextureDescriptor, UnityEngine.CoreModule");
                if (descriptorType == null) descriptorType = Type.GetType("UnityEngine.RenderTextureDescriptor, UnityEngine");
                if (descriptorType == null) { bUseRenderTextureDescriptor = false; return; }
                var method = typeof(RenderTexture).GetMethod("GetTemporary", BindingFlags.Public | BindingFlags.Static, null, new Type[] { descriptorType }, null);
                if (method == null) { bUseRenderTextureDescriptor = false; return; }
                bUseRenderTextureDescriptor = true;
                loader.log(LogLevel.Info, "RenderTextureDescriptor support detected.");
            }
            catch
            {
                bUseRenderTextureDescriptor = false;
            }
        }

        /// <summary>
        /// Patches UpdateCurrentMesh on the type held in animaSpriteMeshInstanceType and returns 1
        /// if the postfix was attached, otherwise 0.
        /// </summary>
        private int TryPatchAnima2D()
        {
            int patchedCount = 0;
            try
            {
                if (animaSpriteMeshInstanceType == null)
                {
                    // Type not found, skipping Anima2D patch silently
                    return 0;
                }

                var targetMethod = AccessTools.Method(animaSpriteMeshInstanceType, "UpdateCurrentMesh");
                var patchMethod = AccessTools.Method(typeof(Anima2D_Patches), nameof(Anima2D_Patches.SpriteMeshInstance_UpdateCurrentMesh_Postfix));

                // A missing UpdateCurrentMesh is skipped without logging; the returned count is
                // the only sign of it.
                if (targetMethod != null)
                {
                    harmony.Patch(targetMethod, postfix: new HarmonyMethod(patchMethod));
                    loader.log(LogLevel.Info, "Anima2D UpdateCurrentMesh patch applied successfully.");
                    patchedCount++;
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "Anima2D patch failed: " + ex.Message);
            }

            return patchedCount;
        }

        /// <summary>
        /// Rejects names by pattern before any file lookup. A name that starts with RenderTexture,
        /// contains Font or Atlas anywhere, or equals CurveTexture maps to an empty string; any
        /// other name is returned unchanged. The checks are case-sensitive, so "UIFontMain" is
        /// rejected but "uifontmain" passes.
        /// </summary>
        public static string CheckCandidateTextureName(string texName)
        {
            if (texName.StartsWith("RenderTexture")) return string.Empty;
            if (texName.Contains("Font") || texName.Contains("Atlas")) return string.Empty;
            if (texName == "CurveTexture") return string.Empty;
            return texName;
        }

        /// <summary>
        /// A null texture is never a candidate; otherwise the decision rests on its name alone.
        /// </summary>
        public static bool IsReplacementCandidate(Texture texture)
        {
            if (texture == null) return false;
            return IsReplacementCandidate(texture.name);
        }

        /// <summary>
        /// A name qualifies when it survives the filter and, after toValidFilename, either matches
        /// a file key exactly or is the base name of at least one CRC-suffixed file. For example,
        /// with only hero_0a1b2c3d.png loaded, "hero" is not a key but still qualifies through
        /// CheckIfCRC32IsRequired.
        /// </summary>
        public static bool IsReplacementCandidate(string name)
        {
            if (string.IsNullOrEmpty(CheckCandidateTextureName(name))) return false;
            string validName = toValidFilename(name);
            return replacement_data.ContainsKey(validName) || CheckIfCRC32IsRequired(validName);
        }

        /// <summary>
        /// Rebuilds replacement_data and select_textures from every PNG under imagesPath,
        /// subfolders included, creating the folder first if it is absent. Paths are sorted and an
        /// existing key is never overwritten, so when two folders hold the same file name, the path
        /// that sorts first wins. A scan error is logged by message only and leaves whatever had
        /// been filled so far.
        /// </summary>
        private static void getImages()
        {
            if (!Directory.Exists(imagesPath)) Directory.CreateDirectory(imagesPath);
            try
            {
                string[] files = Directory.GetFiles(imagesPath, "*.png", SearchOption.AllDirectories);
                Array.Sort(files);

                // clear all list
                replacement_data.Clear();
                select_textures.Clear();

                foreach (string file in files)
                {
                    // A file joins a select group when its path has a segment equal to
                    // imagesPath_str directly followed by a segment whose lower-case form equals
                    // select_folder; the next segment is the group name. Because only the path
                    // segment is lower-cased, select_folder must itself be lower-case to match.
                    // The i + 2 check requires something after the group name, and paths with five
                    // or fewer segments are never examined.
                    string[] parts = file.Split(Path.DirectorySeparatorChar);
                    string selectName = string.Empty;
                    if (parts.Count() > 5)
                    {
                        for (int i = 1; i < parts.Count(); ++i)
                        {
                            if (parts[i - 1] == imagesPath_str && parts[i].ToLower() == select_folder && i + 2 < parts.Count())
                            {
                                selectName = parts[i + 1];
                                break;
                            }
                        }
                    }

                    // The key is the file name without extension, CRC suffix included, so hero.png
                    // and hero_0a1b2c3d.png become two separate entries.
                    string keyName = Path.GetFileNameWithoutExtension(file);
                    var repData = CreateReplacementData(file);

                    // A grouped file is stored in its group here and is also added to the global
                    // table below.
                    if (selectName != string.Empty)
                    {
                        // Groups are found by a linear search on SelectName, so the list keeps the
                        // order in which each group name first appears in the sorted paths.
                        SelectTexture st = null;
                        foreach (var t in select_textures)
                        {
                            if (t.SelectName == selectName)
                            {
                                st = t;
                                break;
                            }
                        }

                        if (st == null)
                        {
                            st = new SelectTexture(selectName);
                            select_textures.Add(st);
                        }
                        if (!st.IsExistItemKey(keyName))
                            st.items[keyName] = repData;
                    }

                    if (!replacement_data.ContainsKey(keyName))
                        replacement_data[keyName] = repData;

                }

                // These counts only feed the log: entries without a CRC suffix, and distinct base
                // names that have at least one CRC-suffixed file.
                int uniqueCount = 0;
                foreach (var data in replacement_data.Values)
                    if (!data.isUseCRC32) uniqueCount++;

                var crcBaseNameSet = new HashSet<string>();
                foreach (var data in replacement_data.Values)
                    if (data.isUseCRC32)
                        crcBaseNameSet.Add(data.BaseName);
                int crcBaseNameCount = crcBaseNameSet.Count;

                loader.log(LogLevel.Info, $"Total replacement files: {replacement_data.Count}", true);
                loader.log(LogLevel.Info, $"Unique names: {uniqueCount}", true);
                loader.log(LogLevel.Info, $"Names requiring CRC32 check: {crcBaseNameCount}", true);
                foreach (var entry in replacement_data)
                {
                    loader.log(LogLevel.Info, $"  {entry.Key} {entry.Value.BaseName} {entry.Value.isUseCRC32}");
                }


                loader.log(LogLevel.Info, $"Select textures : {select_textures.Count}", true);
                foreach (var list in select_textures)
                {
                    loader.log(LogLevel.Info, $"  Select {list.SelectName} {list.items.Count}", true);
                    foreach (var l in list.items)
                        loader.log(LogLevel.Info, $"    {l.Key} {l.Value.BaseName} {l.Value.isUseCRC32}");
                }

                // With at least one group, a negative saved index is raised to 0 before
                // ChangeTextures applies that group.
                if (select_textures.Count > 0)
                {
                    if (select_textures_index < 0) select_textures_index = 0;
                    ChangeTextures(select_textures_index);
                }
            }
            catch (Exception e)
            {
                loader.log(LogLevel.Info, e.Message);
            }
        }

        /// <summary>
        /// Turns a file path into a ReplacementData. A trailing underscore plus exactly eight hex
        /// digits marks a CRC-specific file, and that suffix is cut off to form BaseName. For
        /// hero_0A1b2C3d.png the key is hero_0A1b2C3d, the BaseName is hero and isUseCRC32 is true.
        /// hero_0a1b2c.png has only six digits, so its key and BaseName are both hero_0a1b2c.
        /// </summary>
        private static ReplacementData CreateReplacementData(string filePath)
        {
            // The pattern is anchored at the end of the name, so a hex run in the middle does not
            // count, and both upper- and lower-case digits are accepted.
            Regex crcPattern = new Regex(@"_([0-9a-fA-F]{8})$");

            string keyName = Path.GetFileNameWithoutExtension(filePath);
            string baseName = keyName;
            bool isCrc = false;

            var match = crcPattern.Match(keyName);
            if (match.Success)
            {
                baseName = keyName.Substring(0, match.Index);
                isCrc = true;
            }

            return new ReplacementData
            {
                Key = keyName,
                BaseName = baseName,
                FilePath = filePath,
                isUseCRC32 = isCrc
            };
        }

        /// <summary>
        /// Scans every entry on each call and returns true only when some CRC-suffixed entry has
        /// exactly this base name.
        /// </summary>
        internal static bool CheckIfCRC32IsRequired(string baseName)
        {
            // Check if this is a base name with potential CRC versions
            foreach (var rep in replacement_data.Values)
            {
                if (rep.BaseName == baseName && rep.isUseCRC32)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns PNG bytes for a texture, or null when the texture is too large for a 32-bit
        /// process or when a GPU readback is already in progress. A readable Texture2D is encoded
        /// directly. Otherwise the source is blitted into a temporary render texture, copied into a
        /// new CPU texture with ReadPixels and encoded from there. A nonzero width or height scales
        /// the copy, and 0 keeps the source size.
        /// </summary>
        private static byte[] GetReadableTextureData(Texture source, int width = 0, int height = 0)
        {
            // Safety Check: Validating dimensions for 32-bit architecture (Address Space Limit)
            // prevent OOM on low memory devices (Switch/Android/Mobile 32-bit)
            int checkWidth = width > 0 ? width : source.width;
            int checkHeight = height > 0 ? height : source.height;

            // IntPtr.Size is 4 only in a 32-bit process. There, a side over 8192 texels returns
            // null before any allocation, whichever path would have been taken.
            if (IntPtr.Size == 4)
            {
                if (checkWidth > 8192 || checkHeight > 8192)
                {
                    loader.log(LogLevel.Info, $"[Texture_Replacer] Skipped processing oversized texture: {source.name} ({checkWidth}x{checkHeight}) to prevent OOM.");
                    return null;
                }
            }

            // If the direct encode throws, the method falls through to the GPU copy instead of
            // failing.
            if (source is Texture2D tex && IsReadable(tex))
            {
                try
                {
                    return EncodeToPNGEx(tex);
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, $"Failed to encode readable texture '{source.name}' directly: {ex.Message}. Falling back to GPU copy.");
                    // Fallthrough to GPU copy if direct encode fails
                }
            }

            // Recursion Guard
            if (isInsideGetReadable) return null; 
            // While the flag is set, any nested call returns null instead of starting a second
            // readback; finally clears it again. The direct-encode path above never sets it.
            isInsideGetReadable = true;

            RenderTexture tempRT = null;
            Texture2D readableTex = null;
            // GL.sRGBWrite and RenderTexture.active are global render state, so both are captured
            // here and restored in finally even if the copy throws.
            bool previousSRGBWrite = GL.sRGBWrite;

            // A RenderTexture source keeps its own color format; any other texture is copied
            // through the default format.
            RenderTextureFormat renderTextureFormat = source is RenderTexture rt
                ? rt.format
                : RenderTextureFormat.Default;
            var previous = RenderTexture.active;
            try
            {
                if (width == 0) width = source.width;
                if (height == 0) height = source.height;

                // Both branches allocate an sRGB target of the requested size. The descriptor form
                // is used only when CheckRenderTextureDescriptorSupport found it.
                if (bUseRenderTextureDescriptor)
                {
                    var descriptor = new RenderTextureDescriptor
                    {
                        width = width,
                        height = height,
                        colorFormat = renderTextureFormat,
                        volumeDepth = 1,
                        msaaSamples = 1,
                        useMipMap = false,
                        dimension = TextureDimension.Tex2D,
                        sRGB = true
                    };
                    tempRT = RenderTexture.GetTemporary(descriptor);
                }
                else
                {
                    tempRT = RenderTexture.GetTemporary(width, height, 0, renderTextureFormat, RenderTextureReadWrite.sRGB);
                }
                // With point filtering, a same-size blit copies texels exactly, and a resized copy
                // picks the nearest texel instead of blending neighbours.
                tempRT.filterMode = FilterMode.Point;

                // sRGB writes are switched on for the blit into the sRGB target and switched back
                // in finally.
                GL.sRGBWrite = true;
                Graphics.Blit(source, tempRT);
                // ReadPixels reads from RenderTexture.active, so the blit target has to be active
                // before the read.
                RenderTexture.active = tempRT;

                readableTex = CreateTexture2D(width, height);

                // ReadPixels fills the CPU texture and Apply commits it. If EncodeToPNGEx then
                // throws, the exception reaches the caller after cleanup.
                readableTex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
                readableTex.Apply();

                return EncodeToPNGEx(readableTex);
            }
            finally
            {
                // The CPU copy is destroyed right after encoding, also when the read or the encode
                // throws, so it does not stay in memory for every texture processed.
                if (readableTex != null) UnityEngine.Object.DestroyImmediate(readableTex);
                RenderTexture.active = previous;
                if (tempRT != null)
                    RenderTexture.ReleaseTemporary(tempRT);
                GL.sRGBWrite = previousSRGBWrite;
                isInsideGetReadable = false;
            }
        }

        /// <summary>
        /// Builds an ARGB32 texture of the given size with the constructor chosen by
        /// CheckTexture2DConstructorSupport, filling the extra arguments by the constructor's
        /// shape. Two bools get false, false; an int and a bool get 0, false; a single bool gets
        /// false. With no stored constructor, the width/height constructor is used.
        /// </summary>
        private static Texture2D CreateTexture2D(int width, int height)
        {
            if (texture2DConstructor == null)
            {
                ConstructorInfo constructor = typeof(Texture2D).GetConstructor(new Type[] { typeof(int), typeof(int) });
                return (Texture2D)constructor.Invoke(new object[] { width, height });
            }

            ParameterInfo[] parameters = texture2DConstructor.GetParameters();
            // Both five-argument forms have the same length, so the type of the fourth parameter
            // tells them apart.
            if (parameters.Length == 5)
            {
                var parameterType = parameters[3].ParameterType;

                if (parameterType == typeof(bool))
                    return (Texture2D)texture2DConstructor.Invoke(new object[] { width, height, TextureFormat.ARGB32, false, false });
                else
                    return (Texture2D)texture2DConstructor.Invoke(new object[] { width, height, TextureFormat.ARGB32, 0, false });
            }

            return (Texture2D)texture2DConstructor.Invoke(new object[] { width, height, TextureFormat.ARGB32, false });
        }

        /// <summary>
        /// Tries the ImageConversion encoder first and the Texture2D instance method second, each
        /// only if its MethodInfo is set. A result counts only when it is a non-empty
        /// Il2CppStructArray&lt;byte&gt;, and it is converted to byte[] on return. Exceptions from
        /// either call are swallowed. When neither produces bytes the method throws
        /// NotSupportedException.
        /// </summary>
        private static byte[] EncodeToPNGEx(Texture2D texture)
        {
            if (texture == null)
                return null;

            if (EncodeToPNG_ImageConversion != null)
            {
                try
                {
                    if (EncodeToPNG_ImageConversion.Invoke(null, new object[] { texture }) is Il2CppStructArray<byte> bytes && bytes.Length > 0)
                        return bytes;
                }
                catch { }
            }

            if (EncodeToPNG_Texture2D != null)
            {
                try
                {
                    if (EncodeToPNG_Texture2D.Invoke(texture, null) is Il2CppStructArray<byte> bytes && bytes.Length > 0)
                        return bytes;
                }
                catch { }
            }

            throw new NotSupportedException("No way to encode the texture to PNG.");
        }

        /// <summary>
        /// Writes a texture as PNG into a folder named after the active scene and returns true only
        /// when a new file was written. A zero width or height, a failed readback or an existing
        /// file all give false, so identical pixels under one name are written once per scene.
        /// </summary>
        private bool DumpFile(Texture tex, string tex_name)
        {
            if (tex.width == 0 || tex.height == 0)
                return false;

            bool wasDumped = false;
            string sceneName = GetActiveSceneName();
            string sceneDumpPath = Path.Combine(imagesDumpPath, sceneName);
            if (!Directory.Exists(sceneDumpPath))
                Directory.CreateDirectory(sceneDumpPath);

            byte[] data = GetReadableTextureData(tex);

            if (data != null && data.Length > 0)
            {
                string crc = CalculateCrc32FromBytes(data);
                // The name is the texture name, an underscore and the eight lower-case hex digits
                // of the PNG's CRC. That is the shape CreateReplacementData recognises, so a
                // dumped file placed in the images folder becomes a CRC-specific entry.
                string filePath = Path.Combine(sceneDumpPath, $"{tex_name}_{crc}.png");

                if (!File.Exists(filePath))
                {
                    File.WriteAllBytes(filePath, data);
                    wasDumped = true;
                }
            }

            return wasDumped;
        }

        /// <summary>
        /// Formats the checksum as eight lower-case hex digits with leading zeros; for example
        /// 0x1A2B becomes 00001a2b. Callers hash encoded PNG bytes, so the result depends on the
        /// encoder output as well as the pixels.
        /// </summary>
        private static string CalculateCrc32FromBytes(byte[] data)
        {
            return Crc32.Compute(data).ToString("x8");
        }

        /// <summary>
        /// Delivers a texture's CRC through a callback. A cached value is passed straight away on
        /// the calling thread. Otherwise the readback runs on the calling thread and only the
        /// checksum is computed in a queued background action. The result is posted to
        /// mainThreadActions under a lock; the cache write and the callback run when that queue is
        /// drained.
        /// </summary>
        internal static void MakeCrc32_async(Texture source, Action<string> onCheckSumReady)
        {
            if (original_crc32_cache.TryGetValue(GetTextureId(source), out string hex))
            {
                onCheckSumReady(hex);
                return;
            }
            byte[] texels = GetReadableTextureData(source); // We could pass desired w/h here if we wanted
            // The name is captured now, so the background action's log message does not read it
            // from the texture.
            string sourceName = source.name;

            backgroundActions.Enqueue(() =>
            {
                // A failed readback still calls back, with a fixed string of eight zeros, and that
                // string is not cached, so a later request tries again.
                if (texels == null || texels.Length == 0)
                {
                    loader.log(LogLevel.Info, "MakeCrc32_async: Failed to get texture data for " + sourceName);
                    lock (mainThreadActions) { mainThreadActions.Enqueue(() => onCheckSumReady("00000000")); }
                    return;
                }

                string result = CalculateCrc32FromBytes(texels);

                lock (mainThreadActions)
                {
                    mainThreadActions.Enqueue(() =>
                    {
                        original_crc32_cache[GetTextureId(source)] = result;
                        onCheckSumReady(result);
                    });
                }
            });
        }

        /// <summary>
        /// Synchronous counterpart of MakeCrc32_async, sharing its cache by texture id. A failed
        /// readback returns eight zeros without caching; a successful checksum is stored before it
        /// is returned.
        /// </summary>
        internal static string MakeCrc32(Texture source)
        {
            if (original_crc32_cache.TryGetValue(GetTextureId(source), out string cached))
                return cached;

            byte[] texels = GetReadableTextureData(source);

            if (texels == null || texels.Length == 0)
            {
                loader.log(LogLevel.Info, "MakeCrc32: Failed to get texture data for " + source.name);
                return "00000000";
            }

            string result = CalculateCrc32FromBytes(texels);
            original_crc32_cache[GetTextureId(source)] = result;

            return result;
        }

        /// <summary>
        /// Probes readability by reading one pixel; an exception from GetPixel becomes false.
        /// </summary>
        private static bool IsReadable(Texture2D tex)
        {
            if (tex == null) return false;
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
        /// Starts replacing one texture with the PNG at path. A replacement stored earlier in
        /// originalToNewTextureMap is reused directly, and an entry whose texture now compares
        /// equal to null is removed so the file is loaded again. Oversized files are skipped. The
        /// file is then read on a background action or inline and handed to
        /// ProcessTextureReplacement.
        /// </summary>
        internal static void ReplaceFile(TextureInfo texInfo, string path)
        {
            loader.log(LogLevel.Info, "ReplaceFile " + texInfo.OriginalTextureName);
            if (texInfo.TryGetOriginalTexture(out Texture originalTex) &&
                originalToNewTextureMap.TryGetValue(GetTextureId(originalTex), out Texture cachedNewTexture))
            {
                // Unity objects compare equal to null once destroyed, so this separates a live
                // cached texture from a stale entry.
                if (cachedNewTexture != null)
                {
                    loader.log(LogLevel.Info, "[Cache] Reusing texture for " + originalTex.name);
                    UpdateMaterialWithNewTexture(texInfo, cachedNewTexture, false);
                    return;
                }
                else
                {
                    originalToNewTextureMap.Remove(GetTextureId(originalTex));
                }
            }

            // Fast dimension check before reading file into memory
            try
            {
                // A failure in the size check is only logged, and the load continues.
                if (IsTextureTooLarge(path))
                {
                    loader.log(LogLevel.Info, "[Texture_Replacer] Skipped oversized texture: " + path);
                    return;
                }
            }
            catch (Exception ex)
            {
                loader.log(LogLevel.Info, "[Texture_Replacer] Failed to check texture dimensions for " + path + ": " + ex.Message);
            }

            if (bUseAsync)
            {
                // Only the disk read runs in the background; ProcessTextureReplacement is queued
                // on mainThreadActions under the same lock the CRC path uses.
                backgroundActions.Enqueue(() =>
                {
                    byte[] fileData = null;
                    try
                    {
                        fileData = File.ReadAllBytes(path);
                    }
                    catch (Exception ex)
                    {
                        // After a failed read nothing is queued, so no replacement is attempted
                        // for this call.
                        loader.log(LogLevel.Info, "Async file read failed for " + path + ": " + ex.Message);
                        return;
                    }

                    if (fileData != null)
                    {
                        lock (mainThreadActions)
                        {
                            mainThreadActions.Enqueue(() => ProcessTextureReplacement(texInfo, fileData));
                        }
                    }
                });
            }
            else
            {
                // Without async support the read and the processing both run here, and an
                // exception from either is logged, not thrown to the caller.
                try
                {
                    byte[] fileData = File.ReadAllBytes(path);
                    ProcessTextureReplacement(texInfo, fileData);
                }
                catch (Exception ex)
                {
                    loader.log(LogLevel.Info, "Sync file read/process failed for " + path + ": " + ex.Message);
                }
            }
        }
    }
}
