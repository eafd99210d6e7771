using System.Reflection;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>
/// The window's frame loop (Program.GameLoop) in the steps that need no window: the auto view
/// distance and a chosen NPC chat option.
/// </summary>
public class GameWindowFrameLoopTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly Type Loop = typeof(ValteTor.Game.Program).GetNestedType("GameLoop", BindingFlags.NonPublic)!;

    static object NewLoop(Simulation sim, Settings settings)
    {
        object loop = Activator.CreateInstance(Loop, true)!;
        Loop.GetField("sim")!.SetValue(loop, sim);
        Loop.GetField("settings")!.SetValue(loop, settings);
        return loop;
    }

    // Run starts the cooldown at 6 s. At 20 fps the view steps one chunk in once it is over; back
    // at 60 fps it steps out to the chosen 12 again; with the setting off, slow frames keep 12.
    [Fact]
    public void AutoViewDistance_StepsInWhenSlow_OutToTheChosenWhenFast_HoldsWhenOff()
    {
        var sim = new Simulation(20240519, 256, 3);
        var settings = new Settings { ViewDistance = 12, AutoViewDistance = true };
        sim.SetViewDistance(12);
        object loop = NewLoop(sim, settings);
        Loop.GetField("avdCooldown")!.SetValue(loop, 6.0);
        var step = Loop.GetMethod("StepAutoViewDistance", Any)!;
        void Run(int frames, float dt) { for (int i = 0; i < frames; i++) step.Invoke(loop, [dt]); }

        Run(110, 0.05f);
        Assert.Equal(12, sim.ViewDistanceChunks);
        Run(20, 0.05f);
        Assert.Equal(11, sim.ViewDistanceChunks);
        Run(240, 1f / 60f);
        Assert.Equal(12, sim.ViewDistanceChunks);
        settings.AutoViewDistance = false;
        Run(200, 0.05f);
        Assert.Equal(12, sim.ViewDistanceChunks);
    }

    // A clicked option ("select:2", as the chat's button sets it) becomes the player's line and,
    // with no api key, NpcChat's keyword fallback answers it: "mee" makes the NPC follow.
    [Fact]
    public void ChosenChatOption_IsAnsweredByTheKeywordFallback()
    {
        var sim = new Simulation(20240519, 256, 3);
        var npc = sim.Entities.First(e => e?.Model != null);
        sim.OpenChatWith(npc);
        sim.ChatPendingAction = "select:2";
        Loop.GetMethod("AskChosenChatOption", Any)!.Invoke(NewLoop(sim, new Settings()), null);

        Assert.Null(sim.ChatPendingAction);
        Assert.Equal(sim.ChatOptions[2], sim.ChatLastPlayerLine);
        Assert.Equal("Tof, ik loop met je mee!", sim.ChatLastReply);
        Assert.False(sim.ChatWaitingForLlm);
        Assert.True(npc.Tamed);
    }
}
