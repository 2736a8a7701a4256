// Stand-in for BepInEx 5, the mod loader that hosts the plug-in in the game, with only what the
// plug-in calls; and for the one member of HarmonyX, BepInEx's Harmony, that Lib.Harmony lacks.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public readonly string GUID;
        public readonly string Name;

        /// <summary>
        /// The version is dropped here, while BepInEx keeps it on the attribute as the plug-in's
        /// version.
        /// </summary>
        public BepInPlugin(string guid, string name, string version)
        {
            GUID = guid;
            Name = name;
        }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected readonly ManualLogSource Logger;
        protected readonly ConfigFile Config;

        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            // BepInEx keeps this folder under the game's; here it is under the working directory.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string sourceName;

        public ManualLogSource(string sourceName)
        {
            this.sourceName = sourceName;
        }

        public void LogInfo(object data)
        {
            // Lines go straight to the console in this stub; in BepInEx a ManualLogSource passes
            // them to its registered log listeners instead.
            Console.WriteLine("[Info   :" + sourceName + "] " + data);
        }

        public void LogWarning(object data)
        {
            Console.WriteLine("[Warning:" + sourceName + "] " + data);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Value is fixed once bound in this stub, while BepInEx's ConfigEntry&lt;T&gt;.Value can
        /// also be set at run time.
        /// </summary>
        public readonly T Value;

        public ConfigEntry(T value)
        {
            Value = value;
        }
    }

    public class ConfigFile
    {
        private readonly string path;
        // Values read from the file, keyed by section and key
        private readonly Dictionary<(string, string), string> saved = new Dictionary<(string, string), string>();
        // The lines of each section bound so far
        private readonly Dictionary<string, List<string>> sections = new Dictionary<string, List<string>>();

        public ConfigFile(string path)
        {
            this.path = path;
            if (!File.Exists(path))
            {
                return;
            }

            string section = "";
            foreach (string line in File.ReadAllLines(path).Select(text => text.Trim()))
            {
                string[] parts = line.Split('=', 2);
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && parts.Length == 2)
                {
                    saved[(section, parts[0].Trim())] = parts[1].Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T value = defaultValue;
            string text;
            if (saved.TryGetValue((section, key), out text))
            {
                value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }

            if (!sections.ContainsKey(section))
            {
                sections[section] = new List<string> { "[" + section + "]" };
            }
            sections[section].AddRange(new[]
            {
                "", "## " + description, key + " = " + Convert.ToString(value, CultureInfo.InvariantCulture),
            });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllLines(path, sections.Values.SelectMany(lines => lines.Append("")));
            return new ConfigEntry<T>(value);
        }
    }
}

namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        // HarmonyX's PatchAll(Type): applies the patches declared on the methods of one class
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
