/*
 * Recolours several creature prefabs, their ragdolls and some related item and rug prefabs by
 * giving their renderers material copies with tinted diffuse textures. Awake reads the colour
 * settings, parses the deer and crow colours, and applies the Harmony postfix on ZNetScene.Awake
 * only when the plugin is enabled. The postfix finds prefabs by name and passes them through
 * PaintCreature or PaintIfFound to Paint, which swaps each renderer's shared materials for copies
 * made by Painted and PaintedTexture. The static PaintedMaterials cache maps each original
 * material to its painted copy, and later scene awakes reuse those copies.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace BrightBlueDeer
{
    /// <summary>
    /// The colour settings
    /// </summary>
    public static class ColorSetting
    {
        /// <summary>
        /// Reads a colour written as red, green, blue, each from 0 to 255
        /// </summary>
        public static bool TryParse(string text, out byte red, out byte green, out byte blue)
        {
            // Out values must be set on every path. When parsing stops early, any components
            // already read keep their values, so callers must check the result rather than the
            // bytes.
            red = green = blue = 0;
            // A null setting becomes an empty string, which splits into one part and so fails the
            // count check below.
            string[] parts = (text ?? "").Split(',');

            // Trim allows spaces as in "20, 115, 255", and byte.TryParse rejects anything outside
            // 0 to 255, so "300, 0, 0" fails.
            return parts.Length == 3
                && byte.TryParse(parts[0].Trim(), out red)
                && byte.TryParse(parts[1].Trim(), out green)
                && byte.TryParse(parts[2].Trim(), out blue);
        }
    }

    [BepInPlugin("com.seltavel.brightbluedeer", "Bright Blue Deer", "1.0.2")]
    public class BrightBlueDeerPlugin : BaseUnityPlugin
    {
        private const string DeerPrefab = "Deer";
        private const string HidePrefab = "DeerHide";
        private const string RugPrefab = "rug_deer";
        private const string CrowPrefab = "Crow";

        /// <summary>
        /// These floors and the gain feed the lift formula in PaintedTexture. For a deer, a black
        /// pixel gets lift 0.55, and a pixel whose brightest channel is 0.5 gets 0.55 + 0.45 = 1.0.
        /// </summary>
        private const float DeerMinBrightness = 0.55f;
        /// <summary>
        /// With a floor of 0.9, any crow pixel whose brightest channel reaches about 0.11 is lifted
        /// to the full colour.
        /// </summary>
        private const float CrowMinBrightness = 0.9f;
        private const float BrightnessGain = 0.9f;
        /// <summary>
        /// The defaults also serve as ParseColor fallbacks, so they must be parseable.
        /// </summary>
        private const string DefaultColor = "20, 115, 255";
        private const string DefaultCrowColor = "255, 200, 40";

        // Creatures with a colour of their own, and the items and rugs that take that colour too.
        private class Animal
        {
            public readonly string Setting;
            public readonly string Title;
            public readonly string DefaultColor;
            /// <summary>
            /// Prefabs are painted as creatures along with their ragdolls. Extras are painted as
            /// plain prefabs in the animal's colour.
            /// </summary>
            public readonly string[] Prefabs;
            /// <summary>
            /// This is bound in Awake before the patch is applied, so it is set whenever
            /// PaintPrefabs runs.
            /// </summary>
            public ConfigEntry<string> Color;
            /// <summary>
            /// It is empty by default so that the Extras loop in PaintPrefabs does nothing for
            /// animals without extras.
            /// </summary>
            public string[] Extras = new string[0];

            public Animal(string setting, string title, string defaultColor, params string[] prefabs)
            {
                Setting = setting;
                Title = title;
                DefaultColor = defaultColor;
                Prefabs = prefabs;
            }
        }

        /// <summary>
        /// Each entry gets its own config key in Awake, and all extras use the deer brightness
        /// floor.
        /// </summary>
        private static readonly Animal[] Animals = new[]
        {
            new Animal("BoarColor", "Boar", "255, 105, 180", "Boar", "Boar_piggy")
            {
                Extras = new[] { "LeatherScraps" },
            },
            new Animal("BearColor", "Bear", "60, 255, 60", "Bjorn", "Unbjorn")
            {
                Extras = new[] { "BjornHide", "rug_bjorn" },
            },
            new Animal("WolfColor", "Wolf", "64, 224, 208", "Wolf", "Wolf_cub")
            {
                Extras = new[] { "WolfPelt", "rug_wolf" },
            },
            new Animal("NeckColor", "Neck", "160, 60, 255", "Neck")
            {
                Extras = new[] { "NeckTail" },
            },
        };

        /// <summary>
        /// This is assigned first in Awake because the static patch methods and ParseColor log
        /// through it.
        /// </summary>
        private static ManualLogSource log;
        /// <summary>
        /// These are set only when the plugin is enabled, which is also the only case in which the
        /// patch that reads them is applied.
        /// </summary>
        private static Color deerColor, crowColor;

        // One recoloured copy of each surface is remembered, so that painting every
        // ZNetScene.Awake() - one is made for each world - does not keep painting the already painted
        // materials.
        private static readonly Dictionary<Material, Material> PaintedMaterials = new Dictionary<Material, Material>();

        private void Awake()
        {
            // This must come before ParseColor, which can log a warning.
            log = Logger;

            ConfigEntry<bool> enabled = Config.Bind(
                "General", "Enabled", true,
                "Paint deer, deer hides, the deer rug, crows, boars, bears, wolves and necks. "
                + "Takes effect the next time the game starts."
            );

            ConfigEntry<string> color = Config.Bind(
                "General", "Color", DefaultColor,
                "Deer colour as red, green, blue, each from 0 to 255. Takes effect the next time the game starts."
            );

            ConfigEntry<string> birdColor = Config.Bind(
                "General", "BirdColor", DefaultCrowColor,
                "Crow colour as red, green, blue, each from 0 to 255. Takes effect the next time the game starts."
            );

            // Every animal key is bound even when the plugin is disabled, so the config file lists
            // them all.
            foreach (Animal animal in Animals)
            {
                animal.Color = Config.Bind(
                    "General", animal.Setting, animal.DefaultColor,
                    animal.Title + " colour as red, green, blue, each from 0 to 255. Takes effect the next time the game starts."
                );
            }

            // Returning before PatchAll means no painting happens at all.
            if (!enabled.Value)
            {
                log.LogInfo("Disabled in config");
                return;
            }

            // Deer and crow colours are parsed once here, while animal colours are parsed again at
            // each postfix.
            deerColor = ParseColor(color.Value, DefaultColor);
            crowColor = ParseColor(birdColor.Value, DefaultCrowColor);

            var harmony = new Harmony("com.seltavel.brightbluedeer");
            // PatchAll on this type applies the attribute-marked PaintPrefabs postfix.
            harmony.PatchAll(typeof(BrightBlueDeerPlugin));
        }

        private static Color ParseColor(string text, string fallback)
        {
            byte red, green, blue;
            // Every caller passes one of the constant defaults as the fallback, so the second
            // parse succeeds and its result is not checked.
            if (!ColorSetting.TryParse(text, out red, out green, out blue))
            {
                log.LogWarning("Color \"" + text + "\" is not red, green, blue from 0 to 255. Using " + fallback);
                ColorSetting.TryParse(fallback, out red, out green, out blue);
            }

            // The byte colour converts to a 0 to 1 Color with full alpha. For example, 20, 115,
            // 255 becomes about 0.08, 0.45, 1.0.
            return new Color32(red, green, blue, 255);
        }

        // The prefabs are painted by recolouring copies of their own diffuse textures here,
        // when the prefabs are registered.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static void PaintPrefabs(ZNetScene __instance)
        {
            GameObject deer = __instance.GetPrefab(DeerPrefab);
            // A missing deer prefab stops the whole pass, so crows and the other animals are
            // skipped too.
            if (deer == null)
            {
                log.LogWarning("No Deer prefab found");
                return;
            }

            PaintCreature(deer, deerColor);
            PaintIfFound(__instance, HidePrefab, deerColor, DeerMinBrightness);
            PaintIfFound(__instance, RugPrefab, deerColor, DeerMinBrightness);
            PaintIfFound(__instance, CrowPrefab, crowColor, CrowMinBrightness);

            foreach (Animal animal in Animals)
            {
                // An invalid animal setting is warned about again on every scene awake.
                Color color = ParseColor(animal.Color.Value, animal.DefaultColor);
                foreach (string name in animal.Prefabs)
                {
                    GameObject prefab = __instance.GetPrefab(name);
                    if (prefab == null)
                    {
                        log.LogWarning("No " + name + " prefab found");
                        continue;
                    }
                    PaintCreature(prefab, color);
                }
                foreach (string name in animal.Extras)
                {
                    PaintIfFound(__instance, name, color, DeerMinBrightness);
                }
            }
        }

        // The creature itself and the ragdoll its death effect drops in its place
        private static void PaintCreature(GameObject prefab, Color color)
        {
            Paint(prefab, color, DeerMinBrightness);

            Character creature = prefab.GetComponent<Character>();
            if (creature == null)
            {
                return;
            }

            // Only death effects carrying a Ragdoll are painted, and other effect prefabs are left
            // alone.
            foreach (var effect in creature.m_deathEffects.m_effectPrefabs)
            {
                if (effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
                {
                    Paint(effect.m_prefab, color, DeerMinBrightness);
                }
            }
        }

        private static void PaintIfFound(ZNetScene scene, string name, Color color, float minBrightness)
        {
            GameObject prefab = scene.GetPrefab(name);
            if (prefab == null)
            {
                // A version of the game that has the crow without this name gets the list instead
                string[] birds = scene.m_prefabs
                    .Where(candidate => candidate.GetComponent<RandomFlyingBird>() != null)
                    .Select(candidate => candidate.name)
                    .ToArray();

                log.LogWarning("No " + name + " prefab found"
                    + (name == CrowPrefab ? ". Birds in the game: " + string.Join(", ", birds) : ""));
                return;
            }
            Paint(prefab, color, minBrightness);
        }

        // Particle systems are left as they are
        private static void Paint(GameObject prefab, Color color, float minBrightness)
        {
            // Passing true includes inactive children, so parts that are hidden at first are
            // painted too.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is ParticleSystemRenderer)
                {
                    continue;
                }

                // The sharedMaterials getter returns a new array, so the edited array must be
                // assigned back below for the swap to take effect.
                Material[] materials = renderer.sharedMaterials;
                for (int i = 0; i < materials.Length; i++)
                {
                    materials[i] = Painted(materials[i], prefab.name, color, minBrightness);
                }
                renderer.sharedMaterials = materials;
            }
        }

        private static Material Painted(Material material, string prefabName, Color color, float minBrightness)
        {
            // Materials that are already painted copies are returned as they are. This is what
            // stops a second scene awake from tinting the prefab's swapped-in copies again.
            if (material == null || PaintedMaterials.ContainsValue(material))
            {
                return material;
            }

            Material painted;
            // A material shared by several prefabs is painted once, in the colour of whichever
            // prefab reached it first.
            if (PaintedMaterials.TryGetValue(material, out painted))
            {
                return painted;
            }

            // Materials without a main texture are left untinted.
            if (material.mainTexture == null)
            {
                return material;
            }

            // The original stays untouched and remains the cache key.
            painted = new Material(material)
            {
                mainTexture = PaintedTexture(material.mainTexture, color, minBrightness),
            };
            // The tint is set to white so the shader does not multiply the painted texture by the
            // material's old colour.
            if (painted.HasProperty("_Color"))
            {
                painted.color = Color.white;
            }
            PaintedMaterials[material] = painted;

            log.LogInfo(prefabName + ": painted " + material.name + " (" + material.shader.name + ")");
            return painted;
        }

        // The diffuse texture is blit through the GPU, so this works whether or not it can be read
        // back, then an editable copy is taken of the result and recoloured on the CPU: the fur
        // keeps its shading while being lifted up to a brightness of its own.
        private static Texture2D PaintedTexture(Texture source, Color color, float minBrightness)
        {
            RenderTexture target = RenderTexture.GetTemporary(
                source.width, source.height, 0, RenderTextureFormat.ARGB32,
                RenderTextureReadWrite.sRGB
            );
            // The active render texture is saved so it can be restored after the read.
            RenderTexture previous = RenderTexture.active;

            Graphics.Blit(source, target);

            RenderTexture.active = target;
            var copy = new Texture2D(source.width, source.height, TextureFormat.ARGB32, true);
            // ReadPixels reads from the active render texture, which is why the target is made
            // active first.
            copy.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(target);

            Color[] pixels = copy.GetPixels();
            for (int i = 0; i < pixels.Length; i++)
            {
                // The brightest channel keeps the fur's shading as a scale on the chosen colour. A
                // crow pixel of 0.05 gives 0.9 + 0.045 = 0.945.
                float lift = Mathf.Clamp01(minBrightness + pixels[i].maxColorComponent * BrightnessGain);
                var painted = color * lift;
                // Multiplying a Color also scales alpha, so the source alpha is put back here.
                painted.a = pixels[i].a;
                pixels[i] = painted;
            }
            copy.SetPixels(pixels);
            // The texture is marked no longer readable, so its pixels cannot be read on the CPU
            // after this call.
            copy.Apply(true /* update mipmaps */, true /* no longer readable */);

            return copy;
        }
    }
}
