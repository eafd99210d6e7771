using System.Numerics;
using System.Text.Json;
using ValteTor.Render;
using Xunit;
using static ValteTor.Render.NativeCityLifeCatalog;

namespace ValteTor.Tests;

/// <summary>The living street (NativeCityLifeRuntime through Jint), fed a cast the way NativeCityLife serialises it.</summary>
public class CityLifeTests
{
    // One placed set with a car standing in it (so one lane), one car to drive it, and walkers:
    // two beside the street and one far away.
    static string Cast(string format = "funcraft-native-motion-v1")
    {
        static FilmActorModelData Model(string id) => new(id, "straat-1", 12, [], [], []);
        var motion = new MotionData(format,
            [new CarData(Model("traffic-0"), false, 2f, 1.8f, 4.6f)],
            [
                new ResidentData(Model("resident-0"), 0, [], [4f, 0f, 6f], 0f),
                new ResidentData(Model("resident-1"), 0, [], [-6f, 0f, -5f], 1.5f),
                new ResidentData(Model("resident-2"), 0, [], [500f, 0f, 500f], 0f),
            ],
            [new { m = "straat-1", q = 1, c = new[] { 0f, 0f, 0f } }],
            new() { ["straat-1"] = [new { k = 0, c = new[] { 0f, 0.8f, 0f }, f = new[] { 1f, 0f }, s = new[] { 4f, 1.6f, 1.8f } }] });
        return JsonSerializer.Serialize(motion);
    }

    // The clock only runs forward: asking for the same time again, or an earlier one, gives the
    // same frame; two engines fed the same cast and clock agree. A frame holds the actors within
    // the radius of the focus, nearest first, each with its velocity.
    [Fact]
    public void Step_SameClockSameFrame_ActorsWithinTheRadius()
    {
        using var first = new NativeCityLifeRuntime(Cast());
        using var second = new NativeCityLifeRuntime(Cast());
        var focus = new Vector3(0, 0, 0);
        first.Step(1.5, focus, 60f, null);
        var frame = first.Step(4.0, focus, 60f, null);
        second.Step(1.5, focus, 60f, null);

        Assert.Equal(4.0, frame.Time);
        Assert.Equal(3, frame.Actors.Length);
        Assert.Equal(frame.Actors.Length, frame.Velocities.Length);
        Assert.Equal(frame.Actors, first.Step(4.0, focus, 60f, null).Actors);
        var late = first.Step(2.0, focus, 60f, null);
        Assert.Equal(4.0, late.Time);
        Assert.Equal(frame.Actors, late.Actors);
        Assert.Equal(frame.Actors, second.Step(4.0, focus, 60f, null).Actors);

        var distances = frame.Actors.Select(a => Vector2.Distance(new(a.Position.X, a.Position.Z), new(focus.X, focus.Z))).ToList();
        Assert.All(distances, d => Assert.True(d <= 60f, $"an actor {d:0.0} m away is outside the 60 m radius"));
        Assert.Equal(distances.Order(), distances);
        Assert.Contains(frame.Actors, a => a.Speed > 0);

        var far = first.Step(4.0, new Vector3(500, 0, 500), 40f, null);
        Assert.Single(far.Actors);
    }

    // What the runtime refuses: a cast of another format, and a clock or a radius outside the
    // bounds Step documents (40..760 m).
    [Fact]
    public void Runtime_RefusesUnknownCastAndInvalidClock()
    {
        var refused = Assert.ThrowsAny<Exception>(() => new NativeCityLifeRuntime(Cast("funcraft-native-motion-v0")));
        Assert.Contains("motion format", refused.Message);

        using var runtime = new NativeCityLifeRuntime(Cast());
        Assert.Throws<ArgumentException>(() => runtime.Step(double.NaN, Vector3.Zero, 60f, null));
        Assert.Throws<ArgumentException>(() => runtime.Step(1, Vector3.Zero, 30f, null));
        Assert.Equal(1.0, runtime.Step(1, Vector3.Zero, 760f, Vector3.Zero).Time);
    }
}
