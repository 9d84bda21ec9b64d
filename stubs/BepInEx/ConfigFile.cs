// Replacement for BepInEx's configuration: a file of sections and "Key = value" lines, read at
// the start and written again whenever a setting is bound or changed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<string, string> stored = new Dictionary<string, string>();
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();

        public ConfigFile(string path)
        {
            this.path = path;
            string section = "";
            foreach (string raw in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string line = raw.Trim();
                int equals = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    section = line.Substring(1, line.Length - 2);
                }
                else if (!line.StartsWith("#") && equals > 0)
                {
                    stored[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public event EventHandler SettingChanged;

        public ConfigEntryBase this[string section, string key]
        {
            // A setting that was never bound gives null here, while BepInEx's indexer throws
            // KeyNotFoundException.
            get { return entries.Find(entry => entry.Section == section && entry.Key == key); }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description, null));
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription)
        {
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            // Binding the same section and key twice adds a second entry here, whereas BepInEx
            // returns the entry already bound.
            entries.Add(entry);
            if (stored.TryGetValue(section + "." + key, out string text))
            {
                entry.SetSerializedValue(text);
            }

            Save();
            return entry;
        }

        internal void Changed()
        {
            Save();
            // Listeners get EventArgs.Empty rather than BepInEx's SettingChangedEventArgs naming
            // the changed entry.
            SettingChanged?.Invoke(this, EventArgs.Empty);
        }

        private void Save()
        {
            var text = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entries.GroupBy(entry => entry.Section))
            {
                text.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase entry in section)
                {
                    text.AppendLine("## " + entry.Description.Description);
                    text.AppendLine(entry.Key + " = " + entry.GetSerializedValue()).AppendLine();
                }
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(string section, string key, ConfigDescription description)
        {
            Section = section;
            Key = key;
            Description = description;
        }

        public string Section { get; }
        public string Key { get; }
        public ConfigDescription Description { get; }

        public abstract string GetSerializedValue();

        public abstract void SetSerializedValue(string value);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private readonly T defaultValue;
        private T value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(section, key, description)
        {
            this.file = file;
            this.defaultValue = value = defaultValue;
        }

        // A new value is held to the acceptable values, then saved and announced.
        public T Value
        {
            get { return value; }
            set
            {
                AcceptableValueBase acceptable = Description.AcceptableValues;
                T clamped = acceptable == null ? value : (T)acceptable.Clamp(value, defaultValue);
                if (!Equals(clamped, this.value))
                {
                    this.value = clamped;
                    file.Changed();
                }
            }
        }

        public override string GetSerializedValue()
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        // Text that is not a value of the type is ignored.
        public override void SetSerializedValue(string text)
        {
            // BepInEx also ignores such text but logs a warning; this stub stays silent.
            try
            {
                Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException)
            {
            }
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues, params object[] tags)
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
        internal abstract object Clamp(object value, object defaultValue);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        private readonly T min;
        private readonly T max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value, object defaultValue)
        {
            return min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
        }
    }

    public class AcceptableValueList<T> : AcceptableValueBase
    {
        private readonly T[] values;

        public AcceptableValueList(params T[] acceptableValues)
        {
            values = acceptableValues;
        }

        internal override object Clamp(object value, object defaultValue)
        {
            return values.Contains((T)value) ? value : defaultValue;
        }
    }
}
