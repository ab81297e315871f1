// The host's part: loads the plugin as the mod loader would, builds a focused session world with one video
// provider for each URL argument and a userspace world, makes the engine ready, then runs one command a line.
using BepInEx.Configuration;
using BepisModSettings.ConfigAttributes;
using Elements.Core;
using FrooxEngine;
using System;
using System.Linq;
using VideoReloader;

// Builds one host from the command-line URLs and then hands it each line of standard input until
// input ends. The host keeps the plugin and both worlds for its whole life. Each command presses
// the reload button, sets an entry or a streaming setting, moves focus, or advances both worlds in
// tenth-second steps.
var host = new Host(args);
while (Console.ReadLine() is { } line)
    host.Run(line);

public sealed class Host
{
    public readonly Plugin Plugin = new();
    public readonly World Session = new(false), Userspace = new(true);

    public Host(params string[] urls)
    {
        Engine.Current = new Engine();
        foreach (var url in urls)
            Session.RootSlot.Components.Add(new VideoTextureProvider(Session, url));
        Engine.Current.WorldManager.FocusWorld(Session);
        // The plugin loads before IsReady is set and before the ready event is raised, so it sees
        // an engine that is not yet ready.
        Plugin.Load();
        Engine.Current.IsReady = true;
        BepisResoniteWrapper.ResoniteHooks.RaiseEngineReady();
    }

    public void Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // This is null when a line has one word, so auto, cookies, resolution and wait then throw
        // from their parse, while focus picks Session.
        var argument = words.ElementAtOrDefault(1);
        switch (words.FirstOrDefault())
        {
            case "reload":
                ((ConfigEntry<dummy>)Plugin.Config["Reload Session Videos (Local)"]).Description.Tags.OfType<ActionConfig>().Single().Action();
                break;
            case "auto":
                ((ConfigEntry<bool>)Plugin.Config["Auto-Reload on Settings Change"]).Value = bool.Parse(argument);
                break;
            case "cookies":
                // Enum.Parse ignores case here, so "firefox" selects Firefox.
                Settings.UpdateActiveSetting<VideoStreamingServicesSettings>(settings =>
                    settings.UseCookiesFromBrowser.Value = Enum.Parse<NYoutubeDL.Options.CookiesBrowser>(argument, true));
                break;
            case "resolution":
                Settings.UpdateActiveSetting<VideoStreamingServicesSettings>(settings =>
                    settings.PreferredResolution.Value = Enum.Parse<VideoStreamingServicesSettings.PreferredVideoResolution>(argument, true));
                break;
            case "focus":
                Engine.Current.WorldManager.FocusWorld(argument == "userspace" ? Userspace : Session);
                break;
            case "wait":
                // The bound is seconds times ten: "wait 1" gives ten steps of 0.1 s, and "wait
                // 0.25" gives three, for steps 0, 1 and 2.
                for (var step = 0; step < double.Parse(argument) * 10; step++)
                {
                    Session.Update(0.1);
                    Userspace.Update(0.1);
                }
                break;
            case "unload":
                Plugin.Unload();
                break;
            // An empty line also lands here, because FirstOrDefault then gives null.
            default:
                Console.WriteLine($"Unknown command: {line}");
                break;
        }
    }
}
