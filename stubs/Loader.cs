// Stand-in for the mod loader and the loader plugins that the plugin depends on: only what is used here.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ResonitePluginAttribute(string guid, string name, string version, string author, string link) : Attribute
    {
        public string GUID { get; } = guid;
        public string Name { get; } = name;
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1 }

        /// <summary>
        /// Both constructors discard their arguments, so no dependency is recorded or checked,
        /// unlike BepInEx.
        /// </summary>
        public BepInDependency(string guid, DependencyFlags flags) { }
        public BepInDependency(string guid, string minimumVersion) { }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "config");
    }

    public sealed class ManualLogSource(string sourceName)
    {
        /// <summary>
        /// Writes straight to the console instead of raising a log event for BepInEx's listeners.
        /// </summary>
        public void LogInfo(object data) => Console.WriteLine($"[Info :{sourceName}] {data}");
        public void LogError(object data) => Console.WriteLine($"[Error:{sourceName}] {data}");
    }
}

namespace BepInEx.NET.Common
{
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<ResonitePluginAttribute>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }

        public abstract void Load();

        public virtual bool Unload() => false;
    }
}

namespace BepisModSettings.ConfigAttributes
{
    public sealed class ActionConfig(Action action)
    {
        public Action Action { get; } = action;
    }
}

namespace BepisModSettings
{
    public static class PluginMetadata
    {
        public const string GUID = "BepisModSettings";
    }
}

namespace BepInExResoniteShim
{
    public static class PluginMetadata
    {
        public const string GUID = "BepInExResoniteShim";
    }
}

namespace BepisResoniteWrapper
{
    public static class PluginMetadata
    {
        public const string GUID = "BepisResoniteWrapper";
    }

    public static class ResoniteHooks
    {
        public static event Action OnEngineReady;

        public static void RaiseEngineReady() => OnEngineReady?.Invoke();
    }
}
