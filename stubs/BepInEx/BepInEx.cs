// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class with its
// settings and log, settings with their accepted values, and a log source that writes to the
// console. The loader can't be had outside the game; settings live in memory for the run.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string Name { get; }

        /// <summary>
        /// GUID and Version are dropped here. The library's attribute keeps all three as
        /// properties.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) { this.Name = Name; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile();
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Stand-in only: every line written by any source, in order.</summary>
        public static readonly List<string> Written = new List<string>();

        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void LogInfo(object data) => Log("Info   ", data);
        public void LogWarning(object data) => Log("Warning", data);

        /// <summary>
        /// The line goes straight to the console and to a list here. The library's log source
        /// instead raises its log event for whatever listeners are attached.
        /// </summary>
        private void Log(string level, object data)
        {
            string line = $"[{level}:{SourceName}] {data}";
            Written.Add(line);
            System.Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly Dictionary<(string, string), ConfigEntryBase> m_entries = new Dictionary<(string, string), ConfigEntryBase>();

        /// <summary>Stand-in only: the bound settings.</summary>
        public IEnumerable<ConfigEntryBase> Entries => m_entries.Values;

        /// <summary>Binding a setting again returns the entry already bound.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            if (m_entries.TryGetValue((section, key), out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(defaultValue, configDescription ?? new ConfigDescription(""));
            m_entries[(section, key)] = entry;
            return entry;
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            return Bind(section, key, defaultValue, new ConfigDescription(description));
        }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(object defaultValue, ConfigDescription description)
        {
            DefaultValue = defaultValue;
            Description = description;
        }

        public object DefaultValue { get; }
        public ConfigDescription Description { get; }
        public abstract object BoxedValue { get; set; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T m_value;

        public ConfigEntry(T defaultValue, ConfigDescription description)
            : base(defaultValue, description)
        {
            Value = defaultValue;
        }

        /// <summary>A value outside the accepted values is brought into them.</summary>
        public T Value
        {
            get => m_value;
            // This stub raises no SettingChanged event when the value changes, unlike the
            // library's entry.
            set => m_value = Description.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }

    public class ConfigDescription
    {
        /// <summary>
        /// The tags are ignored here. The library's description keeps them in its Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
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

    /// <summary>A value not in the list becomes the list's first.</summary>
    public class AcceptableValueList<T> : AcceptableValueBase where T : IEquatable<T>
    {
        public T[] AcceptableValues { get; }

        public AcceptableValueList(params T[] acceptableValues) { AcceptableValues = acceptableValues; }

        public override object Clamp(object value) => Array.IndexOf(AcceptableValues, (T)value) >= 0 ? value : AcceptableValues[0];
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue)
        {
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }
    }
}
