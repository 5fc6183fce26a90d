// One test a job (PLAN.md jobs 1 to 9), through loader as the BepInEx stand-in starts it and the
// example game's frame loop, then the rules these jobs rest on. The same source tests both builds.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Example;
using UnityEngine;
using Xunit;
using static Texture_Replacer.Tests.GameFixture;

namespace Texture_Replacer.Tests
{
    [Collection("Game")]
    public class JobTests
    {
        private readonly GameFixture fx;

        public JobTests(GameFixture fixture)
        {
            fx = fixture;
        }

        /// <summary>The CRC32 that a dump gives a texture made from this PNG: that of the engine's PNG of its pixels.</summary>
        private static string DumpCrc(byte[] png)
        {
            Texture2D texture = new Texture2D(2, 2);
            texture.LoadImage(png);
            return Crc32(texture.EncodeToPNG()).ToString("x8");
        }

        private string ToastsAfter(Action action)
        {
            int mark = fx.Toasts.Length;
            action();
            return fx.Toasts.Substring(mark);
        }

        [Fact]
        public void Job01_StartIndexesModImagesMakesTheHiddenHostAndRefusesASecondInit()
        {
            string log = fx.Log;
            string firstIndex = log.Split('\n').First(l => l.Contains("Total replacement files:"));
            Assert.EndsWith("Total replacement files: 2", firstIndex.TrimEnd());
            Assert.Contains("Unique names: 2", log);
            Assert.Contains("Names requiring CRC32 check: 0", log);
            Assert.Contains("Select textures : 0", log);
            Assert.Contains("Press ALT-F11", log);

            MonoBehaviour host = Resources.FindObjectsOfTypeAll<MonoBehaviour>().Single(b => b.GetType().FullName == "Texture_Replacer.Texture_Replacer");
            Assert.Equal("Texture_Replacer", host.gameObject.name);
            Assert.Equal("DontDestroyOnLoad", host.gameObject.scene.name);
            Assert.True((host.gameObject.hideFlags & HideFlags.HideInHierarchy) != 0);

            MethodInfo init = host.GetType().GetMethod("Init");
            TargetInvocationException refused = Assert.Throws<TargetInvocationException>(() => init.Invoke(null, new object[] { null }));
            Assert.Equal("Texture_Replacer is already loaded.", refused.InnerException.Message);
        }

        [Fact]
        public void Job02_ARendererTextureShowsThePngOfItsName()
        {
            fx.Load("Job02");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-hero", Green)));
            Assert.Equal(8, fx.Shown("MeshRenderer-hero").Width);
        }

        [Fact]
        public void Job03_ACrcNamedPngReplacesOnlyTheTextureWithThatCrc()
        {
            fx.AddReplacement("knight_" + DumpCrc(Png(4, 4, Red)) + ".png", 8, Yellow);
            fx.Load("Job03");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-knight", Yellow)));
            // The blue knight's CRC is checked too, finds no file, and it keeps its own picture.
            Assert.True(fx.RunUntil(() => fx.Log.Contains("CRC32 mismatch for knight")));
            Assert.True(fx.Shows("RawImage-knight", Blue));
        }

        [Fact]
        public void Job04_UiImagesRawImagesSpritesAndCanvasRenderersShowTheReplacement()
        {
            fx.AddReplacement("elf.png", 8, Green);
            fx.Load("Job04");
            foreach (string shown in new[] { "Image-elf", "RawImage-elf", "SpriteRenderer-elf", "CanvasRenderer-elf" })
            {
                Assert.True(fx.RunUntil(() => fx.Shows(shown, Green)), shown);
            }
        }

        [Fact]
        public void Job05_AltF11DumpsEachSceneTextureOnceButNotExcludedNames()
        {
            fx.Load("Job05");
            fx.Frames(3);
            string dumpDir = Path.Combine(fx.GameDir, "BepInEx", "plugins", "ModImagesDump", "Job05");
            string hood = Path.Combine(dumpDir, "hood_" + DumpCrc(Png(4, 4, Blue)) + ".png");
            string cape = Path.Combine(dumpDir, "cape_" + DumpCrc(Png(4, 4, Yellow)) + ".png");
            string[] dumpedFirst = null;
            bool atlasSpritesDumped = false;
            string toasts = ToastsAfter(() =>
            {
                fx.Key(KeyCode.F11, alt: true);
                fx.RunUntil(() => fx.Toasts.Contains("Scene dumping completed. count: 1"));
                dumpedFirst = Directory.Exists(dumpDir) ? Directory.GetFiles(dumpDir) : new string[0];

                // A sprite set on an atlas page while dumping goes under the sprite's own name.
                Game.AddObject("SpriteRenderer", "hood", Game.LoadTexture("HoodAtlas", Png(4, 4, Blue)));
                Game.AddObject("Image", "cape", Game.LoadTexture("CapeAtlas", Png(4, 4, Yellow)));
                atlasSpritesDumped = fx.RunUntil(() => File.Exists(hood) && File.Exists(cape));
                fx.Key(KeyCode.F11, alt: true);
            });
            Assert.Contains("Scene dumping completed. count: 1", toasts);
            Assert.Contains("Dumping mode ON", toasts);
            Assert.Contains("Dumping mode OFF", toasts);
            Assert.True(atlasSpritesDumped, "atlas sprites are dumped under their names");

            // RenderTexture_1, UIAtlas, MainFont and CurveTexture are not dumped.
            string dumped = Assert.Single(dumpedFirst);
            Assert.Equal("goblin_" + Crc32(File.ReadAllBytes(dumped)).ToString("x8") + ".png", Path.GetFileName(dumped));
            Assert.Equal("goblin_" + DumpCrc(Png(4, 4, Red)) + ".png", Path.GetFileName(dumped));
        }

        [Fact]
        public void Job06_F12SwitchesToTheNextTextureSetAndWraps()
        {
            fx.AddReplacement(Path.Combine("select", "Day", "orc.png"), 8, Green);
            fx.AddReplacement(Path.Combine("select", "Night", "orc.png"), 8, Blue);
            fx.Load("Job06");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-orc", Green)), "the first set is active");
            fx.Frames(10);

            Assert.Contains("Change texture set to Night", ToastsAfter(() => fx.Key(KeyCode.F12)));
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-orc", Blue)));
            fx.Frames(10);

            Assert.Contains("Change texture set to Day", ToastsAfter(() => fx.Key(KeyCode.F12)));
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-orc", Green)));
        }

        [Fact]
        public void Job07_F11TogglesTheIntervalSceneScan()
        {
            fx.AddReplacement("rock.png", 8, Green);
            fx.Load("Job07");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-rock", Green)));
            if (ToastsAfter(() => fx.Key(KeyCode.F11)).Contains("Interval Scene Scan mode ON"))
            {
                Assert.Contains("Interval Scene Scan mode OFF", ToastsAfter(() => fx.Key(KeyCode.F11)));
            }
            // With the interval scan off, an object that appears later is not found.
            fx.RunUntil(() => false, 2.5);
            Game.AddObject("MeshRenderer", "rock2", Game.LoadTexture("rock", Png(4, 4, Red)));
            fx.RunUntil(() => false, 2.5);
            Assert.True(fx.Shows("MeshRenderer-rock2", Red));

            Assert.Contains("Interval Scene Scan mode ON", ToastsAfter(() => fx.Key(KeyCode.F11)));
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-rock2", Green)));
        }

        [Fact]
        public void Job08_AddedRemovedAndEditedPngsAreReloadedLive()
        {
            fx.Load("Job08");
            fx.RunUntil(() => false, 2.5);
            Assert.True(fx.Shows("MeshRenderer-imp", Red));

            fx.AddReplacement("imp.png", 8, Green);
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-imp", Green) && fx.Shows("Image-imp", Green) && fx.Shows("CanvasRenderer-imp", Green)), "an added PNG is applied");

            // A larger file, so the size changes and the watcher reports it. The button's replacement
            // is a texture of its own, reloaded in place; the others are loaded again.
            WritePng(Path.Combine(fx.ModImages, "imp.png"), 16, 16, Blue);
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-imp", Blue) && fx.Shows("Image-imp", Blue) && fx.Shows("CanvasRenderer-imp", Blue)), "an edited PNG is reloaded");

            int indexed = fx.Count("Total replacement files:");
            File.Move(Path.Combine(fx.ModImages, "imp.png"), Path.Combine(fx.ModImages, "imp_old.png"));
            Assert.True(fx.RunUntil(() => fx.Count("Total replacement files:") > indexed), "a renamed PNG rebuilds the index");
        }

        [Fact]
        public void Job09_ANewSceneIsScannedAndStaleCacheEntriesGo()
        {
            fx.Load("Job09a");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-ogre", Green)));
            int collected = fx.Count("GC Complete");

            fx.Load("Job09b");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-ogre", Green)));
            Assert.True(fx.RunUntil(() => fx.Count("GC Complete") > collected));

            // The same scene loaded again is a new scene too.
            collected = fx.Count("GC Complete");
            fx.Load("Job09b");
            Assert.True(fx.RunUntil(() => fx.Count("GC Complete") > collected), "the reloaded scene is scanned");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-ogre", Green)));
        }

        [Fact]
        public void Job10_Live2DModelsShowTheReplacementAndAreRefreshed()
        {
            fx.AddReplacement("hiyori.png", 8, Green);
            int refreshed = fx.Count("Invoked LateUpdate on CubismRenderController");
            fx.Load("Job10");
            Assert.True(fx.RunUntil(() => fx.Shows("CubismRenderer-hiyori", Green)));
            Assert.True(fx.RunUntil(() => fx.Count("Invoked LateUpdate on CubismRenderController") > refreshed));
        }

        [Fact]
        public void Job11_SpineSkeletonGraphicsShowTheReplacement()
        {
            fx.AddReplacement("spineboy.png", 8, Green);
            fx.Load("Job11");
            Assert.True(fx.RunUntil(() => fx.Shows("SkeletonGraphic-spineboy", Green)));
        }

        [Fact]
        public void Job12_Anima2DSpriteMeshesShowTheReplacement()
        {
            fx.AddReplacement("puppet.png", 8, Green);
            fx.Load("Job12");
            Assert.True(fx.RunUntil(() => fx.Shows("SpriteMeshInstance-puppet", Green)));
        }

#if IL2CPP
        [Fact]
        public void Il2Cpp_ALibraryMissingAtStartIsFoundOnALaterSceneChange()
        {
            fx.Load("Job10");
            Assert.True(fx.RunUntil(() => fx.Log.Contains("Live2D support initialized.")));
            string log = fx.Log;
            Assert.True(log.IndexOf("Live2D support initialized.") > log.IndexOf("Press ALT-F11"), "found after start");
            Assert.DoesNotContain("Successfully patched Live2D", log);
        }
#endif

        [Fact]
        public void APlainNamedPngWinsOverACrcNamedOne()
        {
            fx.AddReplacement("mage_" + DumpCrc(Png(4, 4, Red)) + ".png", 8, Yellow);
            fx.AddReplacement("mage.png", 8, Green);
            fx.Load("Rules");
            Assert.True(fx.RunUntil(() => fx.Shows("MeshRenderer-mage", Green)));
        }

        [Fact]
        public void F12IsRefusedWhileTexturesAreQueued()
        {
            fx.AddReplacement(Path.Combine("select", "Day", "lamp.png"), 8, Green);
            string toasts = ToastsAfter(() =>
            {
                // The scene's RawImage is queued as it loads, in the same frame as the key.
                UnityEngine.StandIn.Player.QueueKey(KeyCode.F12);
                fx.Load("RulesBusy");
            });
            Assert.Contains("Processing textures, please try again shortly.", toasts);
        }
    }
}
