/*
 * Handles the plugin's hotkeys and its on-screen toast on each GUI event, and offers a helper that
 * forces a Live2D Cubism renderer to redraw. Alt+F11 toggles dumping mode, destroys created
 * textures and clears all replacement and dump tracking, then reloads the active scene when
 * turning off or requests a scene scan when turning on. Plain F11 toggles interval scanning, and
 * F12 cycles the selected texture set unless work is still queued. When bUseCoroutine is false,
 * OnGUI also drives DoMain.
 */
using BepInEx;
using UnityEngine;
using HarmonyLib;
using System.Reflection;
using System.Security.Cryptography;
using System;
using BepInEx.Logging;
using System.Linq.Expressions;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Runtime;
using Il2CppInterop.Runtime.Injection;
using System.Threading.Channels;

namespace Texture_Replacer
{
    public partial class Texture_Replacer : MonoBehaviour
    {
        /// <summary>
        /// Tries up to three refresh routes in order: the parent CubismRenderController's
        /// LateUpdate through Il2Cpp reflection, which returns early if it runs, then the
        /// renderer's own LateUpdate through managed reflection, then an enable/disable toggle.
        /// </summary>
        private void ForceCubismRefresh(MonoBehaviour cubismRenderer)
        {
            if (cubismRenderer == null) return;

            try
            {
                // 親オブジェクトからCubismRenderControllerを試行
                Type cubismRenderControllerType = AccessTools.TypeByName("Live2D.Cubism.Rendering.CubismRenderController");
                if (cubismRenderControllerType != null)
                {
                    // GetComponentInParent and the method lookup both need the Il2Cpp type, so the
                    // managed interop type is converted first.
                    var il2cppType = Il2CppType.From(cubismRenderControllerType);
                    Component controller = cubismRenderer.GetComponentInParent(il2cppType);
                    if (controller != null)
                    {
                        // LateUpdateを直接呼び出し
                        // The controller comes back as a base Component wrapper, so the method is
                        // looked up on the controller's Il2Cpp type.
                        var controllerLateUpdate = il2cppType.GetMethod("LateUpdate", Il2CppSystem.Reflection.BindingFlags.NonPublic | Il2CppSystem.Reflection.BindingFlags.Instance);
                        if (controllerLateUpdate != null)
                        {
                            controllerLateUpdate.Invoke(controller, null);
                            loader.log(LogLevel.Debug, $"Invoked LateUpdate on CubismRenderController for model '{controller.name}'.");
                            // Returning here skips both renderer-level fallbacks, so only the
                            // controller's update runs.
                            return;
                        }
                    }
                }

                // CubismRendererのLateUpdateを直接呼び出し
                MethodInfo internalLateUpdate = cubismRenderer.GetType().GetMethod("LateUpdate", BindingFlags.NonPublic | BindingFlags.Instance);
                if (internalLateUpdate != null)
                {
                    internalLateUpdate.Invoke(cubismRenderer, null);
                    loader.log(LogLevel.Debug, $"Invoked LateUpdate on CubismRenderer: {cubismRenderer.name}");
                }

                // 次善の策として、CubismRenderer自体を無効化・有効化
                if (cubismRenderer.gameObject.activeInHierarchy)
                {
                    cubismRenderer.enabled = false;
                    cubismRenderer.enabled = true;
                    loader.log(LogLevel.Debug, $"Toggled CubismRenderer enabled state: {cubismRenderer.name}");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged at debug level and swallowed, so a refresh error never
                // reaches the caller.
                loader.log(LogLevel.Debug, $"Failed to force refresh CubismRenderer '{cubismRenderer.name}': {ex.Message}");
            }
        }


        public void OnGUI()
        {
            Event e = Event.current;
            if (e.type == EventType.KeyDown)
            {
                if (e.keyCode == KeyCode.F11)
                {
                    if (e.alt)
                    {
                        //dumping mode
                        bOnDumping = !bOnDumping;

                        // Cleanup new textures when toggling the mode
                        foreach (var kvp in originalToNewTextureMap)
                        {
                            // Entries whose texture has the key as its own instance ID are left
                            // alone, so only textures distinct from their key are destroyed.
                            if (kvp.Value != null && kvp.Key != kvp.Value.GetInstanceID())
                            {
                                UnityEngine.Object.DestroyImmediate(kvp.Value);
                            }
                        }

                        // Cleared after the loop, because changing the dictionary during foreach
                        // would throw.
                        originalToNewTextureMap.Clear();
                        replaced_texture_names.Clear();
                        replaced_instance_ids.Clear();
                        new_texture_ids.Clear();
                        original_to_new_id_map.Clear();
                        original_crc32_cache.Clear();

                        toast_txt = $"Dumping mode {(bOnDumping ? "ON" : "OFF")}";
                        dtStartToast = DateTime.Now;

                        dumped_instance_ids.Clear();
                        dumped_count = 0; // dumped_countもリセット

                        if (!bOnDumping)
                        {
                            // The scene is reloaded by name through a static method, invoked with
                            // a null target and the name as its only argument; it is skipped if
                            // the method or the name is missing.
                            if (loadSceneMethod != null)
                            {
                                // 現在のシーン名を取得して、そのシーンを再ロード
                                string currentSceneName = GetActiveSceneName();
                                if (!string.IsNullOrEmpty(currentSceneName))
                                {
                                    loader.log(LogLevel.Debug, $"Reloading scene: {currentSceneName}");
                                    loadSceneMethod.Invoke(null, new object[] { currentSceneName });
                                }
                            }
                        }
                        else
                        {
                            request_sceneScan(true);
                        }
                    }
                    else if (!e.shift && !e.control)
                    {
                        // Reached only for F11 without Alt, Shift or Ctrl; other modifier
                        // combinations do nothing.
                        bInterval_SceneScan = !bInterval_SceneScan;

                        toast_txt = $"Interval Scene Scan mode {(bInterval_SceneScan ? "ON" : "OFF")}";
                        dtStartToast = DateTime.Now;
                    }
                }
                else if (select_textures_index > -1 && e.keyCode == KeyCode.F12)
                {
                    // While any queue still holds work, switching sets is refused; the toast is
                    // still shown because its start time is set below.
                    if (pendingProcessingQueue.Count > 0 ||mainThreadActions.Count > 0 || backgroundActions.Count > 0 || processingCrcCalculation.Count > 0)
                    {
                        toast_txt = $"Processing textures, please try again shortly.";
                    }
                    else
                    {
                        // Wraps around: with 3 sets, index 2 becomes 0 and index 0 becomes 1.
                        select_textures_index = select_textures_index < select_textures.Count - 1 ? ++select_textures_index : 0;

                        ChangeTextures(select_textures_index);

                        toast_txt = $"Change texture set to {select_textures[select_textures_index].SelectName}";
                    }

                    dtStartToast = DateTime.Now;
                }
            }

            if (dtStartToast != null)
            {
                try
                {
                    // Draws the toast as a full-width button 10 px from the top-left corner.
                    GUI.Button(new Rect(10, 10, Screen.width - 20f, 20f), "\n" + toast_txt + "\n");

                    // Subtraction with a nullable gives a nullable span; once it exceeds 2 seconds
                    // the toast time is cleared, which hides the toast on later calls.
                    TimeSpan? ts = DateTime.Now - dtStartToast;
                    TimeSpan tsDur = new TimeSpan(0, 0, 2);
                    if (ts > tsDur)
                    {
                        dtStartToast = default(DateTime?);
                    }
                }
                catch (Exception)
                {
                    // Any drawing error also hides the toast, so it is not retried on every event.
                    dtStartToast = default(DateTime?);
                }
            }

            if (!bUseCoroutine)
            {
                // Unity can call OnGUI more than once per frame, so DoMain runs once per call
                // rather than once per frame.
                DoMain();
            }
        }
    }
}
