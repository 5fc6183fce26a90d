/*
 * Runs one time-limited slice of the texture replacer's work. It first drains the queued
 * main-thread and background actions, then either empties the pending texture queue or advances a
 * scene scan that fills that queue. In dump mode each queued texture is written as a PNG under a
 * per-scene folder, named by texture name and CRC; otherwise queued items go to ProcessTexture.
 * When the queue is empty, a depth-first walk over transforms finds textures on renderers, UI
 * images, Cubism, Spine SkeletonGraphic and Anima2D components and enqueues candidates. The walk
 * is kept in transformStack across calls. The pending queue, guarded by queueLock, and the GC id
 * set are shared with the rest of the partial class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Image = UnityEngine.UI.Image;
using RawImage = UnityEngine.UI.RawImage;

namespace Texture_Replacer
{
    public partial class Texture_Replacer : MonoBehaviour
    {
        /// <summary>
        /// Does a bounded amount of work per call and keeps its progress in fields
        /// (pendingProcessingQueue, transformStack, isScanningSceneObjects, sceneScansRemaining),
        /// so repeated calls resume where the last one stopped. Draining the queue comes first: the
        /// scan branch runs only when nothing is pending. Textures found by a scan are therefore
        /// processed on the following calls before the walk continues.
        /// </summary>
        private void DoMain()
        {
            // Any exception ends only this call. The catch at the end logs it and leaves the
            // shared state as it was, so the next call carries on from there.
            try
            {
                // Both time budgets, LoopTimeLimit for the queue and LoopTimeLimit_ScanScene for
                // the scan, are measured from this moment. Time spent draining the action queues
                // just below therefore counts against them too.
                DateTime start = DateTime.Now;

                // Main-thread actions run first, so counter updates and log lines queued by
                // earlier asynchronous dump writes are applied before any new work starts.
                ProcessMainThreadActions();
                ProcessBackgroundActions();

                // Read once per call. In dump mode this name becomes the subfolder under
                // imagesDumpPath. When the scene-loaded event is off, it is compared with
                // OldSceneName to spot a scene change.
                var SceneName = GetActiveSceneName();
                
                // Only one of the two phases runs per call: pending items are consumed first, and
                // the scan branch runs only when nothing is queued.
                if (pendingProcessingQueue.Count > 0)
                {
                    // Dump mode writes textures to disk instead of replacing them. Each texture
                    // instance is handled at most once, tracked by dumped_instance_ids.
                    if (bOnDumping)
                    {
                        // Each pass takes one item. The loop ends when the queue is empty, a null
                        // item is met, or the time budget runs out.
                        while (true)
                        {
                            TextureInfo item;
                            // The count check and the dequeue sit in one lock, so no other holder
                            // of queueLock can empty the queue between them. Work on the item
                            // happens outside the lock, so the lock is held only briefly.
                            lock (queueLock)
                            {
                                if (pendingProcessingQueue.Count > 0)
                                    item = pendingProcessingQueue.Dequeue();
                                else
                                    break;
                            }
                            // A null entry ends this slice; items queued behind it are left for
                            // the next call.
                            if (item == null) break;

                            // Items whose original texture can no longer be resolved are dropped
                            // without being recorded as dumped.
                            if (item.TryGetOriginalTexture(out UnityEngine.Texture texture))
                            {
                                var instanceId = texture.GetInstanceID();
                                // Instance ids, not names, are the dedupe key. Two different
                                // textures that share a name are both dumped and get separate
                                // files when their data differs.
                                if (!dumped_instance_ids.Contains(instanceId))
                                {
                                    // 使用候補チェック + フォールバック
                                    string texName = CheckCandidateTextureName(texture.name);
                                    // The texture's own name is tried first, with the name
                                    // recorded when the item was queued as the fallback. For
                                    // SpriteRenderer entries that fallback can be the sprite name
                                    // set by the scan below.
                                    if (string.IsNullOrEmpty(texName))
                                        texName = CheckCandidateTextureName(item.OriginalTextureName);
                                        
                                    // An empty name skips the write, but the instance id is still
                                    // recorded after this block, so this texture is not tried
                                    // again.
                                    if (texName.Length > 0)
                                    {
                                        // The name is sanitised before it is used as part of a
                                        // file path.
                                        texName = toValidFilename(texName);

                                        // Fetches the image data for the file written below. Null
                                        // or empty data means nothing is written, yet the id is
                                        // still recorded as dumped.
                                        var bytes = GetReadableTextureData(texture, 0, 0);
                                        if (bytes != null && bytes.Length > 0)
                                        {
                                            // In async mode the CRC and the disk write run in a
                                            // queued background action, so the main thread only
                                            // pays for reading the texture data.
                                            if (bUseAsync)
                                            {
                                                // **非同期処理**: CRC計算とファイル保存をバックグラウンドに投げる
                                                backgroundActions.Enqueue(() =>
                                                {
                                                    // The closure captures bytes, texName and SceneName
                                                    // as they are now. A file therefore lands in the
                                                    // folder of the scene that was active when the item
                                                    // was dequeued, even if the scene changes before the
                                                    // write.
                                                    string crc32value = CalculateCrc32FromBytes(bytes);
                                                    string scenePath = Path.Combine(imagesDumpPath, SceneName);
                                                    // Name and CRC together form the file name. For
                                                    // example, a texture named face in scene Title whose
                                                    // CRC string is abc becomes
                                                    // imagesDumpPath/Title/face_abc.png. Identical data
                                                    // under the same name and scene maps to the same
                                                    // file.
                                                    string filename = Path.Combine(scenePath, $"{texName}_{crc32value}.png");

                                                    try
                                                    {
                                                        // An existing file means the same data was dumped
                                                        // before, in this run or an earlier one, so it is
                                                        // neither rewritten nor counted.
                                                        if (!File.Exists(filename))
                                                        {
                                                            Directory.CreateDirectory(scenePath);
                                                            File.WriteAllBytes(filename, bytes);
                                                            // メインスレッドでのログ/カウント更新をキューイング
                                                            lock (mainThreadActions)
                                                            {
                                                                mainThreadActions.Enqueue(() => {
                                                                    dumped_count++;
                                                                    loader.log(BepInEx.Logging.LogLevel.Info, $"Dumped: {filename}");
                                                                });
                                                            }
                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failed write is only logged. The instance id was
                                                        // already recorded on the main thread, so the
                                                        // texture is not queued for another attempt.
                                                        loader.log(BepInEx.Logging.LogLevel.Error, $"Async dump file write failed for {filename}: {ex.Message}");
                                                    }
                                                });
                                            }
                                            else
                                            {
                                                // **同期処理**: 従来通りメインスレッドで処理
                                                string crc32value = CalculateCrc32FromBytes(bytes);
                                                // Uses the same path rule as the async branch but
                                                // computes and writes inline, so the count and the
                                                // log update at once.
                                                var scenePath = Path.Combine(imagesDumpPath, SceneName);
                                                var filename = Path.Combine(scenePath, $"{texName}_{crc32value}.png");

                                                if (!File.Exists(filename))
                                                {
                                                    // CreateDirectory also succeeds on an existing
                                                    // folder; this check only skips the call.
                                                    if (!Directory.Exists(scenePath))
                                                    {
                                                        Directory.CreateDirectory(scenePath);
                                                    }
                                                    File.WriteAllBytes(filename, bytes);
                                                    dumped_count++;
                                                    loader.log(BepInEx.Logging.LogLevel.Info, $"Dumped: {filename}");
                                                }
                                            }
                                        }
                                    }
                                    // Recorded whether or not a file was written, including for
                                    // empty names, missing data and existing files, so each
                                    // instance is handled once for as long as this set holds it.
                                    dumped_instance_ids.Add(instanceId);
                                }
                            }
                            // The budget is checked after each item, so a slice can overrun
                            // LoopTimeLimit by the cost of one item. With async writes, that cost
                            // excludes the CRC and the file I/O.
                            if (DateTime.Now - start >= LoopTimeLimit) break;
                        }

                        bool finished;
                        lock(queueLock)
                        {
                            // Read under queueLock like the dequeues above. The toast is only
                            // considered once the queue has been fully drained, not when the loop
                            // stopped on time.
                            finished = pendingProcessingQueue.Count == 0;
                        }

                        if (finished)
                        {
                            // No toast is shown when nothing new was written. In async mode
                            // dumped_count rises only when the queued increments run on later
                            // calls, so writes still in flight add to a later toast rather than
                            // this one.
                            if (dumped_count > 0)
                            {
                                toast_txt = $"Scene dumping completed. count: {dumped_count}";
                                dtStartToast = DateTime.Now;
                                // Reset after the toast so the next completed dump reports only
                                // its own count.
                                dumped_count = 0;
                            }
                        }
                    }
                    else
                    {
                        // Replace mode uses the same dequeue pattern and time budget as dump mode,
                        // but hands each live item to ProcessTexture.
                        while (true)
                        {
                            TextureInfo item = null;
                            lock (queueLock)
                            {
                                if (pendingProcessingQueue.Count > 0)
                                    item = pendingProcessingQueue.Dequeue();
                                else
                                    break; 
                            }
                            if (item == null) break;

                            // Items whose original texture is gone are dropped. The resolved
                            // texture is not used here; ProcessTexture receives the whole item.
                            if (item.TryGetOriginalTexture(out var texture))
                            {
                                ProcessTexture(item); 
                            }
                            
                            if (DateTime.Now - start >= LoopTimeLimit) break;
                        }
                    }
                }
                else
                {
                    // Enters the scan branch when no check has happened yet, when the check_span
                    // interval has elapsed, or when a scan is still in progress. An unfinished
                    // traversal therefore resumes on every call instead of waiting for the
                    // interval.
                    if (next_check == null || next_check < DateTime.Now || isScanningSceneObjects || transformStack.Count > 0)
                    {
                        bool bIsScanning = false;
                        if (isScanningSceneObjects)
                        {
                            bIsScanning = true;
                        }

                        // Requests a scan on each check while interval scanning or dumping is on.
                        // bIsScanning is then decided from isScanningSceneObjects and
                        // sceneScansRemaining.
                        if (bInterval_SceneScan || bOnDumping)
                        {
                            request_sceneScan(false);
                        }

                        // A positive sceneScansRemaining means at least one full pass over the
                        // scene is still owed, whether or not a pass is running now.
                        if (sceneScansRemaining > 0)
                            bIsScanning = true;
                        
                        // UseSceneLoadedEventがfalseの場合はシーン変更検知（保険）
                        if (!bUseSceneLoadedEvent && OldSceneName != SceneName)
                        {
                            // Detects a scene change by comparing names; this is used only when
                            // the scene-loaded event is not.
                            PrepareForNewSceneScan();
                        }

                        // A new pass starts only when one is owed and none is in progress: the
                        // flag is false and no transforms are left over from an interrupted
                        // traversal.
                        if (bIsScanning && !isScanningSceneObjects && transformStack.Count == 0 && sceneScansRemaining > 0)
                        {
                            // Reset State for new scan
                            if (isPerformingGC)
                            {
                                // gc_seen_ids is emptied at the start of every pass while a GC is
                                // pending. When PerformGC runs after the last pass, the set holds
                                // only the ids seen during that pass.
                                lock(queueLock) { gc_seen_ids.Clear(); }
                            }

                            // Start Scan
                            try
                            {
                                // Set before collecting roots. If collection throws, the catch
                                // below clears the flag, and since sceneScansRemaining was not
                                // decremented the pass is started again once next_check has
                                // passed.
                                isScanningSceneObjects = true;
                                transformStack.Clear();
                                
                                // Get root game objects only (children will be traversed)
                                var rootObjects = new HashSet<GameObject>();
                                
                                // Roots are gathered from every loaded scene and, through
                                // ddolAnchor, from the scene that object belongs to. The HashSet
                                // stops a root that appears in both lists from being pushed twice.
                                if (IsSupportSceneManager)
                                {
                                    // Get all loaded scenes' root objects
                                    for (int i = 0; i < SceneManager.sceneCount; i++)
                                    {
                                        var scene = SceneManager.GetSceneAt(i);
                                        if (scene.isLoaded)
                                        {
                                            var sceneRoots = scene.GetRootGameObjects();
                                            foreach (var r in sceneRoots) rootObjects.Add(r);
                                        }
                                    }

                                    // Get DDOL objects specifically (even if not visible in loaded scenes)
                                    if (ddolAnchor != null)
                                    {
                                        // Get the scene containing the anchor (which is DDOL)
                                        var ddolScene = ddolAnchor.scene;
                                        // ddolAnchor.scene is the scene of that one object, so its
                                        // root objects are included even when the loaded-scene
                                        // list does not report that scene.
                                        var ddolRoots = ddolScene.GetRootGameObjects();
                                        foreach (var r in ddolRoots) rootObjects.Add(r);
                                    }

                                    // Push to transformStack
                                    foreach (var r in rootObjects)
                                    {
                                        // Only roots are pushed here; children are reached by the
                                        // traversal below, which pushes each node's children as it
                                        // visits that node.
                                        if (r != null) transformStack.Push(r.transform);
                                    } 

                                    loader.log(BepInEx.Logging.LogLevel.Info, $"Starting scene scan with {transformStack.Count} root objects (IL2CPP).");
                                }
                                else // IL2CPP Fallback
                                {
                                    // Without SceneManager support, every Transform Unity knows of
                                    // is listed, including objects outside any loaded scene. Only
                                    // parentless transforms are kept as roots: those whose scene
                                    // is loaded, or, when the scene property is unavailable, those
                                    // whose hideFlags are None.
                                    var foundTransforms = Resources.FindObjectsOfTypeAll<Transform>();
                                    
                                    foreach(var t in foundTransforms)
                                    {
                                        if (t != null && t.parent == null)
                                        {
                                            // WORKAROUND: On IL2CPP builds, hideFlags property can throw NullReferenceException internally
                                            // Instead, check scene using reflection or filter by other means

                                            if (gameObjectSceneProperty != null)
                                            {
                                                try
                                                {
                                                    // The scene is read through the reflected
                                                    // gameObjectSceneProperty. An object whose scene is
                                                    // not loaded lies outside the running scenes and is
                                                    // skipped.
                                                    var scene = (UnityEngine.SceneManagement.Scene)gameObjectSceneProperty.GetValue(t.gameObject);
                                                    if (scene.isLoaded)
                                                    {
                                                        rootObjects.Add(t.gameObject);
                                                    }
                                                }
                                                catch
                                                {
                                                    // A root whose scene cannot be read is skipped,
                                                    // rather than aborting the whole collection.
                                                    continue; 
                                                }
                                            }
                                            else
                                            {
                                                // Fallback: use hideFlags == 0 as a proxy for "normal visible objects"
                                                if (t.gameObject.hideFlags == HideFlags.None)
                                                {
                                                    rootObjects.Add(t.gameObject);
                                                }
                                            }
                                        }
                                    }

                                    // Pushes the collected roots exactly as the SceneManager
                                    // branch does.
                                    foreach (var r in rootObjects)
                                    {
                                        if (r != null)
                                            transformStack.Push(r.transform);
                                    }

                                    loader.log(BepInEx.Logging.LogLevel.Info, $"Starting scene scan with {transformStack.Count} root objects (IL2CPP fallback mode).");
                                }
                                
                            }
                            catch (Exception ex)
                            {
                                // Catch IL2CPP errors if GetRootGameObjects fails
                                loader.log(BepInEx.Logging.LogLevel.Info, $"Failed to get root game objects: {ex}");
                                isScanningSceneObjects = false; 
                            }
                        }
                        
                        // Continues the traversal, whether it started just now or in an earlier
                        // call. It runs until the stack empties or LoopTimeLimit_ScanScene,
                        // counted from the start of this call, is used up.
                        if (isScanningSceneObjects)
                        {
                            // Because this is a do-while, at least one transform is visited per
                            // call, even if the budget was already spent draining the action
                            // queues.
                            do
                            {
                                if (transformStack.Count == 0)
                                {
                                    isScanningSceneObjects = false;
                                    
                                    // Each completed pass pays off one owed scan. For example,
                                    // with two owed and a GC pending, the first completion leaves
                                    // one owed and runs no GC. The second reaches zero and runs
                                    // PerformGC once, after the whole scene has been walked.
                                    if (sceneScansRemaining > 0) 
                                    {
                                        sceneScansRemaining--;
                                        
                                        // GC実行はスキャンが完全に終わってから
                                        if (sceneScansRemaining == 0 && isPerformingGC)
                                        {
                                            PerformGC();
                                            isPerformingGC = false;
                                        }
                                    }
                                    // Logged on every completed pass, together with the number of
                                    // scans still owed.
                                    loader.log(BepInEx.Logging.LogLevel.Info, $"Scene scan finished. sceneScansRemaining {sceneScansRemaining}");
                                    
                                    // Leaves the loop with isScanningSceneObjects already false,
                                    // so the next check starts a new pass only if another is owed.
                                    break;
                                }

                                // The stack is last-in-first-out, so the walk is depth-first and
                                // children are visited from the last index to the first.
                                var currentTransform = transformStack.Pop();
                                // A transform destroyed since it was pushed compares equal to null
                                // under Unity's object equality and is skipped together with its
                                // subtree.
                                if (currentTransform == null) continue;

                                // SkinnedMeshRenderers
                                var skinnedRenderers = currentTransform.GetComponents<SkinnedMeshRenderer>();
                                
                                // Skinned renderers have their materials handled here and are
                                // skipped in the generic Renderer loop further down.
                                foreach (var renderer in skinnedRenderers)
                                {
                                    if (renderer == null) continue;

                                    // Skinnedは sharedMaterials を優先（正しいマテリアル情報を取得）
                                    var materials = renderer.sharedMaterials;
                                    // Each non-null material slot is passed along with its slot
                                    // index.
                                    for (int i = 0; materials != null && i < materials.Length; i++)
                                    {
                                        var m = materials[i];
                                        if (m == null) continue;
                                        ProcessMaterialForScanner(m, renderer, i);
                                    }

                                    // Materials per submesh
                                    if (renderer.sharedMesh != null)
                                    {
                                        // An index is processed only if it is below both
                                        // subMeshCount and the material count. For example, a mesh
                                        // with 3 submeshes and 2 materials covers indices 0 and 1
                                        // and skips 2.
                                        for (int i = 0; i < renderer.sharedMesh.subMeshCount; i++)
                                        {
                                            if (materials == null || i >= materials.Length) continue;
                                            var m = materials[i];
                                            if (m == null) continue;
                                            ProcessMaterialForScanner(m, renderer, i);
                                        }
                                    }
                                }

                                // SpriteRenderer: sprite.textureを直接処理（Atlas分割スプライト使用時）
                                var spriteRenderers = currentTransform.GetComponents<SpriteRenderer>();
                                foreach (var sr in spriteRenderers)
                                {
                                    // Skips renderers without a sprite, or whose sprite has no
                                    // texture.
                                    if (sr?.sprite?.texture == null) continue;

                                    var spriteTexture = sr.sprite.texture;
                                    // GetTextureId gives the key used both for the GC seen set and
                                    // for the pending-or-processed check.
                                    int id = GetTextureId(spriteTexture);
                                    
                                    // GC処理
                                    if (isPerformingGC)
                                    {
                                        // Every texture met during a GC pass is recorded as seen,
                                        // whether or not it is a replacement candidate, so the set
                                        // covers all textures in use and not only the candidates.
                                        lock (queueLock) { gc_seen_ids.Add(id); }
                                    }

                                    // テクスチャ名とスプライト名の両方をチェック
                                    string candidateName = CheckCandidateTextureName(spriteTexture.name);
                                    if (string.IsNullOrEmpty(candidateName))
                                    {
                                        // When the texture name yields no candidate, the sprite's
                                        // own name is used, so a sprite cut from a shared atlas
                                        // can be matched by its sprite name.
                                        candidateName = sr.sprite.name; // スプライト名でフォールバック
                                    }

                                    // 候補チェック → キューイング
                                    if (bOnDumping || IsReplacementCandidate(candidateName))
                                    {
                                        if (!IsTexturePendingOrProcessed(id))
                                        {
                                            // MaterialIndex -2 tags the entry as a SpriteRenderer
                                            // target. The other component kinds below use -3
                                            // (RawImage), -6 (Cubism), -1 (SkeletonGraphic) and 0
                                            // (Anima2D).
                                            EnqueueIfNew(new TextureInfo(spriteTexture)
                                            {
                                                Renderer = sr,
                                                MaterialIndex = -2,  // SpriteRenderer用
                                                PropertyName = "_MainTex",
                                                OriginalTextureName = candidateName
                                            });
                                        }
                                    }
                                }

                                // Renderers other than SkinnedMeshRenderer and SpriteRenderer (always process materials)
                                var allRenderers = currentTransform.GetComponents<Renderer>();
                                foreach (var renderer in allRenderers)
                                {
                                    if (renderer == null) continue;
                                    // GetComponents<Renderer> also returns the two subclasses
                                    // handled above, so they are skipped here and their materials
                                    // are not processed twice.
                                    if (renderer is SkinnedMeshRenderer || renderer is SpriteRenderer) continue;

                                    var materials = renderer.sharedMaterials;
                                    for (int i = 0; materials != null && i < materials.Length; i++)
                                    {
                                        var m = materials[i];
                                        if (m == null) continue;
                                        ProcessMaterialForScanner(m, renderer, i);
                                    }
                                }


                                // UGUIImage（Unity.UI.Image）の処理
                                if (imageType != null)
                                {
                                    var images = currentTransform.GetComponents<Image>();
                                    if (images == null) continue;
                                    foreach (var comp in images)
                                    {
                                        if (comp != null)
                                        {
                                            Texture2D targetTexture = null;
                                            bool isSprite = false;
                                            string candidateName = "";
                                            string originalAssetName = "";

                                            // The override sprite, when set, is what the Image
                                            // displays, so it takes precedence over the assigned
                                            // sprite.
                                            var sprite = comp.overrideSprite ?? comp.sprite;
                                            if (sprite != null)
                                            {
                                                targetTexture = sprite.texture;
                                                isSprite = true;
                                                originalAssetName = CheckCandidateTextureName(sprite.name);
                                                candidateName = originalAssetName;
                                            }
                                            else if (comp.mainTexture != null)
                                            {
                                                // Without a sprite, the Image's mainTexture is used
                                                // only if it is a Texture2D. Any other texture type
                                                // leaves targetTexture null, and the Image is
                                                // skipped.
                                                targetTexture = comp.mainTexture as Texture2D;
                                                if (targetTexture != null) candidateName = targetTexture.name;
                                            }

                                            if (targetTexture != null)
                                            {
                                                // The name is checked here on both paths. For a
                                                // sprite it was already checked once above, and if
                                                // this second check empties it, that first result is
                                                // restored.
                                                candidateName = CheckCandidateTextureName(candidateName);
                                                // Fall back to the sprite name if the candidate check failed
                                                if (string.IsNullOrEmpty(candidateName) && isSprite && !string.IsNullOrEmpty(originalAssetName))
                                                {
                                                    candidateName = originalAssetName;
                                                }

                                                int id = GetTextureId(targetTexture);
                                                
                                                if (isPerformingGC)
                                                {
                                                    lock(queueLock) { gc_seen_ids.Add(id); }
                                                }

                                                // 候補チェック後にキューイング
                                                if (bOnDumping || IsReplacementCandidate(candidateName))
                                                {
                                                    if (!IsTexturePendingOrProcessed(id))
                                                    {
                                                        var texInfo = new TextureInfo(targetTexture);
                                                // Only sprite-based Images record the component on
                                                // the entry. Both paths keep the checked name as
                                                // OriginalTextureName.
                                                if (isSprite) 
                                                {
                                                    texInfo.ImageComponent = comp;
                                                    texInfo.OriginalTextureName = candidateName;
                                                }
                                                else 
                                                {
                                                    texInfo.OriginalTextureName = candidateName;
                                                }
                                               
                                                        EnqueueIfNew(texInfo);
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }

                                // UGUIRawImage（Unity.UI.RawImage）の処理
                                if (rawImageType != null)
                                {
                                    try
                                    {
                                        // A RawImage shows a Texture of any type, which is queued
                                        // as is, and MaterialIndex -3 tags the entry as a RawImage
                                        // target.
                                        var images = currentTransform.GetComponents<RawImage>();
                                        if (images == null) continue;
                                        foreach (var comp in images)
                                        {
                                            if (comp != null)
                                            {
                                                var tex = comp.texture;
                                                if (tex != null)
                                                {
                                                    int id = GetTextureId(tex);
                                                    
                                                    // IL2CPP対応: lock中にIsReplacementCandidateを呼ばない
                                                    if (isPerformingGC)
                                                    {
                                                        lock(queueLock) { gc_seen_ids.Add(id); }
                                                    }

                                                    // 候補チェック後にキューイング
                                                    if (bOnDumping || IsReplacementCandidate(tex))
                                                    {
                                                        if (!IsTexturePendingOrProcessed(id))
                                                        {
                                                            EnqueueIfNew(new TextureInfo(tex)
                                                            {
                                                                RawImageComponent = comp,
                                                                MaterialIndex = -3
                                                            });
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { /* Ignore RawImage component access issues */ } 
                                }
                                
                                // Cubism (Live2D) Support
                                if (cubismRendererType != null && cubismGetMainTextureMethod != null)
                                {
                                    try
                                    {
                                        // The component type is a managed interop type, so
                                        // Il2CppType.From converts it to the runtime type object
                                        // that GetComponents needs.
                                        var components = currentTransform.GetComponents(Il2CppType.From(cubismRendererType));
                                        if (components == null) continue;

                                        foreach (var comp in components)
                                        {
                                            if (comp == null) continue;

                                            // The main texture is read through the reflected
                                            // mainTextureProperty; a value that is not a Texture2D
                                            // is skipped.
                                            var tex = mainTextureProperty.GetValue(comp) as Texture2D;
                                            if (tex != null)
                                            {
                                                int id = GetTextureId(tex);

                                                // IL2CPP対応: lock中にIsReplacementCandidateを呼ばない
                                                if (isPerformingGC)
                                                {
                                                    lock(queueLock) { gc_seen_ids.Add(id); }
                                                }

                                                // 候補チェック後にキューイング
                                                if (bOnDumping || IsReplacementCandidate(tex))
                                                {
                                                    if (!IsTexturePendingOrProcessed(id))
                                                    {
                                                        // The Cubism component is stored as the replacement
                                                        // target, so its MainTexture can be set directly.
                                                        var renderer = comp.GetComponent<Renderer>();
                                                        // The entry carries the Cubism component and the
                                                        // MainTexture property name, instead of a renderer
                                                        // and a material slot.
                                                        EnqueueIfNew(new TextureInfo(tex)
                                                        {
                                                            CubismRendererComponent = comp,
                                                            MaterialIndex = -6, // Cubism用に新規インデックスを割り当て
                                                            PropertyName = "MainTexture"
                                                        });
                                                    }
                                                }
                                            }
                                        }
                                    }
                                    catch { /* Ignore Cubism component access issues */ }
                                }


                                // ==============================================================================
                                // SkeletonGraphic (Spine 4.0+) Support - Material Detection
                                // ==============================================================================
                                if (skeletonGraphicType != null && skeletonGraphicMaterialProperty != null)
                                {
                                    try
                                    {
                                        // processedAny records whether any atlas material yielded
                                        // a texture; while it stays false, the single-texture
                                        // fallbacks below are tried.
                                        bool processedAny = false;

                                        // The Spine component types are converted to runtime type
                                        // objects. SkeletonGraphic components and, when that type
                                        // exists, the submesh graphic components are gathered so
                                        // the atlas walk covers both.
                                        var il2cppSkeletonGraphicType = Il2CppType.From(skeletonGraphicType);
                                        var skelDataProp = il2cppSkeletonGraphicType.GetProperty("SkeletonDataAsset", 
                                            Il2CppSystem.Reflection.BindingFlags.Instance | 
                                            Il2CppSystem.Reflection.BindingFlags.Public | 
                                            Il2CppSystem.Reflection.BindingFlags.NonPublic);

                                        Component[] graphics = currentTransform.GetComponents(il2cppSkeletonGraphicType);
                                       
                                        // SkeletonSubmesh (Mesh Attachment Support)
                                        Component[] submeshGraphics = null;
                                        if (skeletonSubmeshGraphicType != null)
                                        {
                                            var il2cppSubmeshType = Il2CppType.From(skeletonSubmeshGraphicType);
                                            submeshGraphics = currentTransform.GetComponents(il2cppSubmeshType);


                                            loader.log(BepInEx.Logging.LogLevel.Info, $"submeshGraphics {submeshGraphics.Length}");
                                            if (submeshGraphics != null && submeshGraphics.Length > 0)
                                            {
                                                // Concat builds a new array holding both kinds, so
                                                // both go through the atlas walk below.
                                                graphics = graphics.Concat(submeshGraphics).ToArray();
                                            }
                                        }

                                        if (graphics != null)
                                        {
                                            foreach (var comp in graphics)
                                            {
                                                if (comp == null) continue;

                                                try
                                                {
                                                    // SkeletonDataAsset -> AtlasAssets (materials)
                                                    if (skeletonDataAssetProperty != null)
                                                    {
                                                        // The cached reflection members only gate this path;
                                                        // the values themselves are read by name further in.
                                                        if (atlasAssetsField != null || atlasAssetsProp != null)
                                                        {
                                                            if(atlasMaterialsProperty != null){


                                                                loader.log(BepInEx.Logging.LogLevel.Info, $"currentTransform {currentTransform.name}  atlasAssetsField {(atlasAssetsField != null)} atlasAssetsProp {(atlasAssetsProp != null)}");

                                                                // The atlas walk goes from SkeletonDataAsset to its
                                                                // atlasAssets array, then to each atlas asset's
                                                                // materials array, then to each material's
                                                                // mainTexture. GetIl2CppProperty reads each member
                                                                // by name, and TryCast turns the results into arrays
                                                                // and materials.
                                                                var skelVal = GetIl2CppProperty(comp, skeletonGraphicType, "SkeletonDataAsset");

                                                                if (skelVal != null)
                                                                {
                                                                    var atlasAssets = GetIl2CppProperty(skelVal, skeletonDataAssetType, "atlasAssets");
                                                                    var atlasAssetsArray = atlasAssets?.TryCast<Il2CppSystem.Array>();
                                                                    if (atlasAssetsArray != null)
                                                                    {
                                                                        for (int a = 0; a < atlasAssetsArray.Length; a++)
                                                                        {
                                                                            var atlasAsset = atlasAssetsArray.GetValue(a);
                                                                            // Each atlas asset's own runtime type is used for
                                                                            // the member lookup, since the element type is not
                                                                            // known here.
                                                                            var atlasAssetsType = atlasAsset.GetIl2CppType();
                                                                            var materialsRaw = GetIl2CppProperty(atlasAsset, atlasAssetsType, "materials");
                                                                            if (materialsRaw != null)
                                                                            {
                                                                                var Materials = materialsRaw.TryCast<Il2CppSystem.Array>();
                                                                                
                                                                                for (int m = 0; m < Materials.Length; m++)
                                                                                {
                                                                                    // Entries that are not materials cast to null and
                                                                                    // are skipped by the check below.
                                                                                    var mat = Materials.GetValue(m)?.TryCast<UnityEngine.Material>();

                                                                                    loader.log(BepInEx.Logging.LogLevel.Info, $"     mat {mat?.name}");

                                                                                    if (mat != null && mat.mainTexture != null)
                                                                                    {
                                                                                        var tex = mat.mainTexture;
                                                                                        int id = GetTextureId(tex);
                                                                                        
                                                                                        // IL2CPP対応: lock中にIsReplacementCandidateを呼ばない
                                                                                        if (isPerformingGC)
                                                                                        {
                                                                                            lock(queueLock) { gc_seen_ids.Add(id); }
                                                                                        }

                                                                                        // 候補チェック後にキューイング
                                                                                        if (bOnDumping || IsReplacementCandidate(tex))
                                                                                        {
                                                                                            if (!IsTexturePendingOrProcessed(id))
                                                                                            {
                                                                                                EnqueueIfNew(new TextureInfo(tex)
                                                                                                {
                                                                                                    SkeletonGraphicComponent = comp,
                                                                                                    MaterialIndex = -1,
                                                                                                    PropertyName = "_MainTex"
                                                                                                });
                                                                                            }
                                                                                        }
                                                                                        // Set for any material with a main texture,
                                                                                        // candidate or not, so the fallbacks below are
                                                                                        // skipped once the atlas route has worked.
                                                                                        processedAny = true;
                                                                                    }
                                                                                }
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            // When the atlas route produced a texture, the rest
                                                            // of this component's handling is skipped.
                                                            if(processedAny) continue;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    loader.log(BepInEx.Logging.LogLevel.Warning, $"Error scanning SkeletonGraphic atlas for '{comp.name}': {ex}");
                                                }
                                                
                                                
                                                // Try overrideTexture / mainTexture (Best for stable runtime texture)
                                                try 
                                                {
                                                    // The fallbacks run in order: the override texture
                                                    // method, then the mainTexture property, then the
                                                    // material property. Each later step runs only if
                                                    // the earlier ones found nothing.
                                                    if (!processedAny && skeletonGraphicGetOverrideTexture != null
                                                        && skeletonGraphicType.IsInstanceOfType(comp))
                                                    {
                                                        // Invoked with no arguments; a null or non-Texture
                                                        // result falls through to the next step.
                                                        var texObj = skeletonGraphicGetOverrideTexture.Invoke(comp, new object[0]);
                                                        
                                                        if (texObj is UnityEngine.Texture texture && texture != null)
                                                        {
                                                            ProcessSpineTexture(texture, comp);
                                                            processedAny = true;
                                                        }
                                                    }
                                                    if (!processedAny && skeletonGraphicMainTextureProperty != null)
                                                    {
                                                        if (skeletonGraphicType.IsInstanceOfType(comp))
                                                        {
                                                            var texObj = skeletonGraphicMainTextureProperty.GetValue(comp, null);
                                                            if (texObj is UnityEngine.Texture texture && texture != null)
                                                            {
                                                                ProcessSpineTexture(texture, comp);
                                                                processedAny = true;
                                                            }
                                                        }
                                                    }

                                                    // Material Property (Fallback)
                                                    if (!processedAny && skeletonGraphicMaterialProperty != null)
                                                    {
                                                        var matObj = skeletonGraphicMaterialProperty.GetValue(comp, null);
                                                        if (matObj is Material mat && mat != null)
                                                        {
                                                            // The material goes through the same helper as
                                                            // renderer materials, with no renderer, slot -1, and
                                                            // the component passed along.
                                                            ProcessMaterialForScanner(mat, null, -1, comp); 
                                                        }
                                                    }
                                                }
                                                catch { }
                                            }
                                        }
                                        
                                        // Handle submesh graphics separately (usually don't have their own graphics array)
                                        if (submeshGraphics != null)
                                        {
                                            // Submesh graphics are also handled through their
                                            // CanvasRenderer, which reads the texture from the
                                            // material in slot 0.
                                            foreach (var comp in submeshGraphics)
                                            {
                                                // Submeshes are UnityEngine.UI.Graphic but not SkeletonGraphic
                                                // They reference the parent SkeletonGraphic's material/texture
                                                if (!processedAny && skeletonSubmeshGraphicType != null && skeletonSubmeshGraphicType.IsInstanceOfType(comp))
                                                {
                                                    var canvasRenderer = comp.GetComponent("CanvasRenderer");
                                                    if (canvasRenderer != null)
                                                    {
                                                        try
                                                        {
                                                            // GetMaterial(int) is looked up by reflection and
                                                            // called with index 0, the first material of the
                                                            // CanvasRenderer.
                                                            var getMaterialMethod = canvasRenderer.GetType().GetMethod("GetMaterial", new Type[] { typeof(int) });
                                                            if (getMaterialMethod != null)
                                                            {
                                                                var mat = getMaterialMethod.Invoke(canvasRenderer, new object[] { 0 }) as UnityEngine.Material;
                                                                if (mat != null)
                                                                {
                                                                    Texture2D albedo = null;

                                                                    // HasProperty guards GetTexture for shaders without
                                                                    // _MainTex. A texture that is not a Texture2D is
                                                                    // ignored.
                                                                    if (mat.HasProperty("_MainTex"))
                                                                    {
                                                                        var main = mat.GetTexture("_MainTex") as Texture2D;
                                                                        if (main != null) albedo = main;
                                                                    }

                                                                    if (albedo != null)
                                                                    {
                                                                        ProcessSpineTexture(albedo, comp);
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
                                    catch { }
                                }
                                
                                // Anima2D (SpriteMesh) Support
                                if (animaSpriteMeshInstanceType != null)
                                {
                                    try
                                    {
                                        // On the Anima2D path, the instance's cachedRenderer gives
                                        // the renderer, and the sprite of its spriteMesh gives the
                                        // texture.
                                        var il2cppAnima = Il2CppType.From(animaSpriteMeshInstanceType);
                                        var components = currentTransform.GetComponents(il2cppAnima);
                                        
                                        if (components != null)
                                        {
                                            foreach (var comp in components)
                                            {
                                                if (comp == null) continue;

                                                // 1. Get cachedRenderer (MeshRenderer)
                                                // GetComponents hands back base Component wrappers, so the
                                                // component is cast to its own type before reflection reads it.
                                                var typedComp = typeof(Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase).GetMethod("Cast").MakeGenericMethod(animaSpriteMeshInstanceType).Invoke(comp, null);
                                                // The cast result is the typed wrapper, whose
                                                // runtime type exposes the Anima2D properties that
                                                // the base Component wrapper lacks.
                                                var containerType = typedComp.GetType();
                                                var cachedRendererProp = containerType.GetProperty("cachedRenderer", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                var cachedRendererVal = cachedRendererProp.GetValue(typedComp, null);
                                                
                                                // The component is skipped when it has no cached
                                                // renderer; otherwise the renderer is stored on the
                                                // entry next to the Anima2D component.
                                                if (cachedRendererVal != null)
                                                {
                                                    var renderer = cachedRendererVal as Renderer;
                                                    
                                                    // 2. Get spriteMesh (SpriteMeshData)
                                                    var spriteMeshProp = animaSpriteMeshInstanceType.GetProperty("spriteMesh", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                    // spriteMesh is read from the typed wrapper, and the
                                                    // sprite is then read through the runtime type of
                                                    // the spriteMesh value.
                                                    if (spriteMeshProp != null)
                                                    {
                                                        var spriteMeshVal = spriteMeshProp.GetValue(typedComp, null);
                                                        if (spriteMeshVal != null)
                                                        {
                                                            // 3. Get sprite property from SpriteMeshData
                                                            var meshDataType = spriteMeshVal.GetType();
                                                            var spriteProp = meshDataType.GetProperty("sprite", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
                                                            if (spriteProp != null)
                                                            {
                                                                var spriteVal = spriteProp.GetValue(spriteMeshVal, null) as UnityEngine.Sprite;
                                                                if (spriteVal != null && spriteVal.texture != null)
                                                                {
                                                                    var tex = spriteVal.texture;
                                                                    int id = GetTextureId(tex);

                                                                    if (isPerformingGC)
                                                                    {
                                                                        lock(queueLock) { gc_seen_ids.Add(id); }
                                                                    }

                                                                    if (bOnDumping || IsReplacementCandidate(tex))
                                                                    {
                                                                        if (!IsTexturePendingOrProcessed(id))
                                                                        {
                                                                            // MaterialIndex 0 with _MainTex points at the first
                                                                            // material slot of the cached renderer.
                                                                            EnqueueIfNew(new TextureInfo(tex)
                                                                            {
                                                                                Renderer = renderer,
                                                                                Anima2DComponent = comp,
                                                                                MaterialIndex = 0, // Standard material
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
                                    }
                                    catch { } // Ignore Anima2D access issues
                                }
                                                
                                // Traverse Children
                                int childCount = currentTransform.childCount;
                                // Children are pushed after this node's components are handled, to
                                // be visited in later iterations or later calls, since the stack
                                // persists between calls.
                                for (int i = 0; i < childCount; i++)
                                {
                                    var child = currentTransform.GetChild(i);
                                    if (child != null)
                                    {
                                        transformStack.Push(child);
                                    }
                                }
                            }
                            while (transformStack.Count > 0 && DateTime.Now - start < LoopTimeLimit_ScanScene);
                        }
                        // The next interval check is scheduled after every pass through this
                        // branch. An unfinished scan does not wait for it, because of the
                        // in-progress condition that opens this branch.
                        next_check = DateTime.Now + check_span;
                    }
                }
            }
            catch (Exception ex)
            {
                // Logged at Info level and swallowed. A scan in progress stays flagged, so the
                // next call resumes the walk from whatever remains on the stack.
                loader.log(BepInEx.Logging.LogLevel.Info, $"DoMain Fatal Error: {ex}");
            }
        }
    }
}
