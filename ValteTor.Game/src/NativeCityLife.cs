using System.Numerics;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

/// <summary>
/// The living street of the real town in the native client: the town's own cars and inhabitants
/// are handed to the embedded street simulation (<see cref="NativeCityLifeRuntime"/>), which runs
/// on a worker thread one frame ahead of the game clock. Each finished frame is given to the
/// renderer as moving actors, and the standing source figures those actors replace are hidden.
/// The cast is rebuilt whenever the world, its placed sets, its removed parts or the crowd share
/// change; a world without a town has no live actors.
/// </summary>
internal sealed class NativeCityLife : IDisposable
{
    /// <summary>Share of the inhabitants that walk the streets (the crowd setting, 0.2..1).</summary>
    public static float CrowdShare = 1f;

    private readonly Action<string> _log;
    private readonly CancellationTokenSource _cancel = new();
    private NativeCityLifeRuntime _runtime;
    private Task<NativeCityLifeRuntime> _starting;
    private Task<NativeCityLifeFrame> _pending;
    private World _world;
    private (int Sets, int Removed, float Crowd) _signature;
    private Vector3 _origin;
    private NativeCinematicHiddenPart[] _masks = [];
    private bool _masksApplied;

    public NativeCityLife(Action<string> log)
    {
        _log = log ?? (_ => { });
    }

    /// <summary>True once a street frame for the current cast has been handed to the renderer.</summary>
    public bool Ready { get; private set; }

    /// <summary>The last street frame read back, with actor positions in world space.</summary>
    public NativeCityLifeFrame LastFrame { get; private set; } = new(0, [], [], 0, 0);

    /// <summary>Street time in seconds; it only moves while the game moves.</summary>
    public double Clock { get; private set; }

    /// <summary>Why the street could not run for the current world, or null.</summary>
    public string Error { get; private set; }

    /// <summary>How often the cast was built.</summary>
    public int Rebuilds { get; private set; }

    /// <summary>Source figure parts hidden now because live actors stand in for them.</summary>
    public int HiddenParts => _masksApplied ? _masks.Length : 0;

    /// <summary>The source figure parts the current cast replaces.</summary>
    public IReadOnlyCollection<NativeCinematicHiddenPart> SourceMasks => _masks;

    /// <summary>
    /// One game frame: rebuilds the cast when the town changed, moves the street clock by the
    /// frame time and asks the worker for the frame at the new clock.
    /// </summary>
    public void Update(Simulation sim, WorldRenderer renderer, float dt)
    {
        var world = sim.World;
        var signature = (world.PlacedTownSets.Count, Enumerable.Count(world.RemovedRealTownParts), CrowdShare);
        if (!ReferenceEquals(world, _world) || signature != _signature)
        {
            _world = world;
            _signature = signature;
            Rebuild(sim, renderer);
        }
        if (Error != null) return;
        try
        {
            if (_runtime == null)
            {
                if (_starting == null || !_starting.IsCompleted) return;
                _runtime = _starting.GetAwaiter().GetResult();
                _starting = null;
            }
            if (dt > 0) Clock += dt;
            ReadReadyFrame(renderer);
            if (_pending == null && (!Ready || LastFrame.Time < Clock))
            {
                var runtime = _runtime;
                double time = Clock;
                Vector3 focus = sim.Camera.Eye - _origin;
                Vector3 person = sim.Player.Position - _origin;
                float radius = Math.Clamp(sim.Camera.Far, 40f, 760f);
                _pending = Task.Run(() => runtime.Step(time, focus, radius, person), _cancel.Token);
            }
        }
        catch (Exception ex)
        {
            Fail(renderer, ex);
        }
    }

    /// <summary>Takes a finished street frame, if there is one, and hands its actors to the renderer.</summary>
    public void ReadReadyFrame(WorldRenderer renderer)
    {
        if (_pending == null || !_pending.IsCompleted) return;
        var task = _pending;
        _pending = null;
        try
        {
            var frame = task.GetAwaiter().GetResult();
            var actors = new NativeCinematicActor[frame.Actors.Length];
            for (int i = 0; i < actors.Length; i++)
                actors[i] = frame.Actors[i] with { Position = frame.Actors[i].Position + _origin };
            LastFrame = frame with { Actors = actors };
            if (!_masksApplied)
            {
                renderer.SetNativeCinematicHiddenParts(_world, _masks);
                _masksApplied = true;
            }
            renderer.SetNativeCinematicActors(actors);
            renderer.NativeCinematicSeconds = LastFrame.Time;
            Ready = true;
        }
        catch (Exception ex)
        {
            Fail(renderer, ex);
        }
    }

    private void Rebuild(Simulation sim, WorldRenderer renderer)
    {
        Rebuilds++;
        Stop(renderer);
        Error = null;
        var pack = RealTownPack.Shared;
        if (pack == null || sim.World.PlacedTownSets.Count == 0) return;
        try
        {
            _origin = new Vector3(BrickRealTownPlan.OriginX, 41, BrickRealTownPlan.OriginZ);
            var motion = NativeCityLifeCatalog.FilmMotionContext(sim, pack, _origin);
            // The crowd setting thins the inhabitants; the cars always drive.
            int walkers = (int)MathF.Ceiling(motion.Residents.Count * Math.Clamp(CrowdShare, 0f, 1f));
            motion = motion with { Residents = motion.Residents.Take(walkers).ToList() };
            if (motion.Vehicles.Count == 0 && motion.Residents.Count == 0) return;
            // Actors name their model by index: the cars first, then the inhabitants.
            renderer.SetNativeCinematicModels(motion.Vehicles.Select(v => v.Model.Native)
                .Concat(motion.Residents.Select(r => r.Model.Native)).ToArray());
            _masks = motion.Residents
                .SelectMany(r => r.Indices.Select(i => new NativeCinematicHiddenPart(r.Slot, i)))
                .Distinct().ToArray();
            string json = JsonSerializer.Serialize(motion);
            var token = _cancel.Token;
            _starting = Task.Run(() => new NativeCityLifeRuntime(json, token), token);
        }
        catch (Exception ex)
        {
            Fail(renderer, ex);
        }
    }

    /// <summary>Ends the current cast: no actors, no hidden figures, no pending frame.</summary>
    private void Stop(WorldRenderer renderer)
    {
        Ready = false;
        // The engine is not shared between threads: a step still running finishes first, and an
        // engine still starting is disposed when it is done.
        try { _pending?.Wait(); } catch { }
        _pending = null;
        _starting?.ContinueWith(t => t.Result.Dispose(), TaskContinuationOptions.OnlyOnRanToCompletion);
        _starting = null;
        _runtime?.Dispose();
        _runtime = null;
        renderer.SetNativeCinematicActors([]);
        if (_masksApplied && _world != null) renderer.SetNativeCinematicHiddenParts(_world, []);
        _masksApplied = false;
        _masks = [];
        LastFrame = new(Clock, [], [], 0, 0);
    }

    private void Fail(WorldRenderer renderer, Exception ex)
    {
        if (ex is AggregateException { InnerException: { } inner }) ex = inner;
        Stop(renderer);
        Error = ex.Message;
        // Logged once per cast: the street stays still until the town changes again.
        _log("levende stad uit: " + ex.Message);
    }

    public void Dispose()
    {
        _cancel.Cancel();
        try { _starting?.Wait(1000); } catch { }
        try { _pending?.Wait(1000); } catch { }
        if (_starting is { IsCompletedSuccessfully: true }) _starting.Result.Dispose();
        _runtime?.Dispose();
        _runtime = null;
        _cancel.Dispose();
    }
}
