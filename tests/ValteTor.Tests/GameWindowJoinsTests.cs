using System.Reflection;
using System.Runtime.CompilerServices;
using ValteTor.Core;
using ValteTor.Game;
using Xunit;

namespace ValteTor.Tests;

/// <summary>
/// The steps that the window's frame loop joins and that need no window: the settings page's rows
/// kept in the settings file, the update pump's answer and a new world.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public class GameWindowJoinsTests
{
    const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;
    static object? Call(string method, params object?[] args) => typeof(Program).GetMethod(method, Static)!.Invoke(null, args);

    // The page turns sound, music, the discovery helper, the compass and the mini-map off; when it
    // closes, the loop carries them into the settings and saves them, and the next start reads
    // them back off.
    [Fact]
    public void SettingsRowsTurnedOff_AreOffInTheSavedFile()
    {
        var sim = new Simulation(20240519, 128, 1);
        var settings = new Settings();
        foreach (var row in new[] { "sound.master", "sound.music", "help.discovery", "hud.compass", "hud.minimap" })
            Call("KitSet", sim, settings, row, 0);
        Call("KeepSettingsRows", sim, settings);
        settings.Save(Settings.DefaultPath);
        try
        {
            Assert.Contains("soundEnabled=0", File.ReadAllText(Settings.DefaultPath));
            var back = Settings.Load(Settings.DefaultPath);
            Assert.Equal((false, false, false, false, false, true),
                (back.SoundEnabled, back.MusicEnabled, back.DiscoveryHelperEnabled, back.CompassEnabled, back.HudMinimapEnabled, back.HudQuestTrackerEnabled));
        }
        finally { File.Delete(Settings.DefaultPath); }
    }

    // "Opslaan, installeren en herstarten" asks for a restart. A request that the updater cannot
    // carry out (nothing downloaded, as here) is answered at once: no exit, and the page shows why
    // instead of waiting. Once the installer has started, the pump tells the loop to close.
    [Fact]
    public void UpdatePump_AnswersARestartRequest()
    {
        var sim = new Simulation(20240519, 128, 1);
        _ = typeof(Program).GetProperty("InAppUpdater", Static)!.GetValue(null);
        var pages = typeof(Program).GetField("UpdatesPages", Static)!.GetValue(null)!;
        object page = pages.GetType().GetMethod("GetOrCreateValue")!.Invoke(pages, [sim])!;
        var field = (string name) => page.GetType().GetField(name)!;
        try
        {
            field("RestartRequested").SetValue(page, true);
            Assert.False((bool)Call("PumpInAppUpdates", sim, Array.Empty<string>())!);
            Assert.False((bool)field("RestartRequested").GetValue(page)!);
            Assert.StartsWith("De download is nog niet klaar", (string)field("RestartError").GetValue(page)!);

            field("HelperStart").SetValue(page, Task.CompletedTask);
            Assert.True((bool)Call("PumpInAppUpdates", sim, Array.Empty<string>())!);
        }
        finally
        {
            var updater = typeof(Program).GetField("_inAppUpdater", Static)!;
            ((IDisposable)updater.GetValue(null)!).Dispose();
            updater.SetValue(null, null);
        }
    }

    // "Nieuwe wereld" and "opnieuw" build the next world as the start builds its world: round.
    [Fact]
    public void NewWorld_IsRound()
    {
        var loop = RuntimeHelpers.GetUninitializedObject(typeof(Program).GetNestedType("GameLoop", BindingFlags.NonPublic)!);
        var sim = new Simulation(20240519, 128, 1) { PlayerName = "Anna" };
        loop.GetType().GetField("sim")!.SetValue(loop, sim);
        loop.GetType().GetField("settings")!.SetValue(loop, new Settings { ViewDistance = 3 });

        var next = (Simulation)loop.GetType().GetMethod("NewWorld", BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(loop, [7, WorldEdition.Classic])!;
        Assert.NotNull(next.Planetary);
        Assert.Equal((7, "Anna"), (next.WorldSeed, next.PlayerName));
    }
}
