// One game per test run: the plug-in refuses a second Init and Harmony patches are process-wide.
// The fixture writes the scenes and two replacement PNGs into a temporary game folder, installs
// the built plug-in into its BepInEx/plugins and starts the example game there.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.StandIn;
using Xunit;

namespace Texture_Replacer.Tests
{
    [CollectionDefinition("Game")]
    public class GameCollection : ICollectionFixture<GameFixture>
    {
    }

    public sealed class GameFixture : IDisposable
    {
        public static readonly byte[] Red = { 255, 0, 0, 255 };
        public static readonly byte[] Green = { 0, 255, 0, 255 };
        public static readonly byte[] Blue = { 0, 0, 255, 255 };
        public static readonly byte[] Yellow = { 255, 255, 0, 255 };

        private readonly StringWriter toasts = new StringWriter();

        public string GameDir { get; } = Path.Combine(Path.GetTempPath(), "texture_replacer_" + Guid.NewGuid().ToString("N"));

        public string ModImages
        {
            get { return Path.Combine(GameDir, "BepInEx", "plugins", "ModImages"); }
        }

        public GameFixture()
        {
#if IL2CPP
            // The game-side libraries come with a later scene: 002 looks them up again on a scene change.
            Scene("Boot", "MeshRenderer", "boot", Red);
#else
            // 001 looks the game-side libraries up once, at start: the first scene brings them in.
            foreach (string kind in new[] { "CubismRenderer", "SkeletonGraphic", "SpriteMeshInstance" }) Scene("Boot", kind, "boot", Red);
#endif
            Scene("Job02", "MeshRenderer", "hero", Red);
            Scene("Job03", "MeshRenderer", "knight", Red);
            Scene("Job03", "RawImage", "knight", Blue);
            Scene("Rules", "MeshRenderer", "mage", Red);
            Scene("RulesBusy", "RawImage", "lamp", Red);
            foreach (string kind in new[] { "Image", "RawImage", "SpriteRenderer", "CanvasRenderer" }) Scene("Job04", kind, "elf", Red);
            Scene("Job05", "MeshRenderer", "goblin", Red);
            Scene("Job05", "MeshRenderer", "UIAtlas", Red);
            Scene("Job05", "RawImage", "MainFont", Red);
            Scene("Job05", "MeshRenderer", "CurveTexture", Red);
            Scene("Job05", "MeshRenderer", "RenderTexture_1", Red);
            Scene("Job06", "MeshRenderer", "orc", Red);
            Scene("Job07", "MeshRenderer", "rock", Red);
            Scene("Job08", "MeshRenderer", "imp", Red);
            Scene("Job08", "Image", "imp", Red);
            Scene("Job08", "CanvasRenderer", "imp", Red);
            Scene("Job09a", "MeshRenderer", "ogre", Red);
            Scene("Job09b", "MeshRenderer", "ogre", Blue);
            Scene("Job10", "CubismRenderer", "hiyori", Red);
            Scene("Job11", "SkeletonGraphic", "spineboy", Red);
            Scene("Job12", "SpriteMeshInstance", "puppet", Red);
            WritePng(Path.Combine(ModImages, "hero.png"), 8, 8, Green);
            WritePng(Path.Combine(ModImages, "monsters", "ogre.png"), 8, 8, Green);

            string plugins = Path.Combine(GameDir, "BepInEx", "plugins");
            File.Copy(Path.Combine(AppContext.BaseDirectory, "plugin", "Texture_Replacer.dll"), Path.Combine(plugins, "Texture_Replacer.dll"));
            // The Debug setting on, so the log tells each step.
            Directory.CreateDirectory(Path.Combine(GameDir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(GameDir, "BepInEx", "config", "com.zenleza.Texture_Replacer.cfg"), "[General]\nDebug = true\n");
            Game.Start(GameDir);
            Frames(2);
        }

        public void Dispose()
        {
            try
            {
                Directory.Delete(GameDir, true);
            }
            catch (IOException)
            {
            }
        }

        private void Scene(string scene, string kind, string name, byte[] rgba)
        {
            WritePng(Path.Combine(GameDir, "scenes", scene, kind, name + ".png"), 4, 4, rgba);
        }

        /// <summary>A one-colour PNG.</summary>
        public static byte[] Png(int width, int height, byte[] rgba)
        {
            MemoryStream idat = new MemoryStream();
            using (ZLibStream zlib = new ZLibStream(idat, CompressionLevel.Optimal, true))
            {
                for (int y = 0; y < height; y++)
                {
                    zlib.WriteByte(0);
                    for (int x = 0; x < width; x++) zlib.Write(rgba, 0, 4);
                }
            }
            MemoryStream png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            byte[] header = new byte[13];
            BigEndian((uint)width).CopyTo(header, 0);
            BigEndian((uint)height).CopyTo(header, 4);
            header[8] = 8;
            header[9] = 6;
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", idat.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        public static void WritePng(string path, int width, int height, byte[] rgba)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, Png(width, height, rgba));
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            byte[] typed = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            png.Write(BigEndian((uint)data.Length), 0, 4);
            png.Write(typed, 0, typed.Length);
            png.Write(BigEndian(Crc32(typed)), 0, 4);
        }

        private static byte[] BigEndian(uint value)
        {
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }

        /// <summary>CRC-32 as PNG chunks and the plug-in's file names use it.</summary>
        public static uint Crc32(byte[] bytes)
        {
            uint crc = 0xffffffff;
            foreach (byte b in bytes)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
            }
            return ~crc;
        }

        public void Frames(int count)
        {
            for (int i = 0; i < count; i++)
            {
                Game.Frame(toasts);
                Thread.Sleep(5);
            }
        }

        /// <summary>Runs frames until the condition holds; false after the timeout.</summary>
        public bool RunUntil(Func<bool> condition, double seconds = 15)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (DateTime.Now < end)
            {
                Frames(1);
                if (condition()) return true;
            }
            return false;
        }

        public void Load(string scene)
        {
            SceneManager.LoadScene(scene);
            Frames(1);
        }

        public void Key(KeyCode key, bool alt = false)
        {
            Player.QueueKey(key, alt);
            Frames(1);
        }

        public string Toasts
        {
            get { return toasts.ToString(); }
        }

        public string Log
        {
            get
            {
                using (FileStream stream = new FileStream(Path.Combine(GameDir, "BepInEx", "LogOutput.log"), FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                using (StreamReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        public int Count(string text)
        {
            string log = Log;
            int count = 0;
            for (int i = log.IndexOf(text, StringComparison.Ordinal); i >= 0; i = log.IndexOf(text, i + 1, StringComparison.Ordinal)) count++;
            return count;
        }

        /// <summary>Writes a replacement PNG and waits until the plug-in has re-indexed ModImages.</summary>
        public void AddReplacement(string relativePath, int size, byte[] rgba)
        {
            int indexed = Count("Total replacement files:");
            string path = Path.Combine(ModImages, relativePath);
            if (!Directory.Exists(Path.GetDirectoryName(path)))
            {
                // The watcher takes up a new folder a moment after it appears.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                Thread.Sleep(500);
            }
            WritePng(path, size, size, rgba);
            Assert.True(RunUntil(() => Count("Total replacement files:") > indexed), "ModImages was not re-indexed");
        }

        public GameObject Object(string name)
        {
            return SceneManager.GetActiveScene().GetRootGameObjects().First(g => g.name == name);
        }

        /// <summary>RGBA of pixel (0,0) of what the object shows, and the shown texture's width.</summary>
        public (byte[] Rgba, int Width) Shown(string objectName)
        {
            UnityEngine.Texture texture = Game.ShownTexture(Object(objectName));
            Texture2D pixels = Game.ReadBack(texture);
            Color c = pixels.GetPixel(0, 0);
            return (new[] { (byte)Math.Round(c.r * 255), (byte)Math.Round(c.g * 255), (byte)Math.Round(c.b * 255), (byte)Math.Round(c.a * 255) }, texture.width);
        }

        public bool Shows(string objectName, byte[] rgba)
        {
            return Shown(objectName).Rgba.SequenceEqual(rgba);
        }
    }
}
