using System.Numerics;
using System.Text.Json;
using ValteTor.Core;
using static System.Math;

namespace ValteTor.Render;

/// <summary>Single native Windows presentation decision; Linux keeps its CPU renderer.</summary>
/// <remarks>Brightness, atmosphere and stylistic choices are centralised in presentation.json.</remarks>
internal sealed record NativeWorldPresentation(
    bool Enabled, float SunHeight, float ClearFogDensity,
    bool GroundEnabled = false, double ReliefErrorPixels = 2,
    double ReliefRangeMetres = 6000)
{
    // Order in all vectors: A,B,C,D. Existing palette strength is A, its warmth B,
    // shadow coolness C and darkest-accent retention D; all default to off.
    // Tone holds glare, green restraint, contrast and exposure trim. Those keep the
    // established FunCraft flat palette but prevent it from reading
    // milky or washed in the native renderer's brighter atmosphere.
    public Vector4 Grade { get; init; }
    /// <summary>
    /// Tone defaults leave glare and green restraint off and contrast and exposure at 1, which is
    /// neutral; these match the fallbacks used by Read.
    /// </summary>
    public Vector4 Tone { get; init; } = new(0f, 0f, 1f, 1f);
    // A = strength, B = fresh swell edge, C = coast whitening and D =
    // light/deep turquoise distance. Position taps remain in the shader,
    // so rotating the camera cannot reset the swell.
    public Vector4 Water { get; init; } = new(1f, 0f, .42f, 48f);

    // Native-only extension of the shared presentation manifest.
    public Vector4 Terrain { get; init; } = new(0f, 0f, 18f, 0f);
    // A = real lava emission, B = gentle heat diffusion, zero disables.
    public Vector4 TerrainExtra { get; init; }
    public Vector2 RoadPaint { get; init; } = new(.15f, .5f);

    /// <summary>
    /// Gate serialises reload checks so concurrent readers never see a half-updated snapshot.
    /// </summary>
    static readonly object Gate = new();
    static NativeWorldPresentation _current = new(false, .74f, .0007f);
    static long _nextCheck;
    static DateTime _stamp;
    static bool _loaded;

    public static NativeWorldPresentation Current { get {
        lock (Gate) {
            // The settings file is stat'ed at most once per second; callers in between get the
            // cached record.
            if (Environment.TickCount64 < _nextCheck) return _current;
            _nextCheck = Environment.TickCount64 + 1000;
            string path = Path.Combine(AppContext.BaseDirectory,"scenes","presentation.json");
            DateTime stamp = File.GetLastWriteTimeUtc(path);
            // An unchanged timestamp skips parsing; a missing file yields the same sentinel
            // timestamp every time, so the embedded resource is read only once.
            if (_loaded && stamp == _stamp) return _current;
            try {
                using var f=File.Exists(path)?File.OpenRead(path):
                    typeof(NativeWorldPresentation).Assembly.GetManifestResourceStream("FunCraft.Presentation.json")
                    ?? throw new InvalidDataException("Windows presentation data is missing.");
                // The snapshot and stamp change together and only after a full successful parse;
                // any failure keeps the previous settings and retries after the next interval.
                _current=Read(f); _stamp=stamp; _loaded=true;
            }
            catch(Exception error) { Console.Error.WriteLine("Windows-presentatie behouden: "+error.Message); }
            return _current;
        }
    }}
    /// <summary>
    /// Throws InvalidDataException on an unknown format, an oversize file or an out-of-range value;
    /// required keys missing throw from GetProperty.
    /// </summary>
    internal static NativeWorldPresentation Read(Stream stream)
    {
        // An absent key returns the fallback, but a present value outside [min,max] or non-finite
        // rejects the whole file rather than clamping.
        float Value(JsonElement parent,string name,float fallback,float min,float max)
        { if(!parent.TryGetProperty(name,out var value)) return fallback; float v=value.GetSingle();
          if(!float.IsFinite(v)||v<min||v>max) throw new InvalidDataException("Invalid presentation value: "+name);
          return v; }
        // A missing section comes back as default(JsonElement), whose kind is Undefined;
        // TryGetProperty on it would throw, so every key in it falls back.
        float Optional(JsonElement parent,string name,float fallback,float min,float max)
            => parent.ValueKind==JsonValueKind.Undefined?fallback:Value(parent,name,fallback,min,max);
        // The stream is copied with a 64 KiB cap before parsing, so an oversized file fails
        // without being fully buffered.
        using var ms=new MemoryStream(); var chunk=new byte[4096]; int read;
        while((read=stream.Read(chunk,0,chunk.Length))>0)
        { if(ms.Length+read>65536) throw new InvalidDataException("Presentation is too large."); ms.Write(chunk,0,read); }
        using var doc=JsonDocument.Parse(ms.ToArray()); var root=doc.RootElement;
        if(root.GetProperty("format").GetString()!="funcraft-presentation-v1") throw new InvalidDataException("Unknown presentation format.");
        float sun=root.GetProperty("sunHeight").GetSingle(), fog=root.GetProperty("atmosphere").GetProperty("clearFogDensity").GetSingle();
        var ground=root.GetProperty("ground");
        double reliefError=ground.GetProperty("reliefErrorPixels").GetDouble();
        double range=ground.GetProperty("reliefRangeMetres").GetDouble();
        if(!float.IsFinite(sun)||sun<.1f||sun>1f||!float.IsFinite(fog)||fog<0f||fog>.001f)
            throw new InvalidDataException("Invalid presentation sunlight or air density.");
        if(!double.IsFinite(reliefError)||reliefError<.5||reliefError>16||!double.IsFinite(range)||range<1500||range>12000)
            throw new InvalidDataException("Invalid ground projection.");
        // A section that exists but is not an object is an error; only complete absence means
        // defaults.
        JsonElement Section(string name)
        { if(!root.TryGetProperty(name,out var value)) return default;
          if(value.ValueKind!=JsonValueKind.Object) throw new InvalidDataException("Invalid presentation section: "+name);
          return value; }
        JsonElement tone=Section("tone"), water=Section("water"), terrain=Section("terrain");
        var road=Section("road");
        return new(root.GetProperty("enabled").GetBoolean(),sun,fog,
            ground.GetProperty("enabled").GetBoolean(),reliefError,range) {
            Grade=new(Value(root,"gradeStrength",0,0,1),
                Value(root,"warmth",0,0,.25f),Value(root,"shadowCool",0,0,.25f),
                Value(root,"darks",0,0,.5f)),
            Tone=new(Value(root,"glare",0,0,.5f),Value(root,"greenRestraint",0,0,.5f),
                Optional(tone,"contrast",1,1,1.5f),
                Optional(tone,"exposure",1,.7f,1.2f)),
        Water=new(Optional(water,"sunGlare",1,0,3),Optional(water,"swellStrength",0,0,2),
            Optional(water,"coastBrightness",.42f,0,1),Optional(water,"turquoiseReach",48,8,120)),
        Terrain=new(Optional(terrain,"rockColourStrength",0,0,1),
            Optional(terrain,"strataStrength",0,0,1),
            Optional(terrain,"strataMetres",18,4,128),
            Optional(terrain,"detailRetention",0,0,1)),
        TerrainExtra=new(Optional(terrain,"lavaStrength",0,0,1),
            Optional(terrain,"rockWarmth",0,0,1),
            0,0),
        RoadPaint=new(Optional(road,"lineWidthMetres",.15f,.04f,.25f),
            Optional(road,"crossingWidthMetres",.5f,.2f,.6f))};
    }
    internal GroundPresentationSettings GroundProjection(int height,double fov,double aspect,
        float bias)
    {
        // Ultra raises clarity only through the presentation-only bias: the same
        // square ball has sharp horizontal structure without a 16K bake cliff.
        bias=Clamp(bias,.5f,6f);
        // Height rounds to a multiple of 16 clamped to 64..8192; height 1000 gives 62.5, rounded
        // to 63, giving 1008.
        int side=Clamp((int)Round(height/16.0,MidpointRounding.AwayFromZero)*16,64,8192);
        // A higher bias lowers the allowed relief error: 2 pixels with bias 4 gives 0.5.
        double total=ReliefErrorPixels/bias;
        double biased=Clamp(total,.5,16);
        // When the error clamp bites, the sky size scales by biased/total to compensate; with
        // error 2 and bias 6, total is 0.333 and biased 0.5, so side 1008 becomes 1504.
        int sky=Clamp((int)Round(side*biased/total/16.0,MidpointRounding.AwayFromZero)*16,64,8192);
        // FOV is snapped to quarter units and aspect to hundredths, presumably so small jitter
        // does not produce a different settings value.
        return new GroundPresentationSettings(Enabled&&GroundEnabled,biased,
            Clamp(ReliefRangeMetres*bias,1500,12000),sky,Round(fov*4)/4,
            Round(aspect*100)/100);
    }
    internal static Vector3 LowerSun(Vector3 sun,Vector3 up,float limit)
    {
        sun=NativeSunLighting.Direction(sun); up=NativeSunLighting.Direction(up);
        // A sun already at or below the limit is returned unchanged; only higher suns are pulled
        // down.
        float elevation=Vector3.Dot(sun,up); if(elevation<=limit) return sun;
        var horizontal=sun-up*elevation;
        // Straight overhead there is no horizontal direction to tilt along, so the sun is left as
        // is; otherwise it keeps its azimuth at elevation exactly limit.
        return horizontal.LengthSquared()<1e-8f? sun:
            Vector3.Normalize(horizontal)*MathF.Sqrt(MathF.Max(0,1-limit*limit))+up*limit;
    }
    internal static Vector3 Horizon(Vector3 fog,float sunHeight,float wet)
    {
        // Smoothstep over sun heights 0.12..0.42; at 0.27 daylight is 0.5, so the horizon moves
        // 34% toward the sky blue when dry.
        float daylight=Clamp((sunHeight-.12f)/.3f,0,1); daylight=daylight*daylight*(3-2*daylight);
        return Vector3.Lerp(fog,new Vector3(.68f,.84f,.97f),daylight*.68f*(1-Clamp(wet,0,1)));
    }
    /// <summary>
    /// Full day and dry air reach ClearFogDensity; wet 1 or night keeps the scene's own density.
    /// </summary>
    internal float Density(float original,float day,float wet)
        => Enabled ? original+(ClearFogDensity-original)*Clamp(day,0,1)*(1-Clamp(wet,0,1)) : original;
    // Native Photo Mode owns a separate, bounded focus-atmosphere signal. It is
    // deliberately independent from Native Daylight and quality density, so a
    // custom bright-sky scene cannot paint over the focus range and Enter remains
    // reserved for atmosphere rather than also toggling the full presentation.
    internal static float PhotoDensity(float original,float focus,bool photo)
        => photo && float.IsFinite(focus) && focus>0 ? MathF.Min(original,.03f/MathF.Max(1,focus)) : original;
}
