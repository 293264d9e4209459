// Stand-in for BepInEx.Configuration: an in-memory config file whose entries keep their defaults until set.
using System;
using System.Collections.Generic;

namespace BepInEx.Configuration
{
    public partial class ConfigFile
    {
        private readonly Dictionary<(string, string), object> entries = new Dictionary<(string, string), object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            // Nothing is read from or saved to a .cfg file here, unlike BepInEx, so each entry
            // starts at its default.
            if (!entries.TryGetValue((section, key), out object entry)) entries[(section, key)] = entry = new ConfigEntry<T>(defaultValue);
            return (ConfigEntry<T>)entry;
        }
    }

    public partial class ConfigEntry<T>
    {
        private T value;
        public event EventHandler SettingChanged;

        public ConfigEntry(T defaultValue) { value = defaultValue; }

        public T Value
        {
            get => value;
            set
            {
                if (Equals(this.value, value)) return;
                this.value = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
