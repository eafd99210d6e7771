namespace ValteTor.Core;

using System.Numerics;

/// <summary>
/// Lines a street with town models, kerb to kerb. It reads a finished line
/// rather than owning one, and walks it, laying each building turned to face
/// the road and set back from the kerb.
///
/// The buildings come in runs of three to six. Within a run every building is
/// drawn from the same height band, and each new run moves a band up or down.
/// Within a band the models are picked so that:
///   - a model is never laid twice in a row when there is more than one, and
///     the one used before the last and the most used ones come last;
///   - the colour is drawn again at each building;
///   - a model that may mirror takes a random hand the first time it is met and
///     the other hand each time after that.
/// The walk uses each building's turned footprint, so a turned building can
/// never reach over the pavement.
/// </summary>
public static partial class CityStreetWall
{
    private const int ShortestRun = 3;
    private const int LongestRun = 6;
    private const float HeightStep = 1.35f;
    private const float SearchStep = 1f;

    /// <summary>The warm colour range.</summary>
    private static readonly string[] WarmPalettes = new[]
    {
        "baksteen", "zandsteen", "terracotta", "zonnegeel"
    };

    /// <summary>The cool colour range.</summary>
    private static readonly string[] CoolPalettes = new[]
    {
        "wit", "zeeblauw", "saliegroen", "antraciet"
    };

    /// <summary>The model pool of each street style.</summary>
    public static readonly IReadOnlyDictionary<string, IReadOnlyList<string>> Styles =
        new Dictionary<string, IReadOnlyList<string>>(StringComparer.Ordinal)
        {
            ["woonstraat"] = new[]
            {
                "6365", "strand-6365-groen", "6372", "31009", "31009-yellow",
                "6374", "strand-6374-blauw", "5891", "5891-red", "4956",
                "4956-blue", "5771", "5771-green", "6416", "349", "meer-6349",
                "31048", "31153", "3315", "31063"
            },
            ["winkelstraat"] = new[]
            {
                "10218", "10218-v", "10270", "10270-v", "10243", "10297", "10185", "10190", "10190-v",
                "10182", "10182-v", "10246", "10246-v", "7641", "6376",
                "cultuur-speelgoedwinkel", "vrienden-hoofdstraat", "shopping-bril",
                "shopping-gebak", "shopping-fiets"
            },
            ["binnenstad"] = new[]
            {
                "10182", "10182-v", "10185", "10190", "10190-v", "10218", "10218-v",
                "10243", "10251", "10278", "10232", "10297", "10224",
                "wijk-kantoorrood", "wijk-kantoorgroen", "wijk-kubus",
                "zakenwijk-kantoor", "wijk-hoofdkantoor"
            },
            ["villas"] = new[]
            {
                "wijk-villa-a1", "wijk-villa-a2", "wijk-villa-a3", "wijk-villa-a4", "wijk-villa-a5",
                "wijk-villa-a6", "wijk-villa-b1", "wijk-villa-b2", "wijk-villa-b3",
                "wijk-villa-b4", "wijk-villa-b5", "wijk-villa-b6"
            }
        };

    public static List<Placement> Plan(
        IReadOnlyList<Vector2> line,
        IReadOnlyList<string> models,
        Options? options = null)
    {
        options ??= new();
        var rows = new List<Placement>();
        if (line is null || line.Count < 2 || models is null) return rows;
        var candidates = Candidates(models);
        if (candidates.Count == 0) return rows;
        var walk = new Walk(line);
        if (walk.Length <= 0f) return rows;
        var random = new Random(options.Seed);
        // The draw is banded: the pool is sorted by measured height and cut
        // into bands, so a building stands beside one of its own size.
        int bands = candidates.Max(c => c.Band) + 1;
        int band = random.Next(bands);
        bool lowerRow = random.Next(2) == 0;
        int runLeft = random.Next(ShortestRun, LongestRun + 1);
        string? previousSource = null;
        string? previousPalette = null;
        string? beforeSource = null;
        int bandOfLast = -1;
        // One mirrored flag per source: each time a model is met again it
        // takes the other hand, so its uses alternate.
        var mirrored = new Dictionary<string, bool>(StringComparer.Ordinal);
        for (var along = 0f; along < walk.Length;)
        {
            if (runLeft <= 0)
            {
                // A new run moves one band up or down, clamped at the ends. At the bottom or top
                // band a move outward is clamped away, so that run keeps its band.
                band = bands == 1 ? 0 : Math.Clamp(band + (random.Next(2)
                    == 0 ? -1 : 1), 0, bands - 1);
                lowerRow = random.Next(2) == 0;
                runLeft = random.Next(ShortestRun, LongestRun + 1);
            }
            // Candidates are ranked by distance from the run's band first, then against the last
            // model, then against the one before it, then by fewest uses, with a random tiebreak.
            // So the last and most used models are only reached when nothing better fits.
            var pick = candidates.OrderBy(item => Math.Abs(item.Band - band))
                .ThenBy(item => item.Source == previousSource ? 1 : 0)
                .ThenBy(item => item.Source == beforeSource ? 1 : 0)
                .ThenBy(item => item.Uses)
                .ThenBy(_ => random.Next()).ToList();
            var drawn = false;
            foreach (var item in pick)
            {
                // Never two in a row of one model, when more than one exists.
                if (item.Source == previousSource && candidates.Count > 1) continue;
                // A building may stand at most one band from its neighbour, even when the run has
                // moved further; a model two bands away is skipped here and never laid beside it.
                if (bandOfLast >= 0 && Math.Abs(item.Band - bandOfLast) > 1) continue;
                // A model whose footprint overruns the line or touches an earlier building is
                // passed over, and the next ranked one is tried at the same spot.
                if (!Try(item, walk, options, rows, along, out var placement, out var next))
                    continue;
                var palette = ChoosePalette(item.Source == previousSource
                    ? previousPalette : null, previousPalette, lowerRow, options, random);
                // A model that may mirror takes a random hand the first time
                // and the other hand after that.
                var mirror = options.Mirrors
                    && CityModelVariants.MayMirror(item.Source)
                    && (!mirrored.TryGetValue(item.Source, out var held)
                        ? random.Next(2) == 0 : !held);
                mirrored[item.Source] = mirror;
                var modelName = CityModelVariants.Compose(item.Source, palette, mirror);
                // A mirrored model's footprint need not match the base's, so
                // it is tried again with the mirrored bounds.
                if (mirror && !Try(item, walk, options, rows, along,
                    out placement, out next, mirror)) continue;
                rows.Add(placement with { Model = modelName });
                item.Uses++;
                beforeSource = previousSource;
                previousSource = item.Source;
                previousPalette = palette;
                bandOfLast = item.Band;
                along = next;
                runLeft--;
                drawn = true;
                break;
            }
            // When no model fits here, the walk moves one unit on and tries again, so a blocked
            // stretch leaves a gap rather than ending the plan.
            if (!drawn) along += SearchStep;
        }
        return rows;
    }

    public static List<Placement> Plan(
        IReadOnlyList<Vector2> line, string style, Options? options = null) =>
        Styles.TryGetValue(style ?? "", out var models)
            ? Plan(line, models, options) : new();

    /// <summary>
    /// One candidate per distinct source model, with its measured bounds,
    /// sorted shortest first and cut into height bands: a model taller than
    /// its band's first by more than the height step opens the next band.
    /// </summary>
    private static List<Candidate> Candidates(IReadOnlyList<string> models)
    {
        var candidates = new List<Candidate>();
        foreach (var name in models.Distinct(StringComparer.Ordinal))
        {
            // The base's entry only: a set's other builds share its measured
            // footprint, so the model is planned once and every draw then
            // composes against the same bounds.
            var source = CityModelVariants.SourceOf(name);
            // Several names can share one source, so only the first one with measured bounds is
            // kept. A source without bounds is left out of every band.
            if (candidates.Any(item => item.Source == source)) continue;
            if (!World.TryGetRealTownModelBounds(source, out var low, out var high))
                continue;
            candidates.Add(new()
            {
                Source = source, Low = low, High = high, Height = high.Y - low.Y
            });
        }
        candidates.Sort((a, b) => a.Height.CompareTo(b.Height));
        var band = -1;
        var bandTop = 0f;
        foreach (var item in candidates)
        {
            // Each band is measured from its own first, shortest model. With a step of 1.35 and a
            // first height of 10, a model of 13.5 stays in the band and one of 13.6 opens the
            // next.
            if (band < 0 || item.Height > bandTop * HeightStep) (band, bandTop) = (band + 1, item.Height);
            item.Band = band;
        }
        return candidates;
    }

    private static bool Try(
        Candidate item,
        Walk walk,
        Options options,
        List<Placement> row,
        float along,
        out Placement placement,
        out float next,
        bool mirrored = false)
    {
        placement = default;
        next = along;
        // The model's bounds as they will be laid, flipped in X when mirrored.
        var (low, high) = mirrored
            ? (new Vector3(-item.High.X, item.Low.Y, item.Low.Z),
               new Vector3(-item.Low.X, item.High.Y, item.High.Z))
            : (item.Low, item.High);
        // The walk uses the orientation's own footprint, not an axis-aligned
        // projection of the unrotated model. A turned building otherwise masks
        // its narrow side as its long side.
        var turns = 0;
        var foot = default(Vector2);
        var far = default(Vector2);
        var tangent = default(Vector2);
        var yawAxis = default(Vector2);
        var depth = 0f;
        var footWidth = 0f;
        var footDepth = 0f;
        var center = along + 1f;
        // The depth along the line depends on the tangent at the building's middle, and the middle
        // depends on the depth. The first pass guesses the middle one unit on, and the second uses
        // the depth that pass found.
        for (var pass = 0; pass < 2; pass++)
        {
            tangent = walk.Tangent(center);
            yawAxis = new Vector2(-tangent.Y, tangent.X) * options.Side;
            turns = FacingTurns(-yawAxis);
            var first = BrickPartPlacement.Rotate(low, turns);
            var second = BrickPartPlacement.Rotate(high, turns);
            var anchor = Vector3.Min(first, second);
            var extent = Vector3.Max(first, second);
            foot = new(anchor.X, anchor.Z);
            far = new(extent.X, extent.Z);
            footWidth = far.X - foot.X;
            footDepth = far.Y - foot.Y;
            depth = Math.Abs(tangent.X) * footWidth + Math.Abs(tangent.Y) * footDepth;
            center = along + depth * 0.5f;
        }
        // The small allowance lets a building that ends just at the line's end still be laid
        // despite float rounding.
        if (along + depth > walk.Length + 0.01f) return false;
        var kerb = walk.Point(center);
        var protrude = Math.Abs(yawAxis.X) * footWidth * 0.5f
            + Math.Abs(yawAxis.Y) * footDepth * 0.5f;
        // The wall centre sits back from the kerb by the setback plus half the footprint across
        // the road. So the front face lies at the setback, whatever the turn.
        var wallCentre = kerb + yawAxis * (options.Setback + protrude);
        // Keep the brick grid through rotation as well: round after the
        // turn, not before it, or a model spun sideways can land between
        // bricks.
        var origin = new Vector2(
            MathF.Round((wallCentre.X - (foot.X + far.X) * 0.5f) * 2f) * 0.5f,
            MathF.Round((wallCentre.Y - (foot.Y + far.Y) * 0.5f) * 2f) * 0.5f);
        var min = origin + foot;
        var max = origin + far;
        // Footprints are kept apart by the gap, half taken from each side. Any overlap of the
        // widened boxes refuses the spot.
        foreach (var previous in row)
            if (min.X < previous.Max.X + options.Gap * 0.5f
                && max.X > previous.Min.X - options.Gap * 0.5f
                && min.Y < previous.Max.Y + options.Gap * 0.5f
                && max.Y > previous.Min.Y - options.Gap * 0.5f) return false;
        // The model is lifted by its lowest Y, so its base rests on zero.
        var position = new Vector3(origin.X, -low.Y, origin.Y);
        if (options.Place is not null)
        {
            var sourceName = mirrored
                ? CityModelVariants.Compose(item.Source, null, true) : item.Source;
            // A placement callback can move the building or refuse it, and a refusal counts as a
            // failed try.
            if (options.Place(sourceName, origin, turns) is { } anchored)
                position = anchored;
            else return false;
        }
        placement = new(item.Source, position, turns, min, max);
        // The next building starts after this one's depth along the line plus the gap.
        next = along + depth + options.Gap;
        return true;
    }

    /// <summary>
    /// The quarter turns that make a building face along the given direction.
    /// </summary>
    public static int FacingTurns(Vector2 look) => MathF.Abs(look.X) > MathF.Abs(look.Y)
        ? (look.X > 0f ? 1 : 3) : (look.Y > 0f ? 2 : 0);

    public sealed record Options
    {
        /// <summary>
        /// One side of the line or the other. It scales the normal, so the buildings go to the left
        /// or right of the walk.
        /// </summary>
        public int Side { get; init; } = 1;
        public float Setback { get; init; } = 4.5f;
        public float Gap { get; init; } = 0.5f;
        public int Seed { get; init; }
        /// <summary>
        /// The colour range the draws come from. Not set by default.
        /// </summary>
        public IReadOnlyList<string>? Palettes { get; init; }
        public float OwnColours { get; init; } = 0.3f;
        /// <summary>
        /// Whether models that may mirror are laid mirrored on some draws.
        /// On by default.
        /// </summary>
        public bool Mirrors { get; init; } = true;
        /// <summary>
        /// Finds where a building goes from its name, origin and quarter turns,
        /// or refuses it by returning null.
        /// </summary>
        public Func<string, Vector2, int, Vector3?>? Place { get; init; }
    }

    /// <summary>
    /// Min and Max are the laid footprint in world X and Z, used for the overlap check.
    /// </summary>
    public readonly record struct Placement(
        string Model, Vector3 Position, int QuarterTurns, Vector2 Min, Vector2 Max);

    private sealed class Candidate
    {
        public string Source = "";
        public Vector3 Low;
        public Vector3 High;
        public float Height;
        public int Band;
        public int Uses;
    }

    private sealed class Walk
    {
        private readonly Vector2[] _points;
        private readonly float[] _at;
        public float Length { get; }

        public Walk(IReadOnlyList<Vector2> line)
        {
            // Points closer than a hundredth of a unit to the previous kept point are dropped, so
            // no piece has zero length and the tangent can always be normalised.
            var points = new List<Vector2> { line[0] };
            foreach (var point in line.Skip(1))
                if (Vector2.DistanceSquared(point, points[^1]) > 0.0001f) points.Add(point);
            _points = points.ToArray();
            _at = new float[_points.Length];
            for (var index = 1; index < _points.Length; index++)
                _at[index] = _at[index - 1] + Vector2.Distance(_points[index - 1], _points[index]);
            Length = _at[^1];
        }

        private int Piece(float along)
        {
            var index = 1;
            while (index < _points.Length - 1 && _at[index] < along) index++;
            return Math.Min(index, _points.Length - 1);
        }

        public Vector2 Tangent(float along)
        {
            if (_points.Length < 2) return Vector2.UnitX;
            var piece = Piece(along);
            return Vector2.Normalize(_points[piece] - _points[piece - 1]);
        }

        public Vector2 Point(float along)
        {
            if (_points.Length < 2) return _points[0];
            var piece = Piece(along);
            var length = _at[piece] - _at[piece - 1];
            return Vector2.Lerp(_points[piece - 1], _points[piece],
                length > 0f ? Math.Clamp((along - _at[piece - 1]) / length, 0f, 1f) : 0f);
        }
    }
}
