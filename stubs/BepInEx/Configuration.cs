// Stand-in for BepInEx's configuration: a plain text file of [Section] blocks with each setting's
// description as comments and "Key = value" lines, written on Save and read again on Reload.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Configuration
{
    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? string.Empty;
            AcceptableValues = acceptableValues;
            Tags = tags ?? new object[0];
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
        /// This stub accepts any minimum and maximum; BepInEx's AcceptableValueRange throws
        /// ArgumentException when the minimum isn't lower than the maximum.
        /// </summary>
        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0)
                return MinValue;
            return MaxValue.CompareTo(value) < 0 ? MaxValue : value;
        }

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + TypeConverter.Write(MinValue) + " to " + TypeConverter.Write(MaxValue);
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile file, string section, string key, object defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description ?? new ConfigDescription(string.Empty);
        }

        public ConfigFile ConfigFile { get; }
        public string Section { get; }
        public string Key { get; }
        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TypeConverter.Write(BoxedValue);

        /// <summary>A value that can't be read is logged and ignored, so the setting keeps its value.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TypeConverter.Read(value, SettingType);
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                ConfigFile.Log.LogWarning($"Config value of setting \"{Section}.{Key}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
            : base(file, section, key, defaultValue, description)
        {
            m_value = ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public override Type SettingType => typeof(T);

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>A new value is clamped to the acceptable range and raises SettingChanged.</summary>
        public T Value
        {
            get => m_value;
            set
            {
                T clamped = ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(clamped, m_value))
                    return;
                m_value = clamped;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged(this);
            }
        }

        private T ClampValue(T value) =>
            Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
    }

    public class ConfigFile
    {
        internal static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
        private readonly Dictionary<(string Section, string Key), ConfigEntryBase> m_entries =
            new Dictionary<(string, string), ConfigEntryBase>();
        /// <summary>Values read from the file for settings nobody has bound yet.</summary>
        private readonly Dictionary<(string Section, string Key), string> m_orphans =
            new Dictionary<(string, string), string>();
        private readonly BepInPlugin m_owner;

        public ConfigFile(string configPath, bool saveOnInit, BepInPlugin ownerMetadata)
        {
            ConfigFilePath = Path.GetFullPath(configPath);
            m_owner = ownerMetadata;
            if (File.Exists(ConfigFilePath))
                Reload();
            else if (saveOnInit)
                Save();
        }

        public string ConfigFilePath { get; }

        public bool SaveOnConfigSet { get; set; } = true;

        public event EventHandler<SettingChangedEventArgs> SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>
        /// The section and key are used as given; BepInEx's ConfigDefinition throws
        /// ArgumentException for a null key or section, or for one containing characters such as
        /// '=', '[' or ']'.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out ConfigEntryBase existing))
                return (ConfigEntry<T>)existing;

            ConfigEntry<T> entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription);
            m_entries[(section, key)] = entry;
            if (m_orphans.TryGetValue((section, key), out string stored))
            {
                m_orphans.Remove((section, key));
                // Taking over the stored value is not a change anyone is told about.
                EventHandler<SettingChangedEventArgs> handlers = SettingChanged;
                SettingChanged = null;
                try
                {
                    entry.SetSerializedValue(stored);
                }
                finally
                {
                    SettingChanged = handlers;
                }
            }
            if (SaveOnConfigSet)
                Save();
            return entry;
        }

        /// <summary>Reads the file again; every bound setting whose value differs raises SettingChanged.</summary>
        public void Reload()
        {
            string section = string.Empty;
            foreach (string rawLine in File.ReadAllLines(ConfigFilePath))
            {
                string line = rawLine.Trim();
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (line.StartsWith("[", StringComparison.Ordinal) && line.EndsWith("]", StringComparison.Ordinal))
                {
                    section = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                int split = line.IndexOf('=');
                if (split < 0)
                    continue;
                string key = line.Substring(0, split).Trim();
                string value = line.Substring(split + 1).Trim();
                if (m_entries.TryGetValue((section, key), out ConfigEntryBase entry))
                    entry.SetSerializedValue(value);
                else
                    m_orphans[(section, key)] = value;
            }
        }

        public void Save()
        {
            string directory = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(directory))
                Directory.CreateDirectory(directory);

            StringBuilder text = new StringBuilder();
            if (m_owner != null)
            {
                text.AppendLine($"## Settings file was created by plugin {m_owner.Name} v{m_owner.Version}");
                text.AppendLine($"## Plugin GUID: {m_owner.GUID}");
                text.AppendLine();
            }

            IEnumerable<(string Section, string Key, string Value, ConfigEntryBase Entry)> all =
                m_entries.Select(e => (e.Key.Section, e.Key.Key, e.Value.GetSerializedValue(), e.Value))
                    .Concat(m_orphans.Select(o => (o.Key.Section, o.Key.Key, o.Value, (ConfigEntryBase)null)));
            foreach (var group in all.GroupBy(s => s.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.AppendLine("[" + group.Key + "]");
                text.AppendLine();
                foreach (var setting in group)
                {
                    if (setting.Entry != null)
                    {
                        if (setting.Entry.Description.Description.Length > 0)
                            text.AppendLine("## " + setting.Entry.Description.Description.Replace("\n", "\n## "));
                        text.AppendLine("# Setting type: " + setting.Entry.SettingType.Name);
                        text.AppendLine("# Default value: " + TypeConverter.Write(setting.Entry.DefaultValue));
                        if (setting.Entry.Description.AcceptableValues != null)
                            text.AppendLine(setting.Entry.Description.AcceptableValues.ToDescriptionString());
                        else if (setting.Entry.SettingType.IsEnum)
                            text.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(setting.Entry.SettingType)));
                    }
                    text.AppendLine(setting.Key + " = " + setting.Value);
                    text.AppendLine();
                }
            }

            File.WriteAllText(ConfigFilePath, text.ToString(), new UTF8Encoding(false));
        }

        internal void OnSettingChanged(ConfigEntryBase entry)
        {
            SettingChanged?.Invoke(this, new SettingChangedEventArgs(entry));
            if (SaveOnConfigSet)
                Save();
        }
    }

    /// <summary>How each setting type is written in the file.</summary>
    internal static class TypeConverter
    {
        public static string Write(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "true" : "false";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case Enum e:
                    return e.ToString();
                case Vector2 v:
                    return string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1}}}", v.x, v.y);
                case Color c:
                    return ColorUtility.ToHtmlStringRGBA(c);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        public static object Read(string text, Type type)
        {
            if (type == typeof(bool))
                return bool.Parse(text);
            if (type == typeof(float))
                return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum)
                return Enum.Parse(type, text, true);
            if (type == typeof(Vector2))
            {
                MatchCollection numbers = Regex.Matches(text, @"-?\d+(\.\d+)?([eE][-+]?\d+)?");
                if (numbers.Count != 2)
                    throw new FormatException("Expected {\"x\":0,\"y\":0}.");
                return new Vector2(float.Parse(numbers[0].Value, CultureInfo.InvariantCulture),
                    float.Parse(numbers[1].Value, CultureInfo.InvariantCulture));
            }
            if (type == typeof(Color))
            {
                if (!ColorUtility.TryParseHtmlString("#" + text.Trim().TrimStart('#'), out Color color))
                    throw new FormatException("Expected a colour as RRGGBBAA.");
                return color;
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }
}
