// Stand-in for the mod loader's config file: entries bound in memory, saved one `key = value` line an entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BepInEx.Configuration;

public sealed class ConfigFile(string configFilePath)
{
    private readonly Dictionary<string, object> _entries = new();

    public string ConfigFilePath { get; } = configFilePath;
    public bool SaveOnConfigSet { get; set; } = true;

    public object this[string key] => _entries[key];

    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
        Bind(section, key, defaultValue, new ConfigDescription(description, null));

    /// <summary>
    /// Binding a key again replaces its entry here, while BepInEx returns the existing one; nor are
    /// values read back from the file, as BepInEx does on load.
    /// </summary>
    public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description) =>
        (ConfigEntry<T>)(_entries[key] = new ConfigEntry<T>(this, defaultValue, description));

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
        File.WriteAllLines(ConfigFilePath, _entries.Select(entry => $"{entry.Key} = {entry.Value}"));
    }
}

public sealed class ConfigEntry<T>(ConfigFile file, T value, ConfigDescription description)
{
    private T _value = value;

    public event EventHandler SettingChanged;

    public ConfigDescription Description { get; } = description;

    public T Value
    {
        get => _value;
        set
        {
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;
            _value = value;
            SettingChanged?.Invoke(this, EventArgs.Empty);
            if (file.SaveOnConfigSet)
                file.Save();
        }
    }

    public override string ToString() => $"{_value}";
}

public sealed class ConfigDescription(string description, object acceptableValues, params object[] tags)
{
    public object[] Tags { get; } = tags;
}
