// The BepInEx stand-in (BepInEx is not to be had here): the config file at
// BepInEx/config/<GUID>.cfg, its entries, value ranges and the keyboard shortcut.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        public override object Clamp(object value)
        {
            T v = (T)value;
            return v.CompareTo(min) < 0 ? min : v.CompareTo(max) > 0 ? max : v;
        }
    }

    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it, whereas in BepInEx the setter also clamps the value
        /// to the acceptable values and saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    /// <summary>The key is read and written as its KeyCode name, e.g. "F9".</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) => MainKey = mainKey;

        public KeyCode MainKey { get; }

        /// <summary>
        /// BepInEx also requires the shortcut's modifier keys to be held, but this stub has no
        /// modifiers and checks only the main key.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public override string ToString() => MainKey.ToString();
    }

    /// <summary>
    /// Reads the file once; each Bind takes the file's value for its section and key, else the
    /// default, and writes the file again with every bound entry.
    /// </summary>
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> values = new Dictionary<string, string>();
        private readonly List<Tuple<string, string, string, Func<string>>> bound = new List<Tuple<string, string, string, Func<string>>>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && eq > 0) values[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            ConfigEntry<T> entry = new ConfigEntry<T> { Value = defaultValue };
            // A value that does not read as the entry's type keeps the default.
            if (values.TryGetValue(section + "\n" + key, out string text))
            {
                try { entry.Value = (T)Parse(text, typeof(T)); }
                catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException) { }
            }
            if (configDescription.AcceptableValues != null) entry.Value = (T)configDescription.AcceptableValues.Clamp(entry.Value);
            // Binding the same section and key twice makes a second entry and writes a second line
            // here, whereas BepInEx returns the entry that is already bound.
            bound.Add(Tuple.Create(section, key, configDescription.Description, (Func<string>)(() => Write(entry.Value))));
            Save();
            return entry;
        }

        private static object Parse(string text, Type type) =>
            type == typeof(KeyboardShortcut)
                ? new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text, true))
                : Convert.ChangeType(text, type, CultureInfo.InvariantCulture);

        private static string Write(object value) =>
            value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        private void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter w = new StreamWriter(path))
            {
                foreach (var group in bound.GroupBy(e => e.Item1))
                {
                    w.WriteLine("[" + group.Key + "]");
                    foreach (var e in group)
                    {
                        w.WriteLine();
                        w.WriteLine("## " + e.Item3);
                        w.WriteLine(e.Item2 + " = " + e.Item4());
                    }
                    w.WriteLine();
                }
            }
        }
    }
}
