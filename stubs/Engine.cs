// Stand-in for the game engine: worlds and their updates, video providers and the video streaming settings,
// only as far as they are used here. The host runs the updates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace FrooxEngine;

public sealed class Engine
{
    public static Engine Current { get; set; }
    public bool IsReady { get; set; }
    public WorldManager WorldManager { get; } = new();
}

public sealed class WorldManager
{
    public World FocusedWorld { get; private set; }

    public event Action<World> WorldFocused;

    public void FocusWorld(World world)
    {
        if (FocusedWorld == world)
            return;
        FocusedWorld = world;
        WorldFocused?.Invoke(world);
    }
}

public sealed class World(bool userspace)
{
    private readonly List<(double At, Action Action)> _queue = new();
    private double _time;

    /// <summary>
    /// Always false in this stub, while the engine sets them once a world is disposed or destroyed.
    /// </summary>
    public bool IsDisposed { get; }
    public bool IsDestroyed { get; }
    public Slot RootSlot { get; } = new();

    public bool IsUserspace() => userspace;

    public void RunSynchronously(Action action) => _queue.Add((_time, action));

    public void RunInSeconds(float seconds, Action action) => _queue.Add((_time + seconds, action));

    /// <summary>One update step: advances world time, runs the work that is due, then updates the videos.</summary>
    public void Update(double seconds)
    {
        _time += seconds;
        var due = _queue.FindAll(work => work.At <= _time);
        _queue.RemoveAll(work => work.At <= _time);
        foreach (var work in due)
            work.Action();
        foreach (var video in RootSlot.GetComponentsInChildren<VideoTextureProvider>(null, false, true))
            video.Update();
    }
}

public sealed class Slot
{
    public List<object> Components { get; } = new();

    /// <summary>
    /// The filter and both flags are ignored, and only this slot's own list is searched, while the
    /// engine applies the filter and walks the child slots.
    /// </summary>
    public List<T> GetComponentsInChildren<T>(Predicate<T> filter, bool excludeDisabled, bool includeLocal) =>
        Components.OfType<T>().ToList();
}

public sealed class VideoTextureProvider(World world, string url)
{
    private bool _hasAsset;
    private bool _changed = true;

    public bool IsRemoved { get; set; }
    public bool IsStarted { get; set; } = true;

    public void RunSynchronously(Action action) => world.RunSynchronously(action);

    public void MarkChangeDirty() => _changed = true;

    private void FreeAsset() => _hasAsset = false;

    /// <summary>A changed provider without an asset loads its URL with the streaming settings in force.</summary>
    internal void Update()
    {
        if (_changed && !_hasAsset)
        {
            var settings = Settings.GetActiveSetting<VideoStreamingServicesSettings>();
            Console.WriteLine($"Loaded {url} (cookies: {settings.UseCookiesFromBrowser.Value}, resolution: {settings.PreferredResolution.Value})");
            _hasAsset = true;
        }
        _changed = false;
    }
}

public sealed class Sync<T>
{
    public T Value { get; set; }
}

public sealed class VideoStreamingServicesSettings
{
    public enum PreferredVideoResolution { Auto, P480, P720, P1080 }

    public Sync<NYoutubeDL.Options.CookiesBrowser> UseCookiesFromBrowser { get; } = new();
    public Sync<PreferredVideoResolution> PreferredResolution { get; } = new();
}

public static class Settings
{
    public static T GetActiveSetting<T>() where T : new() => Store<T>.Active;

    public static void RegisterValueChanges<T>(Action<T> handler) where T : new()
    {
        Store<T>.Changed += handler;
        handler(Store<T>.Active);
    }

    public static void UnregisterValueChanges<T>(Action<T> handler) where T : new() => Store<T>.Changed -= handler;

    public static void UpdateActiveSetting<T>(Action<T> update) where T : new()
    {
        update(Store<T>.Active);
        Store<T>.Changed?.Invoke(Store<T>.Active);
    }

    private static class Store<T> where T : new()
    {
        public static readonly T Active = new();
        public static Action<T> Changed;
    }
}
