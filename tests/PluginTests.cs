/*
 * Runs the plug-in end to end through its host. Each test first clears the BepInEx folder and
 * captures console output. It then starts the plug-in with optional config lines, loads prefabs
 * into a world, and checks the materials, pixels and log lines that result. Every test calls Start
 * before loading a world, and Start removes the previous start's patch, so only one patch acts in
 * each test. AssertPainted reads the first material of a prefab's first renderer and compares each
 * pixel with the configured colour times a per-pixel lift.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static Example.Program;

// The Harmony patch and the plug-in's static fields live for the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrightBlueDeer.Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Doubles as the Harmony owner id and the config file name; ConfigPath matches the stub's
        /// GUID-based path only if this equals the plug-in's GUID.
        /// </summary>
        private const string Id = "com.seltavel.brightbluedeer";
        private static readonly string ConfigPath = Path.Combine("BepInEx", "config", Id + ".cfg");

        /// <summary>
        /// The stub's ManualLogSource writes through Console, so every log assertion reads this
        /// writer.
        /// </summary>
        private readonly StringWriter log = new StringWriter();

        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts with an empty log and no
        /// config file on disk.
        /// </summary>
        public PluginTests()
        {
            Console.SetOut(log);
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }
        }

        // A game start: any settings lines are written to the file first. An earlier start's patch
        // is gone.
        private static void Start(params string[] settings)
        {
            // Removes only patches owned by Id, so repeated starts in one process do not stack
            // patches.
            new Harmony(Id).UnpatchAll(Id);
            // With no settings no file is written, and since the folder was deleted the plug-in
            // binds every default.
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath));
                // The plug-in must bind these keys under General, because the stub ConfigFile
                // matches section and key together.
                File.WriteAllLines(ConfigPath, new[] { "[General]" }.Concat(settings));
            }
            Program.Start();
        }

        // The example's prefabs, loaded into a world
        private static GameObject[] LoadExampleWorld()
        {
            GameObject[] prefabs = Prefabs();
            LoadWorld(prefabs);
            return prefabs;
        }

        private static GameObject Named(GameObject[] prefabs, string name)
        {
            return prefabs.Single(prefab => prefab.name == name);
        }

        private static Material MaterialOf(GameObject prefab)
        {
            // Renderer and material identity matter here: sharedMaterials returns a fresh array
            // but the same Material objects, so comparisons see replaced materials.
            return prefab.GetComponentsInChildren<Renderer>(true)[0].sharedMaterials[0];
        }

        // The example's fur shades, 0.35, 0.3, 0.2 and 0.5, lifted by the deer's floor: 0.55 + 0.9 × shade
        private static readonly float[] DeerLifts = { 0.865f, 0.82f, 0.73f, 1 };

        // Each pixel must be the colour times its lift, with its alpha kept.
        private static void AssertPainted(GameObject prefab, byte red, byte green, byte blue, float[] lifts)
        {
            // The cast throws if the painted material's texture is not a Texture2D.
            Color[] pixels = ((Texture2D)MaterialOf(prefab).mainTexture).GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                // For the default blue channel on the first pixel: 115 / 255 × 0.865 ≈ 0.3901,
                // within 1e-4.
                Assert.Equal(red / 255f * lifts[i], pixels[i].r, 1e-4f);
                Assert.Equal(green / 255f * lifts[i], pixels[i].g, 1e-4f);
                Assert.Equal(blue / 255f * lifts[i], pixels[i].b, 1e-4f);
                Assert.Equal(1, pixels[i].a, 1e-4f);
            }
        }

        [Fact]
        public void AFirstStartWritesEverySettingAndAnEditedValueIsKeptAndUsed()
        {
            // The filter keeps only key lines, dropping the section headers, blank lines and "## "
            // descriptions the stub writes, and the order of keys is checked too.
            Start();
            string[] lines = File.ReadAllLines(ConfigPath);
            Assert.Equal(new[]
            {
                "Enabled = True", "Color = 20, 115, 255", "BirdColor = 255, 200, 40", "BoarColor = 255, 105, 180",
                "BearColor = 60, 255, 60", "WolfColor = 64, 224, 208", "NeckColor = 160, 60, 255",
            }, lines.Where(line => line.Contains(" = ")));

            // A substring replace, which touches only the Color line because no other key holds
            // that value by default.
            File.WriteAllLines(ConfigPath, lines.Select(line => line.Replace("Color = 20, 115, 255", "Color = 255, 0, 0")));
            Start();
            AssertPainted(Named(LoadExampleWorld(), "Deer"), 255, 0, 0, DeerLifts);
        }

        [Fact]
        public void DisabledLogsItAndPaintsNothing()
        {
            // Lowercase "false" still parses, as the string-to-bool conversion ignores case.
            Start("Enabled = false");
            GameObject[] prefabs = Prefabs();
            Material[] before = prefabs.Select(MaterialOf).ToArray();
            LoadWorld(prefabs);
            Assert.Contains("Disabled in config", log.ToString());
            // Material has no Equals override here, so this checks that each renderer still holds
            // the very same material object.
            Assert.Equal(before, prefabs.Select(MaterialOf));
        }

        [Fact]
        public void TheDeerItsRagdollHideAndRugTakeTheColourLiftedByBrightness()
        {
            Start();
            GameObject[] prefabs = LoadExampleWorld();
            foreach (string name in new[] { "Deer", "deer_ragdoll", "DeerHide", "rug_deer" })
            {
                AssertPainted(Named(prefabs, name), 20, 115, 255, DeerLifts);
                Assert.Equal(Color.white, MaterialOf(Named(prefabs, name)).color);
            }
        }

        [Fact]
        public void OtherDeathEffectsParticlesAndMaterialsWithoutATextureKeepTheirLook()
        {
            Start();
            // The blood effect is never passed to LoadWorld and is reachable only through the
            // deer's death effects.
            GameObject blood = Prefab("vfx_deer_death", Fur("blood")), deer = Prefab("Deer", Fur("deer"));
            deer.AddComponent<Character>().m_deathEffects.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = blood },
            };
            GameObject hide = Prefab("DeerHide", Fur("hide"), true);
            // This shader declares no properties, so HasProperty is false for every name.
            GameObject rug = Prefab("rug_deer", new Material(new Shader("Custom/Plain")));
            GameObject[] untouched = { blood, hide, rug };
            Material[] before = untouched.Select(MaterialOf).ToArray();
            LoadWorld(deer, hide, rug);
            Assert.Equal(before, untouched.Select(MaterialOf));
        }

        [Fact]
        public void TheCrowTakesBirdColorWithItsOwnFloorAndAGameWithoutItListsItsBirds()
        {
            Start("BirdColor = 10, 20, 30");
            // The crow's floor of 0.9 lifts every shade to 1.
            AssertPainted(Named(LoadExampleWorld(), "Crow"), 10, 20, 30, new float[] { 1, 1, 1, 1 });

            GameObject gull = Prefab("Seagull", Fur("gull"));
            gull.AddComponent<RandomFlyingBird>();
            LoadWorld(Prefab("Deer", Fur("deer")), gull, Prefab("Boar", Fur("boar")));
            // Console.WriteLine ends the message with a newline, so matching it proves Seagull is
            // the only bird listed and the boar and deer are not.
            Assert.Contains("No Crow prefab found. Birds in the game: Seagull" + Environment.NewLine, log.ToString());
        }

        [Fact]
        public void BoarsBearsWolvesAndNecksTakeTheirOwnColours()
        {
            Start("BoarColor = 1, 2, 3", "BearColor = 4, 5, 6", "WolfColor = 7, 8, 9", "NeckColor = 10, 11, 12");
            GameObject[] prefabs = LoadExampleWorld();
            string[] names =
            {
                "Boar", "Boar_piggy", "LeatherScraps", "Bjorn", "Unbjorn", "BjornHide", "rug_bjorn",
                "Wolf", "Wolf_cub", "WolfPelt", "rug_wolf", "Neck", "NeckTail",
            };
            // The red component of each name's expected colour; green and blue are red + 1 and red
            // + 2, matching the settings above, such as 4, 5, 6 for the bear group.
            byte[] reds = { 1, 1, 1, 4, 4, 4, 4, 7, 7, 7, 7, 10, 10 };
            for (int i = 0; i < names.Length; i++)
            {
                AssertPainted(Named(prefabs, names[i]), reds[i], (byte)(reds[i] + 1), (byte)(reds[i] + 2), DeerLifts);
            }
        }

        [Fact]
        public void AColourThatDoesNotParseWarnsAndTheDefaultIsUsed()
        {
            Start("Color = blue");
            AssertPainted(Named(LoadExampleWorld(), "Deer"), 20, 115, 255, DeerLifts);
            // The warning quotes the rejected text and names the default that is used instead.
            Assert.Contains("Color \"blue\" is not red, green, blue from 0 to 255. Using 20, 115, 255", log.ToString());
        }

        [Fact]
        public void ASecondWorldRepaintsNothingAndASharedMaterialGetsOneCopy()
        {
            Start();
            GameObject[] prefabs = LoadExampleWorld();
            Material[] painted = prefabs.Select(MaterialOf).ToArray();
            LoadWorld(prefabs);
            // The second load must leave every renderer on the material the first load gave it.
            Assert.Equal(painted, prefabs.Select(MaterialOf));
            // After painting, both wolves point at one material object, not a copy each.
            Assert.Same(MaterialOf(Named(prefabs, "Wolf")), MaterialOf(Named(prefabs, "Wolf_cub")));
        }

        [Fact]
        public void WithoutADeerPrefabItWarnsAndPaintsNothing()
        {
            Start();
            // Without a Deer, no prefab is painted, not even boars, bears or wolves.
            GameObject[] prefabs = Prefabs().Where(prefab => prefab.name != "Deer").ToArray();
            Material[] before = prefabs.Select(MaterialOf).ToArray();
            LoadWorld(prefabs);
            Assert.Contains("No Deer prefab found", log.ToString());
            Assert.Equal(before, prefabs.Select(MaterialOf));
        }

        [Fact]
        public void TryParseReadsThreeWholeNumbersFrom0To255()
        {
            byte red, green, blue;
            // Spaces after the commas are accepted.
            Assert.True(ColorSetting.TryParse("20, 115, 255", out red, out green, out blue));
            Assert.Equal(new byte[] { 20, 115, 255 }, new[] { red, green, blue });
            // Empty text, too few numbers and a value over 255 all fail.
            Assert.False(ColorSetting.TryParse("", out red, out green, out blue));
            Assert.False(ColorSetting.TryParse("1,2", out red, out green, out blue));
            Assert.False(ColorSetting.TryParse("300,0,0", out red, out green, out blue));
        }
    }
}
