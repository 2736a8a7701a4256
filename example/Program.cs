using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BrightBlueDeer;
using UnityEngine;

namespace Example
{
    // Does the part that BepInEx and the game play, then prints the colours the plug-in painted.
    // The tests do the host's part through the same members.
    public static class Program
    {
        private static readonly Shader CreatureShader = new Shader("Custom/Creature", "_MainTex", "_Color");

        public static void Main()
        {
            Start();
            GameObject[] prefabs = Prefabs();

            // A second world, as when a player leaves and joins again
            for (int world = 1; world <= 2; world++)
            {
                LoadWorld(prefabs);
                Console.WriteLine("World " + world + ":");
                foreach (GameObject prefab in prefabs)
                {
                    IEnumerable<string> colours = prefab.GetComponentsInChildren<Renderer>(true)
                        .SelectMany(renderer => renderer.sharedMaterials)
                        .Select(material => ((Texture2D)material.mainTexture).GetPixels()[0])
                        .Select(pixel => Math.Round(pixel.r * 255) + ", " + Math.Round(pixel.g * 255) + ", "
                            + Math.Round(pixel.b * 255));
                    Console.WriteLine("  " + prefab.name + ": " + string.Join("; ", colours));
                }
            }
        }

        // The prefabs the plug-in looks for, shaped like the game's
        public static GameObject[] Prefabs()
        {
            GameObject ragdoll = Prefab("deer_ragdoll", Fur("deer_ragdoll"));
            ragdoll.AddComponent<Ragdoll>();
            GameObject blood = Prefab("vfx_deer_death", Fur("blood"), true);
            GameObject deer = Prefab("Deer", Fur("deer"));
            deer.AddComponent<Character>().m_deathEffects.m_effectPrefabs = new[]
            {
                new EffectList.EffectData { m_prefab = ragdoll },
                new EffectList.EffectData { m_prefab = blood },
            };
            GameObject crow = Prefab("Crow", Fur("crow"));
            crow.AddComponent<RandomFlyingBird>();

            var prefabs = new List<GameObject> { deer, ragdoll, blood, crow };
            prefabs.AddRange(new[] { "DeerHide", "rug_deer", "LeatherScraps", "Bjorn", "Unbjorn", "BjornHide",
                "rug_bjorn", "WolfPelt", "rug_wolf", "Neck", "NeckTail" }.Select(name => Prefab(name, Fur(name))));
            // A creature and its young share one material.
            Material boar = Fur("boar"), wolf = Fur("wolf");
            prefabs.AddRange(new[] { Prefab("Boar", boar), Prefab("Boar_piggy", boar), Prefab("Wolf", wolf), Prefab("Wolf_cub", wolf) });
            return prefabs.ToArray();
        }

        // As BepInEx does: the plug-in is put on a GameObject, and Unity calls its Awake().
        public static void Start()
        {
            Awake(new GameObject("BepInEx_Manager").AddComponent<BrightBlueDeerPlugin>());
        }

        // As the game does each time a world loads
        public static void LoadWorld(params GameObject[] prefabs)
        {
            var scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            scene.m_prefabs = prefabs.ToList();
            Awake(scene);
        }

        // Unity calls a component's private Awake() when it starts.
        private static void Awake(MonoBehaviour component)
        {
            component.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(component, null);
        }

        // As in the game, the renderer sits on a child object.
        public static GameObject Prefab(string name, Material material, bool particles = false)
        {
            var body = new GameObject("Body");
            Renderer renderer = particles ? body.AddComponent<ParticleSystemRenderer>() : body.AddComponent<Renderer>();
            renderer.sharedMaterials = new[] { material };
            return new GameObject(name, body);
        }

        // A tinted material with a small texture of a few shades of brown fur
        public static Material Fur(string name)
        {
            var texture = new Texture2D(2, 2, TextureFormat.ARGB32, false);
            texture.SetPixels(new[] { 0.35f, 0.3f, 0.2f, 0.5f }
                .Select(shade => new Color(shade, shade * 0.7f, shade * 0.4f, 1))
                .ToArray());
            return new Material(CreatureShader)
            {
                name = name,
                mainTexture = texture,
                color = new Color(0.9f, 0.85f, 0.8f, 1),
            };
        }
    }
}
