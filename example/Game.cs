// The example game: the host's part and no more. It builds each scene from
// GAME_DIR/scenes/<Scene>/<Kind>/<name>.png, starts BepInEx (the stand-in) on GAME_DIR, runs
// frames and reports what each object shows.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// Builds each scene from PNG folders, starts the chainloader and reports what every root
    /// object shows. Start must run before Frame or Show, because scenes are registered and
    /// plug-ins started there.
    /// </summary>
    public static class Game
    {
        /// <summary>
        /// BuildScene adds objects in this order, and AddObject switches on these same strings.
        /// Show recovers the kind from the object name, so a new kind must be kept in step in all
        /// three places.
        /// </summary>
        public static readonly string[] Kinds = { "MeshRenderer", "Image", "RawImage", "SpriteRenderer", "CanvasRenderer", "CubismRenderer", "SkeletonGraphic", "SpriteMeshInstance" };

        /// <summary>
        /// Holds the last toast text Frame printed, so a toast that stays up across frames is
        /// printed once.
        /// </summary>
        private static string shownToast = "";

        /// <summary>Registers the scenes, starts BepInEx and loads the first scene in name order.</summary>
        public static void Start(string gameDir)
        {
            // Ordinal ordering makes the first scene independent of the file system's listing
            // order. A missing scenes folder gives no scenes and no load.
            string[] sceneDirs = Directory.Exists(Path.Combine(gameDir, "scenes"))
                ? Directory.GetDirectories(Path.Combine(gameDir, "scenes")).OrderBy(d => d, StringComparer.Ordinal).ToArray()
                : new string[0];
            foreach (string sceneDir in sceneDirs)
            {
                // Registered as a factory, so the PNG files are read when the scene is loaded, not
                // here.
                Player.AddScene(Path.GetFileName(sceneDir), () => BuildScene(sceneDir));
            }
            // Plug-ins start after the scenes are registered and before the first load, so their
            // components already exist when the first scene is built.
            Chainloader.Start(gameDir);
            if (sceneDirs.Length > 0)
            {
                SceneManager.LoadScene(Path.GetFileName(sceneDirs[0]));
            }
        }

        private static void BuildScene(string sceneDir)
        {
            foreach (string kind in Kinds)
            {
                string kindDir = Path.Combine(sceneDir, kind);
                if (!Directory.Exists(kindDir)) continue;
                // Ordinal sorting fixes the order within one kind; for example, a.png is added
                // before b.png.
                foreach (string png in Directory.GetFiles(kindDir, "*.png").OrderBy(f => f, StringComparer.Ordinal))
                {
                    string name = Path.GetFileNameWithoutExtension(png);
                    // The file name without its extension names both the object and the texture:
                    // scenes/Main/Image/logo.png gives an object "Image-logo" showing a texture
                    // named "logo".
                    AddObject(kind, name, LoadTexture(name, File.ReadAllBytes(png)));
                }
            }
        }

        /// <summary>Game textures are loaded non-readable, as imported assets usually are.</summary>
        public static Texture2D LoadTexture(string name, byte[] png)
        {
            Texture2D texture = new Texture2D(2, 2) { name = name };
            // The true argument marks the texture non-readable after upload, so its pixels cannot
            // be read directly; ReadBack copies them through the GPU instead.
            texture.LoadImage(png, true);
            return texture;
        }

        /// <summary>A new object of the kind in the active scene, showing the texture.</summary>
        public static GameObject AddObject(string kind, string name, Texture2D texture)
        {
            // Show splits this name at its first '-' to get the kind back, so a kind must not
            // contain '-', though a name may.
            GameObject gameObject = new GameObject(kind + "-" + name);
            // A whole-texture sprite with a centred pivot is made for every kind, though only the
            // sprite-based cases use it.
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.name = name;
            switch (kind)
            {
                case "MeshRenderer":
                    Material material = new Material(Shader.Find("Standard")) { name = name };
                    material.mainTexture = texture;
                    gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
                    break;
                case "Image":
                    gameObject.AddComponent<Image>().sprite = sprite;
                    break;
                case "RawImage":
                    gameObject.AddComponent<RawImage>().texture = texture;
                    break;
                case "SpriteRenderer":
                    gameObject.AddComponent<SpriteRenderer>().sprite = sprite;
                    break;
                case "CanvasRenderer":
                    // A button: its Image is drawn through the CanvasRenderer.
                    gameObject.AddComponent<Image>().sprite = sprite;
                    gameObject.AddComponent<Selectable>();
                    break;
                // The game-side libraries are loaded when the first scene that uses them is built.
                case "CubismRenderer":
                    GameLibraries.AddCubismModel(gameObject, texture);
                    break;
                case "SkeletonGraphic":
                    GameLibraries.AddSkeletonGraphic(gameObject, texture);
                    break;
                case "SpriteMeshInstance":
                    GameLibraries.AddSpriteMeshInstance(gameObject, sprite);
                    break;
            }
            // An unknown kind gives an object with no components, which ShownTexture cannot
            // resolve, so Show reports it as (none).
            return gameObject;
        }

        /// <summary>Runs one frame and prints a toast when one shows.</summary>
        public static void Frame(TextWriter output)
        {
            Player.RunFrame();
            // Each label is trimmed and the results are joined; for example, " OK " and "Cancel"
            // give "OK | Cancel".
            string toast = string.Join(" | ", Player.ButtonLabels.Select(l => l.Trim()));
            // Only a changed, non-empty text is printed. Because an empty text is still stored, a
            // toast that disappears and returns is printed again.
            if (toast != shownToast && toast.Length > 0) output.WriteLine("[Toast] " + toast);
            shownToast = toast;
        }

        /// <summary>The texture an object shows: what its CanvasRenderer draws, its sprite, or its material's.</summary>
        public static Texture ShownTexture(GameObject gameObject)
        {
            // Checks run in this order, so a UI object reports what its CanvasRenderer draws
            // before any other component is considered.
            CanvasRenderer canvasRenderer = gameObject.GetComponent<CanvasRenderer>();
            if (canvasRenderer != null) return canvasRenderer.GetDrawnTexture();
            SpriteRenderer spriteRenderer = gameObject.GetComponent<SpriteRenderer>();
            if (spriteRenderer != null) return spriteRenderer.sprite?.texture;
            // The component is looked up by name, so GameLibraries is called only for objects that
            // have one.
            if (gameObject.transform.GetComponent("CubismRenderer") != null) return GameLibraries.CubismDrawnTexture(gameObject);
            Renderer renderer = gameObject.GetComponent<Renderer>();
            return renderer?.sharedMaterial?.mainTexture;
        }

        /// <summary>The shown pixels, read back through a render texture as a screenshot would.</summary>
        public static Texture2D ReadBack(Texture texture)
        {
            // The temporary has the texture's size and no depth buffer. Blitting into it works
            // even when the source is non-readable.
            RenderTexture rt = RenderTexture.GetTemporary(texture.width, texture.height, 0, RenderTextureFormat.Default, RenderTextureReadWrite.sRGB);
            Graphics.Blit(texture, rt);
            // The active render texture is saved and restored, so the global render target is
            // unchanged after ReadPixels.
            RenderTexture previous = RenderTexture.active;
            RenderTexture.active = rt;
            // The copy is a new readable texture owned by the caller; Show destroys it after
            // encoding.
            Texture2D copy = new Texture2D(texture.width, texture.height);
            copy.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
            return copy;
        }

        /// <summary>A line per object of the active scene; the shown pixels go to GAME_DIR/shown.</summary>
        public static List<string> Show(string gameDir)
        {
            List<string> lines = new List<string>();
            string shownDir = Path.Combine(gameDir, "shown");
            Directory.CreateDirectory(shownDir);
            foreach (GameObject gameObject in SceneManager.GetActiveScene().GetRootGameObjects())
            {
                // The kind is the text before the first '-'. A root object whose name lacks '-'
                // makes IndexOf return -1, and Substring then throws.
                string kind = gameObject.name.Substring(0, gameObject.name.IndexOf('-'));
                Texture texture = ShownTexture(gameObject);
                if (texture == null)
                {
                    lines.Add($"[Show] {gameObject.name} {kind} (none)");
                    continue;
                }
                Texture2D pixels = ReadBack(texture);
                File.WriteAllBytes(Path.Combine(shownDir, gameObject.name + ".png"), pixels.EncodeToPNG());
                // Only the pixel at (0,0) is reported, which in Texture2D coordinates is the
                // bottom-left corner.
                Color c = pixels.GetPixel(0, 0);
                lines.Add($"[Show] {gameObject.name} {kind} {texture.name} {texture.width}x{texture.height} RGBA {Byte(c.r)},{Byte(c.g)},{Byte(c.b)},{Byte(c.a)}");
                // Each readback copy is destroyed immediately, so repeated show commands do not
                // accumulate textures.
                UnityEngine.Object.DestroyImmediate(pixels);
            }
            return lines;
        }

        /// <summary>
        /// Converts a 0 to 1 channel to 0 to 255. For example, 0.5 gives 127.5, and Math.Round's
        /// to-even rule turns that into 128.
        /// </summary>
        private static int Byte(float value)
        {
            return (int)Math.Round(value * 255);
        }
    }
}
