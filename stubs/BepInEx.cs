// Stand-in for the mod loader (BepInEx), not the loader itself: written from the plug-in's and the host's
// calls. Settings live in memory, a log source writes to the console, and the chainloader loads a plug-in
// DLL and adds each of its plug-in classes to one persistent manager object, so that their Awake runs.
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            Logger = new ManualLogSource(GetType().GetCustomAttribute<BepInPlugin>().Name);
        }

        public ConfigFile Config { get; } = new ConfigFile();
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        // Entries by key, as a configuration screen finds them.
        public ConfigEntryBase this[string key] => _entries[key];

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue);
            _entries[key] = entry;
            return entry;
        }
    }

    public abstract class ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        public abstract Type SettingType { get; }
        public abstract object BoxedValue { get; set; }

        protected void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(T defaultValue)
        {
            _value = defaultValue;
        }

        public override Type SettingType => typeof(T);
        public override object BoxedValue { get { return Value; } set { Value = (T)value; } }

        // Raises SettingChanged only when the value changes.
        public T Value
        {
            get { return _value; }
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value))
                    return;
                _value = value;
                OnSettingChanged();
            }
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        private readonly string _sourceName;

        public ManualLogSource(string sourceName)
        {
            _sourceName = sourceName;
        }

        public void LogDebug(object data) => Log("Debug", data);
        public void LogWarning(object data) => Log("Warning", data);

        private void Log(string level, object data) => Console.WriteLine("[" + level + ": " + _sourceName + "] " + data);
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static GameObject _manager;

        // Loads the plug-in DLL and starts each [BepInPlugin] class in it on the manager object.
        public static List<BaseUnityPlugin> LoadPlugins(string path)
        {
            if (_manager == null)
            {
                _manager = new GameObject("BepInEx_Manager");
                UnityEngine.Object.DontDestroyOnLoad(_manager);
            }
            var started = new List<BaseUnityPlugin>();
            foreach (Type type in Assembly.LoadFrom(path).GetTypes())
                if (typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() != null)
                    started.Add((BaseUnityPlugin)_manager.AddComponent(type));
            return started;
        }
    }
}
