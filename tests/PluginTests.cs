/*
 * Scripts the example host with command lines and checks the plugin by what it prints. The tests
 * cover the config file after loading, the reload button, automatic reload after streaming
 * changes, and unloading. Each test gets a fresh config folder, default settings and captured
 * console output, and each keeps its plugin so that Dispose can unload it.
 */
using BepInEx;
using BepInEx.Configuration;
using FrooxEngine;
using System;
using System.IO;
using Xunit;

namespace VideoReloader.Tests;

// One class, so that the tests, which share the engine's and the loader's static state, never run in parallel.
public sealed class PluginTests : IDisposable
{
    private readonly StringWriter _output = new();
    private Plugin _plugin;

    public PluginTests()
    {
        // A random folder per test keeps out config files left by earlier tests, which the
        // fresh-config test depends on.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        // The settings store is static and outlives each test, so both values go back to their
        // defaults.
        Settings.UpdateActiveSetting<VideoStreamingServicesSettings>(settings =>
            (settings.UseCookiesFromBrowser.Value, settings.PreferredResolution.Value) = (default, default));
        Console.SetOut(_output);
    }

    public void Dispose()
    {
        _plugin.Unload();
        Directory.Delete(Paths.ConfigPath, true);
    }

    /// <summary>The example's host with two videos, after their first load.</summary>
    private Host Start()
    {
        var host = new Host("a.mp4", "b.mp4");
        _plugin = host.Plugin;
        // The first update step already loads both videos; this run clears that output, so later
        // runs show only reloads.
        Run(host, "wait 1");
        return host;
    }

    /// <summary>Returns what was printed since the last call.</summary>
    private string Run(Host host, params string[] commands)
    {
        Array.ForEach(commands, host.Run);
        var output = _output.ToString();
        _output.GetStringBuilder().Clear();
        return output;
    }

    /// <summary>
    /// Splitting "x Loaded a.mp4 y" on "Loaded a.mp4" gives two parts, so the count is one.
    /// </summary>
    private static int Count(string output, string part) => output.Split(part).Length - 1;

    [Fact]
    public void Load_WritesBothEntriesToAFreshConfig_AndEnablesOnEngineReady()
    {
        var host = new Host("a.mp4");
        _plugin = host.Plugin;

        var lines = File.ReadAllLines(Path.Combine(Paths.ConfigPath, PluginMetadata.GUID + ".cfg"));
        Assert.Contains("Auto-Reload on Settings Change = True", lines);
        Assert.Contains(lines, line => line.StartsWith("Reload Session Videos (Local) = "));
        Assert.Contains("Local video reloading enabled.", Run(host));
    }

    [Fact]
    public void Load_LeavesAnExistingConfig_AndEnablesWhenTheEngineIsAlreadyReady()
    {
        var path = Path.Combine(Directory.CreateDirectory(Paths.ConfigPath).FullName, PluginMetadata.GUID + ".cfg");
        File.WriteAllText(path, "edited by the user");
        Engine.Current = new Engine { IsReady = true };

        _plugin = new Plugin();
        _plugin.Load();
        ((ConfigEntry<bool>)_plugin.Config["Auto-Reload on Settings Change"]).Value = false;

        // The entry was set after Load, yet the user's text must survive.
        Assert.Equal("edited by the user", File.ReadAllText(path));
        Assert.Contains("Local video reloading enabled.", _output.ToString());
    }

    [Fact]
    public void ManualReload_ReloadsEverySessionVideo()
    {
        var output = Run(Start(), "reload", "wait 1");

        Assert.Contains("Found 2 video providers to reload.", output);
        Assert.Equal(1, Count(output, "Loaded a.mp4"));
        Assert.Equal(1, Count(output, "Loaded b.mp4"));
    }

    [Fact]
    public void ManualReload_SkipsUserspace_RefocusedWork_AndRemovedOrUnstartedVideos()
    {
        var host = Start();
        // A press while userspace is focused must print nothing. So must a press after which focus
        // leaves and comes back before the wait.
        Assert.Equal("", Run(host, "focus userspace", "reload", "wait 1"));
        Assert.Equal("", Run(host, "focus session", "reload", "focus userspace", "focus session", "wait 1"));

        var videos = host.Session.RootSlot.GetComponentsInChildren<VideoTextureProvider>(null, false, true);
        // After one 0.1 s step the providers have been found; once they are marked removed and
        // unstarted, the second of waiting must load neither.
        Assert.Contains("Found 2 video providers to reload.", Run(host, "reload", "wait 0.1"));
        videos[0].IsRemoved = true;
        videos[1].IsStarted = false;
        Assert.Equal("", Run(host, "wait 1"));
    }

    [Fact]
    public void Unload_StopsQueuedWork_TheButtonAndSettingsChanges()
    {
        // Nothing may print, whether the press comes before or after unload, and neither may a
        // later settings change.
        Assert.Equal("", Run(Start(), "reload", "unload", "wait 1", "reload", "resolution P720", "wait 2"));
    }

    [Fact]
    public void AutomaticReload_ReloadsOnceWithTheNewSettings()
    {
        var output = Run(Start(), "resolution P720", "cookies Firefox", "wait 2");

        // Two changes give a single reload, and the stub provider reads the settings at load time,
        // so both new values show.
        Assert.Equal(1, Count(output, "Found 2 video providers to reload."));
        Assert.Equal(1, Count(output, "Loaded a.mp4 (cookies: Firefox, resolution: P720)"));
        Assert.Equal(1, Count(output, "Loaded b.mp4 (cookies: Firefox, resolution: P720)"));
    }

    [Fact]
    public void AutomaticReload_NotForTheSameValue_NorWhenTurnedOffOrRefocusedWhilePending()
    {
        var host = Start();

        // Auto is already the default, but the settings stub notifies on every update, so no
        // reload may follow a change that keeps the same value.
        Assert.Equal("", Run(host, "resolution Auto", "wait 2"));
        Assert.Equal("", Run(host, "resolution P720", "auto false", "wait 2", "cookies Chrome", "wait 2"));
        // Half a second is five steps; any reload that ran within them would print, and none may
        // run after the refocus.
        Assert.Equal("", Run(host, "auto true", "resolution P1080", "wait 0.5", "focus userspace", "focus session", "wait 2"));
    }
}
