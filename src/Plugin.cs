/*
 * Reloads every video texture provider in the focused world locally, either from a settings button
 * or automatically one second after the video streaming cookie browser or preferred resolution
 * changes. Load binds the config entries and defers the rest of setup until the engine is ready,
 * when it subscribes to world focus changes and streaming settings changes. A reload request bumps
 * a request counter and schedules work on the world's thread. Each later step rechecks through
 * CanRun that no newer request, focus change, auto-reload toggle change or unload has happened
 * since. Reloading frees each provider's asset through a delegate to a private method and marks
 * the provider changed.
 */
using BepInEx;
using BepInEx.Configuration;
using BepisModSettings.ConfigAttributes;
using FrooxEngine;
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace VideoReloader;

[ResonitePlugin(
    PluginMetadata.GUID,
    PluginMetadata.NAME,
    PluginMetadata.VERSION,
    "quanerex",
    "https://github.com/QuaneRex/VideoReloader")]
[BepInDependency(BepInExResoniteShim.PluginMetadata.GUID, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(BepisResoniteWrapper.PluginMetadata.GUID, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(BepisModSettings.PluginMetadata.GUID, "1.6.6")]
public sealed class Plugin : BepInEx.NET.Common.BasePlugin
{
    private ConfigEntry<bool> _automaticReload;
    /// <summary>
    /// Bound once in Load to VideoTextureProvider's non-public FreeAsset instance method.
    /// </summary>
    private Action<VideoTextureProvider> _freeAsset;
    private WorldManager _worldManager;
    /// <summary>
    /// Null means there is no baseline yet, so the next settings callback only records values and
    /// does not trigger a reload.
    /// </summary>
    private (NYoutubeDL.Options.CookiesBrowser Cookies, VideoStreamingServicesSettings.PreferredVideoResolution Resolution)? _lastSettings;
    private volatile bool _ready;
    /// <summary>
    /// Incremented for each new request, on each world focus change and on unload; a scheduled step
    /// whose captured value differs returns without acting.
    /// </summary>
    private long _requestVersion;
    /// <summary>
    /// Incremented when the auto-reload toggle changes or the settings become null, which cancels
    /// pending automatic reloads but not manual ones.
    /// </summary>
    private long _automaticVersion;

    public override void Load()
    {
        _freeAsset = CreateFreeAssetDelegate();
        Config.SaveOnConfigSet = false;

        _automaticReload = Config.Bind(
            "Reloading",
            "Auto-Reload on Settings Change",
            true,
            "Automatically reload videos locally 1 second after changing the cookie browser or Preferred Resolution.");

        // The dummy-typed entry holds no setting; its ActionConfig supplies the button that starts
        // a manual reload.
        Config.Bind(
            "Reloading",
            "Reload Session Videos (Local)",
            default(Elements.Core.dummy),
            new ConfigDescription(
                "Reload all videos in the current session locally. Video and audio may briefly stop.",
                null,
                new ActionConfig(() => RequestReload(false))));

        _automaticReload.SettingChanged += AutomaticReloadChanged;

        if (!File.Exists(Config.ConfigFilePath))
            Config.Save();

        // If the engine is already ready, setup runs at once instead of waiting for the hook.
        if (Engine.Current?.IsReady == true)
            OnEngineReady();
        else
            BepisResoniteWrapper.ResoniteHooks.OnEngineReady += OnEngineReady;
    }

    private static Action<VideoTextureProvider> CreateFreeAssetDelegate()
    {
        // DeclaredOnly searches only VideoTextureProvider itself; a missing method throws here, so
        // Load fails instead of leaving a null delegate.
        var method = typeof(VideoTextureProvider).GetMethod(
            "FreeAsset",
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
            ?? throw new MissingMethodException(typeof(VideoTextureProvider).FullName, "FreeAsset");

        return method.CreateDelegate<Action<VideoTextureProvider>>();
    }

    private void OnEngineReady()
    {
        BepisResoniteWrapper.ResoniteHooks.OnEngineReady -= OnEngineReady;
        // Guards against a second setup if both the direct call and the hook reach this method.
        if (_ready)
            return;

        try
        {
            _worldManager = Engine.Current.WorldManager;
            _worldManager.WorldFocused += InvalidateRequests;
            _lastSettings = null;
            _ready = true;
            Settings.RegisterValueChanges<VideoStreamingServicesSettings>(SettingsChanged);
            Log.LogInfo("Local video reloading enabled.");
        }
        catch (Exception ex)
        {
            // If registration itself threw after _ready was set, Unload still unregisters, because
            // it reads the old _ready.
            Unload();
            Log.LogError($"Initialization failed; video reloading disabled: {ex}");
        }
    }

    private void SettingsChanged(VideoStreamingServicesSettings settings)
    {
        if (settings is null)
        {
            _lastSettings = null;
            Interlocked.Increment(ref _automaticVersion);
            return;
        }

        if (RememberSettings(settings.UseCookiesFromBrowser.Value, settings.PreferredResolution.Value) && _automaticReload.Value)
            RequestReload(true);
    }

    private bool RememberSettings(
        NYoutubeDL.Options.CookiesBrowser cookies,
        VideoStreamingServicesSettings.PreferredVideoResolution resolution)
    {
        var previous = _lastSettings;
        _lastSettings = (cookies, resolution);
        // With previous (None, 720p) and new (None, 1080p) this returns true; with no previous
        // value it returns false but stores the pair.
        return previous is { } value && (value.Cookies != cookies || value.Resolution != resolution);
    }

    private void AutomaticReloadChanged(object sender, EventArgs args) =>
        Interlocked.Increment(ref _automaticVersion);

    private void InvalidateRequests(World _) => Interlocked.Increment(ref _requestVersion);

    private bool IsCurrentRequest(long request, long automaticVersion, bool automatic) =>
        _ready && request == Volatile.Read(ref _requestVersion) &&
        (!automatic || automaticVersion == Volatile.Read(ref _automaticVersion));

    /// <summary>
    /// The world must also still be alive and still be the focused one.
    /// </summary>
    private bool CanRun(World world, long request, long automaticVersion, bool automatic) =>
        IsCurrentRequest(request, automaticVersion, automatic)
        && (!automatic || _automaticReload.Value)
        && !world.IsDisposed && !world.IsDestroyed
        && _worldManager?.FocusedWorld == world;

    private void RequestReload(bool automatic)
    {
        if (!_ready)
            return;

        var world = _worldManager?.FocusedWorld;
        // Userspace is never reloaded.
        if (world is null || world.IsDisposed || world.IsDestroyed || world.IsUserspace())
            return;

        // Each request supersedes earlier pending ones: two changes made quickly get requests 5
        // and 6, and request 5's delayed reload sees 6 and returns, so only the last one runs.
        var request = Interlocked.Increment(ref _requestVersion);
        var automaticVersion = Volatile.Read(ref _automaticVersion);
        world.RunSynchronously(() =>
        {
            if (!CanRun(world, request, automaticVersion, automatic))
                return;

            // Automatic reloads wait one second on the world's clock and are checked again when
            // the delay ends.
            if (automatic)
                world.RunInSeconds(1f, () => Reload(world, request, automaticVersion, automatic));
            else
                Reload(world, request, automaticVersion, automatic);
        });
    }

    private void Reload(World world, long request, long automaticVersion, bool automatic)
    {
        if (!CanRun(world, request, automaticVersion, automatic))
            return;

        try
        {
            var videos = world.RootSlot.GetComponentsInChildren<VideoTextureProvider>(null, false, true);
            Log.LogInfo($"Found {videos.Count} video providers to reload.");
            foreach (var video in videos)
            {
                // Each provider is checked again on its own update, skipping ones removed or not
                // yet started.
                video.RunSynchronously(() =>
                {
                    if (!CanRun(world, request, automaticVersion, automatic) || video.IsRemoved || !video.IsStarted)
                        return;

                    try
                    {
                        _freeAsset(video);
                        // Freeing alone leaves the provider without an asset; marking it changed
                        // follows the free.
                        video.MarkChangeDirty();
                    }
                    catch (Exception ex)
                    {
                        Log.LogError($"Failed to request a reload for a video provider: {ex}");
                    }
                });
            }
        }
        catch (Exception ex)
        {
            Log.LogError($"Failed to enumerate videos or schedule reloads: {ex}");
        }
    }

    public override bool Unload()
    {
        var wasReady = _ready;
        _ready = false;
        // Invalidates every request still queued or delayed.
        Interlocked.Increment(ref _requestVersion);
        BepisResoniteWrapper.ResoniteHooks.OnEngineReady -= OnEngineReady;
        if (_automaticReload is not null)
            _automaticReload.SettingChanged -= AutomaticReloadChanged;
        if (_worldManager is not null)
            _worldManager.WorldFocused -= InvalidateRequests;
        // Only unregisters if setup had completed.
        if (wasReady)
            Settings.UnregisterValueChanges<VideoStreamingServicesSettings>(SettingsChanged);
        return true;
    }
}
