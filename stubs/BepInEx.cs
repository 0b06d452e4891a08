// Stand-in for BepInEx (BepInEx, BepInEx.Configuration), not BepInEx itself: the plugin attributes,
// the plugin base class and a real config file at BepInEx/config/<GUID>.cfg under the working
// folder. It loads no plugin by itself; the start adds the plugin as BepInEx does.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        [Flags]
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
        }

        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin info = GetType().GetCustomAttribute<BepInPlugin>();
            Config = new ConfigFile(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config", info.GUID + ".cfg"), true);
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed record ConfigDefinition(string Section, string Key);

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
            Tags = tags;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        /// <summary>
        /// This stub accepts any pair of bounds. BepInEx's constructor throws an ArgumentException
        /// when the minimum is not below the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value) =>
            MaxValue.CompareTo(value) < 0 ? MaxValue : MinValue.CompareTo(value) > 0 ? MinValue : value;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + ConfigFile.Write(MinValue) + " to " + ConfigFile.Write(MaxValue);
    }

    /// <summary>A main key and its modifiers, written as "B + LeftAlt".</summary>
    public struct KeyboardShortcut
    {
        public static readonly KeyboardShortcut Empty = new KeyboardShortcut();
        private readonly KeyCode[] keys;

        public KeyboardShortcut(KeyCode mainKey, params KeyCode[] modifiers)
        {
            keys = new[] { mainKey }.Concat(modifiers).ToArray();
        }

        public KeyCode MainKey => keys == null ? KeyCode.None : keys[0];
        public IEnumerable<KeyCode> Modifiers => keys?.Skip(1) ?? Enumerable.Empty<KeyCode>();
        public override string ToString() => keys == null ? "None" : string.Join(" + ", keys);

        /// <summary>
        /// Here, text that does not parse makes Enum.Parse throw. BepInEx's Deserialize instead
        /// logs the error and returns Empty. In Bind the ArgumentException is caught, so an
        /// unreadable shortcut keeps its default here rather than becoming Empty.
        /// </summary>
        public static KeyboardShortcut Deserialize(string text)
        {
            KeyCode[] parsed = text.Split('+').Select(k => Enum.Parse<KeyCode>(k.Trim(), true)).ToArray();
            return new KeyboardShortcut(parsed[0], parsed.Skip(1).ToArray());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, ConfigDefinition definition, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Definition = definition;
            DefaultValue = defaultValue;
            Description = description;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;

        internal ConfigEntry(ConfigFile file, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(file, definition, defaultValue, description)
        {
            value = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        /// <summary>A new value is clamped to the accepted range, announced and saved.</summary>
        public T Value
        {
            get => value;
            set
            {
                T v = Clamp(value);
                if (Equals(v, this.value)) return;
                this.value = v;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.Save();
            }
        }

        public override object BoxedValue { get => Value; set => Value = (T)value; }

        private T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        internal void Load(string text) => value = Clamp((T)ConfigFile.Read(text, typeof(T)));
    }

    public class ConfigFile
    {
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        private readonly Dictionary<ConfigDefinition, string> inFile = new Dictionary<ConfigDefinition, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                    else if (!line.StartsWith("#") && line.Contains('='))
                        inFile[new ConfigDefinition(section, line.Split('=')[0].Trim())] = line.Substring(line.IndexOf('=') + 1).Trim();
                }
            }
            if (saveOnInit) Save();
        }

        public string ConfigFilePath { get; }
        public ICollection<ConfigDefinition> Keys => entries.Select(e => e.Definition).ToList();
        public ConfigEntryBase this[ConfigDefinition key] => entries.First(e => e.Definition == key);

        /// <summary>A value already in the file wins over the default; binding the same setting again gives the same entry.</summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription = null)
        {
            ConfigEntryBase known = entries.FirstOrDefault(e => e.Definition == configDefinition);
            if (known != null) return (ConfigEntry<T>)known;

            var entry = new ConfigEntry<T>(this, configDefinition, defaultValue, configDescription ?? new ConfigDescription(""));
            if (inFile.TryGetValue(configDefinition, out string text))
            {
                try
                {
                    entry.Load(text);
                }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
                {
                    // A value that does not read keeps the default, as the file is written anew.
                }
            }
            entries.Add(entry);
            Save();
            return entry;
        }

        /// <summary>
        /// The file written here has no header naming the plugin and no "# Setting type:" line for
        /// each entry. BepInEx writes both.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            var bound = entries.ToDictionary(e => e.Definition);
            foreach (var section in entries.Select(e => e.Definition).Concat(inFile.Keys).Distinct().GroupBy(d => d.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                lines.Add("[" + section.Key + "]");
                lines.Add("");
                foreach (ConfigDefinition d in section)
                {
                    if (bound.TryGetValue(d, out ConfigEntryBase e))
                    {
                        lines.Add("## " + e.Description.Description);
                        lines.Add("# Default value: " + Write(e.DefaultValue));
                        if (e.Description.AcceptableValues != null) lines.Add(e.Description.AcceptableValues.ToDescriptionString());
                    }
                    lines.Add(d.Key + " = " + (e != null ? Write(e.BoxedValue) : inFile[d]));
                    lines.Add("");
                }
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }

        internal static string Write(object value) => value switch
        {
            bool b => b ? "true" : "false",
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString()
        };

        internal static object Read(string text, Type type) =>
            type == typeof(bool) ? bool.Parse(text) :
            type == typeof(int) ? int.Parse(text, CultureInfo.InvariantCulture) :
            type == typeof(float) ? float.Parse(text, CultureInfo.InvariantCulture) :
            type.IsEnum ? Enum.Parse(type, text, true) :
            type == typeof(KeyboardShortcut) ? KeyboardShortcut.Deserialize(text) :
            (object)text;
    }
}
