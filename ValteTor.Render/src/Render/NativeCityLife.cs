/*
 * Runs a set of embedded JavaScript street modules inside a Jint engine and turns each simulated
 * frame into typed actor and velocity arrays. The engine runs in strict mode with limits on
 * recursion, memory, statement count and run time, and it stops when the given token is cancelled.
 * The constructor registers the modules, calls the entry module's initialize with a snapshot, and
 * keeps its frame, residents and diagnostics functions. Step then calls frame and checks the
 * returned JSON before converting it. Every script call goes through Invoke, so a cancelled token
 * surfaces as OperationCanceledException.
 */
using System;
using System.IO;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using Jint;
using Vortice.Mathematics;

namespace ValteTor.Render;

// The native client imports the unchanged street/crowd/traffic modules inside a locked engine and reads back the
// actors and velocities of each timed frame.
public sealed record NativeCityLifeFrame(double Time, NativeCinematicActor[] Actors, Vector4[] Velocities, int Parts, long Triangles);

public sealed class NativeCityLifeRuntime : IDisposable
{
    readonly Engine _engine;
    readonly Jint.Native.JsValue _frame, _residents, _diagnostics;
    readonly CancellationToken _cancellation;
    /// <summary>
    /// Only an engine cancellation raised while our own token is cancelled is translated; any other
    /// script error propagates unchanged.
    /// </summary>
    Jint.Native.JsValue Invoke(Jint.Native.JsValue function, params object[] args)
    {
        try { return _engine.Invoke(function, args); }
        catch (Jint.Runtime.ExecutionCanceledException) when (_cancellation.IsCancellationRequested) { throw new OperationCanceledException(_cancellation); }
    }

    /// <summary>
    /// Builds the manifest name from a fixed prefix plus the file name, and throws instead of
    /// returning null when the resource is absent.
    /// </summary>
    public static string Resource(string name)
    {
        using Stream stream = typeof(NativeCityLifeRuntime).Assembly.GetManifestResourceStream("FunCraft.CityLife/" + name)
            ?? throw new InvalidDataException("Missing embedded street module: " + name);
        using StreamReader reader = new(stream); return reader.ReadToEnd();
    }

    public NativeCityLifeRuntime(string json, CancellationToken cancellation = default)
    {
        // The size is measured in UTF-8 bytes, not characters, against 8 × 1024 × 1024 =
        // 8,388,608.
        if (System.Text.Encoding.UTF8.GetByteCount(json) > 8 * 1024 * 1024) throw new InvalidDataException("Native city-life snapshot exceeds 8 MiB.");
        _cancellation = cancellation;
        _engine = new Engine(o => o.Strict().LimitRecursion(64).LimitMemory(96 * 1024 * 1024).MaxStatements(10_000_000).TimeoutInterval(TimeSpan.FromSeconds(8)).CancellationToken(cancellation));
        try
        {
            string[] names = ["city-life-streets.js", "city-life-crowd.js", "city-life-sim.js", "city-traffic-obstacles.js", "native-city-life.js"];
            foreach (string name in names)
            {
                string source = Resource(name);
                // Rewrites an exact single-quoted specifier such as './city-life-crowd.js' to
                // 'city-life-crowd.js', so imports match the keys registered by Modules.Add.
                foreach (string other in names) source = source.Replace("'./" + other + "'", "'" + other + "'");
                _engine.Modules.Add(name, source);
            }
            // Importing happens only after all five modules are registered, because the entry
            // module depends on the others.
            Jint.Native.Object.ObjectInstance module = _engine.Modules.Import("native-city-life.js");
            Invoke(module.Get("initialize"), json);
            _frame = module.Get("frame"); _residents = module.Get("residents"); _diagnostics = module.Get("diagnostics");
        }
        catch (Jint.Runtime.ExecutionCanceledException) when (cancellation.IsCancellationRequested) { _engine.Dispose(); throw new OperationCanceledException(cancellation); }
        catch { _engine.Dispose(); throw; }
    }
    /// <summary>
    /// The callback takes a raw JSON string and returns nothing to the caller.
    /// </summary>
    public void SetResidents(string json) => Invoke(_residents, json);
    public string Diagnostics() => Invoke(_diagnostics).AsString();
    public NativeCityLifeFrame Step(double time, Vector3 focus, float radius, Vector3? person)
    {
        if (!double.IsFinite(time) || time < 0 || !float.IsFinite(radius) || radius < 40 || radius > 760)
            throw new ArgumentException("Invalid native street clock/focus.");
        // Only the X and Z components are passed on. Without a person, the call sends 0, 0 and
        // false.
        string json = Invoke(_frame, time, focus.X, focus.Z, radius, person?.X ?? 0, person?.Z ?? 0, person.HasValue).AsString();
        // Bound the shared street simulation frame before parsing it.
        if (json.Length > 131072) throw new InvalidDataException("Native street frame exceeds its bound.");
        using JsonDocument document = JsonDocument.Parse(json);
        JsonElement root = document.RootElement, a = root.GetProperty("actors"), v = root.GetProperty("velocities");
        int count = a.GetArrayLength();
        // At most 128 actors are accepted, and each one needs exactly one velocity row at the same
        // index.
        if (count > 128 || v.GetArrayLength() != count) throw new InvalidDataException("Native street actor count exceeded.");
        NativeCinematicActor[] actors = new NativeCinematicActor[count];
        Vector4[] velocities = new Vector4[count];
        for (int i = 0; i < count; i++)
        {
            JsonElement e = a[i];
            // Each actor is an array of exactly 11 values. The first six go to the constructor in
            // order, and the remaining five fill the settable properties.
            if (e.GetArrayLength() != 11) throw new InvalidDataException("Invalid native street actor.");
            actors[i] = new NativeCinematicActor(e[0].GetInt32(), e[1].GetInt32(), new Vector3(e[2].GetSingle(), e[3].GetSingle(), e[4].GetSingle()), e[5].GetSingle())
            {
                Action = e[6].GetInt32(), Phase = e[7].GetSingle(), Walked = e[8].GetSingle(), Speed = e[9].GetSingle(), Travelled = e[10].GetDouble()
            };
            JsonElement m = v[i];
            velocities[i] = new Vector4(m[0].GetSingle(), m[1].GetSingle(), m[2].GetSingle(), m[3].GetSingle());
        }
        // The returned time is the one the script reports, not the requested time.
        return new(root.GetProperty("time").GetDouble(), actors, velocities, root.GetProperty("parts").GetInt32(), root.GetProperty("triangles").GetInt64());
    }
    public void Dispose() => _engine.Dispose();
}
