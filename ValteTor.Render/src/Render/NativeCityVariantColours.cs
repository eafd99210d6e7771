/*
 * Recolours city model variants by swapping a model's colour roles for the colours of a named
 * palette. Read parses and bounds-checks a JSON document of palettes and per-model roles. Current
 * keeps one shared instance, rechecks its source at most once a second, and keeps the old instance
 * when a reload fails. For turns a variant id into a Mapping, cached per instance, whose Colour
 * swaps near-matching packed colours.
 */
using System.Text.Json;
namespace ValteTor.Render;

internal sealed class NativeCityVariantColours
{
    /// <summary>
    /// Gate serialises Current's throttle time, file stamp and instance swap.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// The empty starting instance at revision 0 makes For return Mapping.Empty until a load
    /// succeeds.
    /// </summary>
    private static NativeCityVariantColours _current = new(
        new Dictionary<string, int[]>(StringComparer.Ordinal),
        new Dictionary<string, uint[]>(StringComparer.Ordinal), 0);
    /// <summary>
    /// _next is the tick count before which Current skips touching the disk.
    /// </summary>
    private static long _next;
    private static DateTime _stamp;
    private static bool _loaded;
    private readonly Dictionary<string, int[]> _models;
    private readonly Dictionary<string, uint[]> _palettes;
    private readonly Dictionary<string, Mapping> _cache = new(StringComparer.Ordinal);
    internal int Revision { get; }
    private NativeCityVariantColours(Dictionary<string, int[]> models, Dictionary<string, uint[]> palettes, int revision)
    { _models = models; _palettes = palettes; Revision = revision; }
    internal Mapping For(string id)
    {
        if (_cache.TryGetValue(id, out var cached)) return cached;
        var mapping = Mapping.Empty;
        if (ValteTor.Core.CityModelVariants.TryParse(id, out var recipe) && recipe.Palette != null
            && _models.TryGetValue(recipe.Source, out var source) && _palettes.TryGetValue(recipe.Palette, out var target))
        {
            var roles = new List<(int Source, uint Target)>();
            for (int i = 0; i < 3; i++)
            {
                // A role of -1 marks an absent slot, and a role equal to its target needs no swap.
                if (source[i] < 0 || source[i] == target[i]) continue;
                // A source colour that repeats across slots keeps the later target: sources
                // [0x808080, 0x808080, -1] with targets [A, B, C] give the single role 0x808080 to
                // B.
                int existing = roles.FindIndex(r => r.Source == source[i]);
                if (existing >= 0) roles[existing] = (source[i], target[i]);
                else roles.Add((source[i], target[i]));
            }
            if (roles.Count > 0) mapping = new Mapping(roles.ToArray());
        }
        // Ids that yield no roles are cached as Empty too; once 8192 ids are stored, new ids are
        // recomputed on every call.
        if (_cache.Count < 8192) _cache.Add(id, mapping);
        return mapping;
    }
    internal static NativeCityVariantColours Read(Stream stream, int revision = 0)
    {
        using var buffer = new MemoryStream();
        var chunk = new byte[4096]; int read;
        // Input is read in 4 KiB chunks and rejected once it would exceed 256 KiB.
        while ((read = stream.Read(chunk, 0, chunk.Length)) > 0)
        {
            if (buffer.Length + read > 256 << 10) throw new InvalidDataException("Variant colours exceed their bound.");
            buffer.Write(chunk, 0, read);
        }
        using var document = JsonDocument.Parse(buffer.ToArray());
        var root = document.RootElement;
        if (root.GetProperty("format").GetString() != "funcraft-native-variant-colours-v1") throw new InvalidDataException("Unknown variant colour format.");
        var models = new Dictionary<string, int[]>(StringComparer.Ordinal);
        var palettes = new Dictionary<string, uint[]>(StringComparer.Ordinal);
        foreach (var item in root.GetProperty("palettes").EnumerateArray())
        {
            string id = item.GetProperty("id").GetString() ?? "";
            uint[] values = item.GetProperty("roles").EnumerateArray().Select(v => v.GetUInt32()).ToArray();
            // Each palette needs an id of 1 to 32 characters that is not already used and exactly
            // three 24-bit colours, and there can be at most 32 palettes; any breach fails the
            // whole read.
            if (string.IsNullOrEmpty(id) || id.Length > 32 || values.Length != 3 || values.Any(v => v > 0xFFFFFF) || palettes.Count >= 32 || !palettes.TryAdd(id, values)) throw new InvalidDataException("Invalid variant palette.");
        }
        foreach (var item in root.GetProperty("models").EnumerateObject())
        {
            int[] roles = item.Value.EnumerateArray().Select(v => v.GetInt32()).ToArray();
            // Each model needs a name of 1 to 160 characters that is not already used and three
            // values, each -1 or a 24-bit colour, and there can be at most 10000 models.
            if (string.IsNullOrEmpty(item.Name) || item.Name.Length > 160 || roles.Length != 3 || roles.Any(v => v < -1 || v > 0xFFFFFF) || models.Count >= 10000 || !models.TryAdd(item.Name, roles)) throw new InvalidDataException("Invalid model colour roles.");
        }
        return new NativeCityVariantColours(models, palettes, revision);
    }
    internal static NativeCityVariantColours Current
    {
        get
        {
            lock (Gate)
            {
                if (Environment.TickCount64 < _next) return _current;
                _next = Environment.TickCount64 + 1000;
                string path = Path.Combine(AppContext.BaseDirectory, "scenes", "native-variants.json");
                // A missing file yields a fixed timestamp, so after the embedded resource loads,
                // later checks match _stamp and return early.
                var stamp = File.GetLastWriteTimeUtc(path);
                if (_loaded && stamp == _stamp) return _current;
                try
                {
                    using var stream = File.Exists(path) ? File.OpenRead(path) : typeof(NativeCityVariantColours).Assembly.GetManifestResourceStream("FunCraft.NativeVariants.json");
                    if (stream == null) throw new InvalidDataException("Native variant colours unavailable.");
                    // Revision rises with each successful load, so holders of an older instance
                    // can detect a change.
                    _current = Read(stream, _current.Revision + 1); _stamp = stamp; _loaded = true;
                }
                catch (Exception err) { Console.Error.WriteLine("Windows-kleurvarianten behouden: " + err.Message); }
                return _current;
            }
        }
    }
    internal sealed class Mapping
    {
        internal static readonly Mapping Empty = new(Array.Empty<(int, uint)>());
        private readonly (int Source, uint Target)[] _roles;
        internal Mapping((int Source, uint Target)[] roles) { _roles = roles; }
        internal bool Active => _roles.Length != 0;
        internal uint Colour(uint value)
        {
            // Only values whose top byte is 2 are recoloured; any other value is returned as
            // given.
            if (value >> 24 != 2) return value;
            int rgb = (int)value & 0xFFFFFF;
            foreach (var role in _roles)
            {
                int source = role.Source;
                // Each channel may differ by up to 3, and the first matching role wins: 0x02818080
                // matches source 0x808080 and becomes 0x02000000 | target.
                if (Math.Abs((rgb >> 16) - (source >> 16)) <= 3
                    && Math.Abs((rgb >> 8 & 255) - (source >> 8 & 255)) <= 3
                    && Math.Abs((rgb & 255) - (source & 255)) <= 3)
                    return 0x02000000 | role.Target;
            }
            return value;
        }
    }
}
