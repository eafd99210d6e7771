using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using ValteTor.Core;
using ValteTor.Game;
using ValteTor.Render;
using ValteTor.Ui;
using Xunit;

namespace ValteTor.Tests;

/// <summary>
/// The HUD top bar from hud.json, through KitHudClick, which the window's pointer handling
/// (GameLoop.HandlePointer) calls for a click outside the menus; the handling itself reads the
/// WinForms window and the keys from user32, which this host lacks.
/// </summary>
[Collection(ProcessStateCollection.Name)]
public class HudTopBarClickTests
{
    // KitUpdateHud lays the bar out, then paints it (GDI+) and uploads it (Direct3D), which this
    // host lacks, so it stops there on a renderer with no device; the bar it laid out stays. Its
    // size and place on screen are then set as the rest of KitUpdateHud and the render pass set
    // them. A click at a button's centre runs that button, and Pause stays shut.
    [Fact]
    public void ClickOnABarButton_RunsItsAction_AndOpensNoPause()
    {
        var sim = new Simulation(20240519, 256, 3) { PointerMode = true };
        var settings = new Settings();
        var rend = (WorldRenderer)RuntimeHelpers.GetUninitializedObject(typeof(WorldRenderer));
        Record.Exception(() => Program.KitUpdateHud(rend, sim, settings));
        var bar = (UiLayoutResult)typeof(Program).GetField("_kitBarLayout", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        var logical = WorldRenderer.HudBarLogicalSize;
        WorldRenderer.HudBarLogicalSize = (bar.Width, bar.Height);
        sim.HudMenuRectNdc = WorldRenderer.HudControlRects(1920, 1080, true).controls;
        var (left, bottom, right, top) = sim.HudMenuRectNdc;
        bool Click(string command)
        {
            var r = bar.Buttons.Single(b => b.Command == command).Rect;
            float x = left + (r.X + r.Width / 2f) / bar.Width * (right - left);
            float y = top - (r.Y + r.Height / 2f) / bar.Height * (top - bottom);
            return Program.KitHudClick(rend, sim, settings, x, y);
        }
        try
        {
            Assert.True(Click("camera.toggle"));
            Assert.True(sim.FootThirdPersonFor(1));
            Assert.True(Click("screen.games"));
            Assert.True(sim.GamesOpen);
            Assert.False(sim.PauseOpen);
        }
        finally { WorldRenderer.HudBarLogicalSize = logical; }
    }

    // A story prop being placed leaves the figure's hands at progress 0 and rests on its spot at
    // 1; one being fetched goes the other way.
    [Fact]
    public void StoryProp_PlacingStartsHeld_FetchingStartsPlaced()
    {
        var blend = typeof(WorldRenderer).GetMethod("StoryPropBlend", BindingFlags.NonPublic | BindingFlags.Static)!;
        float X(TownStoryPropPhase phase, float progress)
            => ((Matrix4x4)blend.Invoke(null, [Matrix4x4.Identity, Matrix4x4.CreateTranslation(10, 0, 0), phase, progress])!).M41;
        Assert.Equal((0f, 10f), (X(TownStoryPropPhase.Placing, 0), X(TownStoryPropPhase.Placing, 1)));
        Assert.Equal((10f, 0f), (X(TownStoryPropPhase.Fetching, 0), X(TownStoryPropPhase.Fetching, 1)));
    }
}
