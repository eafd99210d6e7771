/*
 * Loads a seasonal snow, ground-cover, winter-tint and string-light profile from JSON and turns it
 * into per-frame render choices. Current caches one parsed profile behind a lock and re-reads the
 * file on disk, or an embedded resource when it is absent, when its write time changes, checking
 * at most once a second. Read validates every value against fixed ranges and throws on anything
 * out of bounds. Resolve combines the profile with user settings, graphics preset and economy mode
 * into a State, and Winter blends scene colours toward a winter target.
 */
using System.Numerics;
using System.Text.Json;
using ValteTor.Core;

namespace ValteTor.Render;

/// <summary>Christmas profile: season, snow, ground cover, winter tint and lights.</summary>
internal sealed class NativeChristmas
{
    /// <summary>
    /// The season bounds are compared as month*100+day, and EconomyCap is the highest snow level
    /// allowed in economy mode.
    /// </summary>
    public int FromMonth, FromDay, ToMonth, ToDay, EconomyCap;
    /// <summary>
    /// Read always fills exactly four levels, and the index into this array is the snow level 0 to
    /// 3.
    /// </summary>
    public Level[] Levels = Array.Empty<Level>();
    /// <summary>
    /// This holds the highest snow level allowed for each graphics preset 0 to 3.
    /// </summary>
    public int[] PresetCap = new int[4];

    public float Box = 56, Opacity = 0.92f;
    public Vector2 Fall = new(1.1f, 2.0f), Wind = new(0.55f, 0.2f), Size = new(0.04f, 0.09f);
    public Vector3 SnowColour = Vector3.One, CoverColour = new(0.93f, 0.96f, 1.0f);
    public float CoverThreshold = 0.58f, CoverScale = 0.32f;
    public const int MaximumFlakes = 8000;
    public Vector3 WinterSky = new(0.7f, 0.8f, 0.94f), WinterFog = new(0.8f, 0.87f, 0.96f);
    public float WinterTint = 0.32f;

    /// <summary>
    /// These are bulb budgets where index 0 is used in economy mode and indices 1 to 3 are used for
    /// presets 0, 1 and 2 and up.
    /// </summary>
    public int[] Bulbs = new int[4];
    public Vector3[] LightColours = Array.Empty<Vector3>();
    public float Spacing = 1.1f, MinSpan = 4, MaxSpan = 34, Sag = 0.07f, Halo = 0.3f;
    public float Intensity = 1.15f, DayStrength = 0.12f, Twinkle = 0.35f, Range = 70;
    public int Crown = 4;
    public const int MaximumBulbs = 1500;

    /// <summary>
    /// Gate serialises all access to the cached profile and its reload bookkeeping below.
    /// </summary>
    private static readonly object Gate = new();
    private static NativeChristmas? _current;
    private static long _nextCheck;
    private static DateTime _stamp;
    private static bool _loaded;

    public static NativeChristmas Current
    {
        get
        {
            lock (Gate)
            {
                // This throttles the file-system check to once per 1000 ms of tick time, and
                // between checks the cached profile is returned unchanged.
                if (Environment.TickCount64 < _nextCheck) return _current!;
                _nextCheck = Environment.TickCount64 + 1000;
                string path = Path.Combine(AppContext.BaseDirectory, "scenes", "christmas.json");
                DateTime stamp = File.GetLastWriteTimeUtc(path);
                // The profile is reparsed only when the write time differs from the one last seen.
                // For a missing file the stamp stays constant, so the embedded fallback is read
                // once.
                if (_loaded && stamp == _stamp) return _current!;
                try
                {
                    using Stream? stream = File.Exists(path) ? File.OpenRead(path)
                        : typeof(NativeChristmas).Assembly.GetManifestResourceStream("FunCraft.Christmas.json");
                    if (stream == null) throw new InvalidDataException("Windows Christmas data is missing.");
                    // The cached profile is replaced only after Read has validated every field, so
                    // a half-read file never becomes current.
                    _current = Read(stream);
                    _stamp = stamp;
                    _loaded = true;
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine("Windows-kerstprofiel behouden: " + e.Message);
                    // The stamp is recorded even on failure, so the previous profile is kept and
                    // the same bad file is not reparsed every second until it is written again.
                    _loaded = true;
                    _stamp = stamp;
                }
                return _current!;
            }
        }
    }

    public readonly record struct Level(string Name, int Flakes, float Cover);
    public readonly record struct State(bool Active, int SnowLevel, int Flakes, float Cover,
        bool Lights, int Bulbs)
    {
        public static readonly State Off = new(false, 0, 0, 0, false, 0);
    }

    public bool InSeason(DateTime date)
    {
        // Example with a season from 1 December to 6 January: from is 1201 and to is 106, so from
        // > to takes the wrap-around branch. On 3 January now is 103, which is <= 106 and
        // therefore in season.
        int now = date.Month * 100 + date.Day;
        int from = FromMonth * 100 + FromDay, to = ToMonth * 100 + ToDay;
        return from <= to ? now >= from && now <= to : now >= from || now <= to;
    }

    public State Resolve(Settings settings, int graphicsPreset, bool economy, DateTime date)
    {
        string mode = Settings.NormaliseChristmasMode(settings?.ChristmasMode);
        // Snow is shown when the mode is "aan", or when it is "automatisch" and the date falls in
        // season. Every other mode gives State.Off.
        if (mode != "aan" && (mode != "automatisch" || !InSeason(date))) return State.Off;
        int preset = Math.Clamp(graphicsPreset, 0, 3);
        int wanted = Math.Clamp(settings!.ChristmasSnow, 0, 3);
        int cap = economy ? EconomyCap : PresetCap[preset];
        // Example: preset 1 with PresetCap[1] = 2 and a wanted level of 3 selects level 2. Both
        // values lie in 0 to 3, so Levels[selected] is in range.
        int selected = Math.Min(wanted, cap);
        bool lightsWanted = settings.ChristmasLights;
        // Economy mode uses budget 0. Otherwise preset 0 uses budget 1 and presets 2 and 3 both
        // use budget 3. Lights count as on only if they are wanted and the budget is above zero.
        int bulbs = lightsWanted ? Bulbs[economy ? 0 : Math.Min(3, preset + 1)] : 0;
        // Economy keeps the level's ground cover but drops falling flakes to zero.
        return new State(true, selected, economy ? 0 : Levels[selected].Flakes,
            Levels[selected].Cover, lightsWanted && bulbs > 0, bulbs);
    }

    public Vector3 Winter(Vector3 colour, Vector3 target)
    {
        // These are the Rec. 709 luma weights.
        float Luma(Vector3 c) => c.X * 0.2126f + c.Y * 0.7152f + c.Z * 0.0722f;
        // Keep the original shaded brightness instead of washing every block to white.
        float preserve = Luma(colour) / MathF.Max(Luma(target), 0.001f);
        // Example: colour luma 0.4 and target luma 0.8 give preserve 0.5, so the target is halved
        // before the result moves WinterTint (0.32 by default) of the way toward it.
        return colour + (target * preserve - colour) * WinterTint;
    }

    internal static NativeChristmas Read(Stream stream)
    {
        using MemoryStream memory = new();
        byte[] buffer = new byte[4096];
        int read;
        // The input is copied in 4096-byte chunks, and the read stops with an error once it would
        // exceed 64 KiB.
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            if (memory.Length + read > 65536) throw new InvalidDataException("Christmas profile is too large.");
            memory.Write(buffer, 0, read);
        }
        using JsonDocument document = JsonDocument.Parse(memory.ToArray());
        JsonElement root = document.RootElement;
        // Only the "funcraft-christmas-v1" format tag is accepted.
        if (root.GetProperty("format").GetString() != "funcraft-christmas-v1")
            throw new InvalidDataException("Unknown Christmas format.");
        NativeChristmas data = new();
        // Each helper throws InvalidDataException naming the field, and a missing property or
        // wrong JSON type throws from the JsonElement accessors.
        float Bounded(JsonElement parent, string name, float min, float max)
        {
            float value = parent.GetProperty(name).GetSingle();
            if (!float.IsFinite(value) || value < min || value > max)
                throw new InvalidDataException("Invalid Christmas value: " + name);
            return value;
        }
        int Whole(JsonElement parent, string name, int min, int max)
        {
            int value = parent.GetProperty(name).GetInt32();
            if (value < min || value > max) throw new InvalidDataException("Invalid Christmas value: " + name);
            return value;
        }
        Vector3 Colour(JsonElement element)
        {
            float Part(int index)
            {
                float value = element[index].GetSingle();
                if (!float.IsFinite(value) || value is < 0 or > 1) throw new InvalidDataException("Invalid Christmas colour.");
                return value;
            }
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 3) throw new InvalidDataException("Invalid Christmas colour.");
            return new(Part(0), Part(1), Part(2));
        }
        Vector2 Pair(JsonElement element, float min, float max)
        {
            if (element.ValueKind != JsonValueKind.Array || element.GetArrayLength() != 2)
                throw new InvalidDataException("Invalid Christmas pair.");
            float a = element[0].GetSingle(), b = element[1].GetSingle();
            // Only the first value is checked against min and only the second against max, and for
            // a non-negative min the first may not exceed the second.
            if (!float.IsFinite(a) || !float.IsFinite(b) || a < min || b > max || a > b && min >= 0)
                throw new InvalidDataException("Invalid Christmas pair.");
            return new(a, b);
        }
        JsonElement season = root.GetProperty("season");
        data.FromMonth = Whole(season, "fromMonth", 1, 12);
        data.FromDay = Whole(season, "fromDay", 1, 31);
        data.ToMonth = Whole(season, "toMonth", 1, 12);
        data.ToDay = Whole(season, "toDay", 1, 31);

        JsonElement snow = root.GetProperty("snow");
        JsonElement levels = snow.GetProperty("levels");
        if (levels.GetArrayLength() != 4) throw new InvalidDataException("Christmas needs four snow levels.");
        data.Levels = new Level[4];
        for (int i = 0; i < 4; i++)
        {
            JsonElement item = levels[i];
            data.Levels[i] = new Level(item.GetProperty("name").GetString() ?? "",
                Whole(item, "flakes", 0, MaximumFlakes), Bounded(item, "cover", 0, 1));
            // Level 0 is the off level, so it must have zero flakes and zero cover.
            if (i == 0 && (data.Levels[0].Flakes != 0 || data.Levels[0].Cover != 0))
                throw new InvalidDataException("Christmas level Uit must be empty.");
        }
        JsonElement caps = snow.GetProperty("presetCap");
        if (caps.GetArrayLength() != 4) throw new InvalidDataException("Christmas needs four preset caps.");
        for (int i = 0; i < 4; i++)
        {
            int value = caps[i].GetInt32();
            if (value is < 0 or > 3) throw new InvalidDataException("Invalid Christmas cap.");
            data.PresetCap[i] = value;
        }
        data.EconomyCap = Whole(snow, "economyCap", 0, 3);
        data.Box = Bounded(snow, "box", 16, 120);
        data.Fall = Pair(snow.GetProperty("fall"), 0.2f, 6);
        JsonElement wind = snow.GetProperty("wind");
        // Wind is read directly instead of through Pair, because its components may be negative
        // and are only limited to magnitude 6.
        data.Wind = new(wind[0].GetSingle(), wind[1].GetSingle());
        if (!float.IsFinite(data.Wind.X) || !float.IsFinite(data.Wind.Y) || MathF.Abs(data.Wind.X) > 6 || MathF.Abs(data.Wind.Y) > 6)
            throw new InvalidDataException("Invalid Christmas wind.");
        data.Size = Pair(snow.GetProperty("size"), 0.005f, 0.5f);
        data.SnowColour = Colour(snow.GetProperty("colour"));
        data.Opacity = Bounded(snow, "opacity", 0, 1);

        JsonElement cover = root.GetProperty("cover");
        data.CoverColour = Colour(cover.GetProperty("colour"));
        data.CoverThreshold = Bounded(cover, "threshold", 0, 1);
        data.CoverScale = Bounded(cover, "scale", 0.02f, 4);

        JsonElement winter = root.GetProperty("winter");
        data.WinterSky = Colour(winter.GetProperty("sky"));
        data.WinterFog = Colour(winter.GetProperty("fog"));
        data.WinterTint = Bounded(winter, "tint", 0, 1);

        JsonElement lights = root.GetProperty("lights");
        JsonElement bulbs = lights.GetProperty("bulbs");
        if (bulbs.GetArrayLength() != 4) throw new InvalidDataException("Christmas needs four bulb budgets.");
        for (int i = 0; i < 4; i++)
        {
            int value = bulbs[i].GetInt32();
            if (value < 0 || value > MaximumBulbs) throw new InvalidDataException("Invalid Christmas bulb budget.");
            data.Bulbs[i] = value;
        }
        JsonElement colours = lights.GetProperty("colours");
        // A count from one to eight colours is accepted.
        if (colours.GetArrayLength() is < 1 or > 8) throw new InvalidDataException("Christmas needs one to eight light colours.");
        data.LightColours = new Vector3[colours.GetArrayLength()];
        for (int i = 0; i < data.LightColours.Length; i++) data.LightColours[i] = Colour(colours[i]);
        data.Spacing = Bounded(lights, "spacing", 0.3f, 5);
        data.MinSpan = Bounded(lights, "minSpan", 1, 20);
        data.MaxSpan = Bounded(lights, "maxSpan", 5, 80);
        // MinSpan must stay strictly below MaxSpan even though their allowed ranges overlap
        // between 5 and 20.
        if (data.MinSpan >= data.MaxSpan) throw new InvalidDataException("Invalid Christmas span.");
        data.Sag = Bounded(lights, "sag", 0, 0.3f);
        data.Halo = Bounded(lights, "halo", 0.05f, 1);
        data.Intensity = Bounded(lights, "intensity", 0.1f, 3);
        data.DayStrength = Bounded(lights, "dayStrength", 0, 1);
        data.Twinkle = Bounded(lights, "twinkle", 0, 1);
        data.Range = Bounded(lights, "range", 20, 150);
        data.Crown = Whole(lights, "crown", 0, 8);
        return data;
    }
}
