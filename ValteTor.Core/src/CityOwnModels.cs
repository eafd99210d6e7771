/*
 * Keeps a registry of axis-aligned collision boxes for scene models whose ids start with "foto-".
 * Built-in scenes sit in a fixed dictionary that is filled once at type initialization; scenes
 * added at runtime sit in a separate dictionary that is replaced whole on every change. Lookups
 * such as Is and TryGetBoxes check the built-in table first, then the declared one, and take no
 * lock. TryDeclare checks the id, family and boxes outside the lock, then checks duplicates and
 * limits and publishes a new dictionary under DeclareLock. ResetDeclared drops only the declared
 * scenes.
 */
using System.Numerics;

namespace ValteTor.Core;

public static class CityOwnModels
{
    /// <summary>
    /// Every id must start with this prefix; lookups reject other ids before reading either
    /// dictionary.
    /// </summary>
    public const string Mark = "foto-";
    public const string Place = "foto-plek";
    public const string Roof = "foto-dak";
    public const string Crossing = "foto-zebra";
    public const string Hedge = "foto-heg";
    public const string Den = "foto-den";
    public const string Facet = "foto-bolboom";
    public const string Layered = "foto-laagboom";
    public const string Farm = "foto-molenvelden";
    /// <summary>
    /// These three limits are enforced only by TryDeclare; the scene-count and total-box limits
    /// apply only when an id is new.
    /// </summary>
    public const int MaximumDeclaredScenes = 8;
    public const int MaximumDeclaredBoxes = 1024;
    public const int MaximumDeclaredBoxesTotal = 4096;
    public const string FarmFamily = "molenvelden-v1";
    /// <summary>
    /// These four bounds equal the XZ extent of the first box in the built-in Farm scene,
    /// Box(-72,0,-82, 72,.2,72).
    /// </summary>
    public const float FarmPlotMinX = -72f;
    public const float FarmPlotMinZ = -82f;
    public const float FarmPlotMaxX = 72f;
    public const float FarmPlotMaxZ = 72f;
    /// <summary>
    /// Pairs a min and a max corner as given, without reordering, so callers must pass the smaller
    /// coordinate first on each axis.
    /// </summary>
    private static (Vector3, Vector3) Box(
        float x0,
        float y0,
        float z0,
        float x1,
        float y1,
        float z1
    ) =>
        (
            new Vector3(x0, y0, z0),
            new Vector3(x1, y1, z1)
        );
    /// <summary>
    /// Turns a box a quarter turn in the XZ plane about (cx, cz), mapping (x, z) to (cx - (z - cz),
    /// cz + (x - cx)); using z1 for the new min X keeps min below max, e.g. centre (-25,53) with x
    /// -32..-31.4, z 44..62 gives x -34..-16, z 46..46.6.
    /// </summary>
    private static (Vector3, Vector3) HouseBox(
        float cx,
        float cz,
        float x0,
        float y0,
        float z0,
        float x1,
        float y1,
        float z1
    ) => Box(cx - (z1 - cz), y0, cz + (x0 - cx), cx - (z0 - cz), y1, cz + (x1 - cx));
    /// <summary>
    /// Scales a box by 1.12 on all axes about the point (-6, 0, 4), e.g. x -11 becomes -6 + (-5 ×
    /// 1.12) = -11.6 and height 7.2 becomes 8.064.
    /// </summary>
    private static (Vector3, Vector3) MillBox(
        float x0,
        float y0,
        float z0,
        float x1,
        float y1,
        float z1
    ) => Box(-6 + (x0 + 6) * 1.12f, y0 * 1.12f, 4 + (z0 - 4) * 1.12f, -6 + (x1 + 6) * 1.12f,
            y1 * 1.12f, 4 + (z1 - 4) * 1.12f);
    /// <summary>
    /// Returns the given boxes followed by 16 square posts, four along each diagonal quadrant
    /// around (-6, 4), each 0.6 wide and 7.2 high before MillBox scales it.
    /// </summary>
    private static (Vector3, Vector3)[] MillCorners(
        (Vector3 Min, Vector3 Max)[] body
    )
    {
        var boxes = new List<(Vector3, Vector3)>(body);
        foreach (var x in new[] { -1, 1 })
            foreach (var z in new[] { -1, 1 })
                for (var step = 0; step < 4; step++)
                {
                    // along takes 0.2, 0.6, 1.0 and 1.4, so posts move outward in X (offset 3.6 to
                    // 4.8) while moving inward in Z (offset 4.8 to 3.6), e.g. x=z=1, step 0 gives
                    // a centre of (-2.4, 8.8).
                    var along = .2f + step * .4f;
                    var qx = -6 + x * (3.4f + along);
                    var qz = 4 + z * (5 - along);
                    boxes.Add(MillBox(qx - .3f, 0, qz - .3f, qx + .3f, 7.2f, qz + .3f));
                }
        return [.. boxes];
    }
    /// <summary>
    /// Adds 25 boxes to the scaled body and posts, which makes up the complete collider set for the
    /// Farm scene.
    /// </summary>
    private static (Vector3, Vector3)[] FarmColliders(
        (Vector3 Min, Vector3 Max)[] body
    )
    {
        var boxes = new List<(Vector3, Vector3)>(MillCorners(body));
        for (var step = 0; step < 25; step++)
        {
            // Each step is 0.56 deep along -Z and 0.3 higher than the last: step 0 spans z
            // -36.76..-36.2 at 0.6 high, step 24 spans -50.2..-49.64 at 7.8 high.
            boxes.Add(Box(30.3f, 0, -36.76f - step * .56f, 32.3f, .6f + step * .3f,
                -36.2f - step * .56f));
        }
        return [.. boxes];
    }

    /// <summary>
    /// True only for a prefixed id that exists as a built-in or a declared scene.
    /// </summary>
    public static bool Is(string? source) =>
        source?.StartsWith(Mark, StringComparison.Ordinal) is true
        && (Boxes.ContainsKey(source) || Declared.ContainsKey(source));

    /// <summary>
    /// Gives the stored array itself, not a copy; built-in ids win over declared ones, and on
    /// failure boxes is left null.
    /// </summary>
    public static bool TryGetBoxes(
        string? source,
        out (Vector3 Min, Vector3 Max)[] boxes
    )
    {
        boxes = null!;
        if (source?.StartsWith(Mark, StringComparison.Ordinal) is not true)
        {
            return false;
        }
        if (Boxes.TryGetValue(source, out boxes!))
        {
            return true;
        }
        if (Declared.TryGetValue(source, out var declared))
        {
            boxes = declared.Boxes!;
            return boxes is not null;
        }
        return false;
    }

    /// <summary>
    /// Lists only built-in ids; declared scenes are reached through DeclaredIds.
    /// </summary>
    public static System.Collections.Generic.IEnumerable<string> Ids => Boxes.Keys;

    /// <summary>De gedeclareerde scène-id's, ordinaal gesorteerd.</summary>
    public static System.Collections.Generic.IEnumerable<string> DeclaredIds =>
        Declared.Keys.Order(StringComparer.Ordinal);

    public static bool IsDeclared(string? source) => source is not null && Declared.ContainsKey(source);

    /// <summary>
    /// Matches the built-in Farm id or any declared scene whose family is molenvelden-v1.
    /// </summary>
    public static bool IsFarmPlot(string? source) =>
        source == Farm
        || (source is not null
        && Declared.TryGetValue(source, out var scene) && scene.Family == FarmFamily);

    /// <summary>Verwijder alléén de via Declare gedeclareerde scènes. Alle
    /// hardgecodeerde scènes blijven onaangetast.</summary>
    internal static void ResetDeclared()
    {
        // Replaces the dictionary rather than clearing it, so a lock-free reader still holding the
        // old one keeps a consistent view.
        lock (DeclareLock)
        {
            Declared = new Dictionary<string, DeclaredScene>(StringComparer.Ordinal);
        }
    }

    /// <summary>
    /// Accepts 6 to 48 characters: the prefix, then lowercase letters, digits and single hyphens,
    /// not ending in a hyphen; "foto-a" passes, while "foto-" and "foto-x-" fail.
    /// </summary>
    private static bool DeclaredIdValid(string? id) =>
        id is not null
        && id.Length >= Mark.Length + 1 && id.Length <= 48
        && id.StartsWith(Mark, StringComparison.Ordinal)
        && id.All(c => c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-')
        && id is ['f', 'o', 't', 'o', '-', .., not '-'] && !id.Contains("--");

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>Voegt een gemaakt model plus zijn exacte rechthoekdozen toe aan de
    /// gedeclareerde ruimte. Elke doos moet eindig zijn en inhoud hebben en binnen
    /// de toegestane ruimte vallen; de scène moet de grond aanraken. Identieke
    /// herhaling slaagt zonder toevoeging, strijdige inhoud wordt geweigerd.</summary>
    public static bool TryDeclare(
        string? id,
        System.Collections.Generic.IReadOnlyList<(Vector3 Min, Vector3 Max)>? boxes,
        string? family,
        out bool added,
        out string? error)
    {
        added = false;
        error = null;
        // A null id fails the first check of DeclaredIdValid, so the null-forgiving uses further
        // down never see null.
        if (!DeclaredIdValid(id!))
        {
            error = "Ongeldige scène-id: kleine letters, cijfers en streepjes, begint met foto-.";
            return false;
        }
        if (Boxes.ContainsKey(id!))
        {
            error = "Deze scène-id hoort bij een model dat al in de game zit.";
            return false;
        }
        if (family is not null && family != FarmFamily)
        {
            error = "Onbekende plotfamilie.";
            return false;
        }
        if (boxes is null
            || boxes.Count is < 1 or > MaximumDeclaredBoxes)
        {
            error = $"Een scène heeft 1 tot {MaximumDeclaredBoxes} botsingsdozen.";
            return false;
        }

        // Starting at the float extremes lets the first valid box set both bounds through
        // Vector3.Min and Vector3.Max.
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);
        var onGround = false;
        foreach (var (min, max) in boxes)
        {
            if (!Finite(min) || !Finite(max)
                || min.X >= max.X || min.Y >= max.Y || min.Z >= max.Z)
            {
                error = "Een botsingsdoos is ongeldig (niet eindig of zonder inhoud).";
                return false;
            }
            // Limits each box to ±512 in X and Z and -8 to 256 in Y; a box that touches a limit
            // exactly is still accepted.
            if (min.X < -512 || max.X > 512 || min.Z < -512 || max.Z > 512
                || min.Y < -8 || max.Y > 256)
            {
                error = "Een botsingsdoos ligt buiten de toegestane ruimte "
                    + "(512 m zijwaarts, -8 tot 256 m hoog).";
                return false;
            }
            lo = Vector3.Min(lo, min);
            hi = Vector3.Max(hi, max);
            // At least one box must reach the ground: its bottom at or below 0.5 and its top above
            // 0; for example y 0.4..2 counts, but y -1..0 does not.
            onGround |= min.Y <= .5f && max.Y > 0;
        }
        if (!onGround)
        {
            error = "De scène raakt de grond niet.";
            return false;
        }
        if (family == FarmFamily)
        {
            // Exact float equality: the union of all boxes must span exactly -72..72 in X and
            // -82..72 in Z, while Y is not checked.
            if (lo.X != FarmPlotMinX || lo.Z != FarmPlotMinZ
                || hi.X != FarmPlotMaxX || hi.Z != FarmPlotMaxZ)
            {
                error = "Een Molenvelden-plot heeft precies de grondplaat van het eerste Molenvelden.";
                return false;
            }
        }

        // Only the lock holder builds and publishes a new dictionary, so concurrent declarations
        // cannot lose each other's entries.
        lock (DeclareLock)
        {
            var snapshot = Declared;
            if (snapshot.TryGetValue(id!, out var existing))
            {
                // A redeclaration counts as identical only if the family matches and the boxes are
                // equal one by one in the same order; it then succeeds with added still false.
                var identical = existing.Family == family
                    && existing.Boxes.Length == boxes.Count;
                for (var i = 0; identical && i < boxes.Count; i++)
                {
                    identical = existing.Boxes[i].Min == boxes[i].Min
                        && existing.Boxes[i].Max == boxes[i].Max;
                }
                if (!identical)
                {
                    error = "Deze scène is al met andere vormen gedeclareerd.";
                    return false;
                }
                return true;
            }
            // Limits are checked after the duplicate check, so an identical redeclaration still
            // succeeds when 8 scenes already exist.
            if (snapshot.Count >= MaximumDeclaredScenes)
            {
                error = $"Er zijn al {MaximumDeclaredScenes} scènes gedeclareerd.";
                return false;
            }
            if (snapshot.Values.Sum(s => s.Boxes.Length)
                + boxes.Count > MaximumDeclaredBoxesTotal)
            {
                error =
                    $"De gedeclareerde scènes hebben samen te veel botsingsdozen.";
                return false;
            }
            // Copy-on-write: the current dictionary is never changed, which keeps the lock-free
            // readers valid.
            var next = snapshot.ToDictionary(p => p.Key, p => p.Value, StringComparer.Ordinal);
            next[id!] = new DeclaredScene(
                id!,
                [.. boxes.Select(b => (b.Min, b.Max))],
                family);
            // This volatile write publishes the new dictionary; readers see either all of it or
            // none of it.
            Declared = next;
            added = true;
            return true;
        }
    }

    /// <summary>
    /// Built-in scenes, fixed at type initialization; Farm combines a ground plate, boxes scaled by
    /// MillBox, plain boxes, and boxes turned by HouseBox about (-25,53) and (31,58), and
    /// FarmColliders adds the posts and steps.
    /// </summary>
    private static readonly Dictionary<string, (Vector3 Min, Vector3 Max)[]> Boxes =
        new(StringComparer.Ordinal)
    {
        [Farm] = FarmColliders([Box(-72,0, -82, 72,.2f,72),
                MillBox(-11,0,.6f, -10.4f,7.2f,7.4f), MillBox(-1.6f,0,.6f, -1,7.2f,7.4f),
                MillBox(-9.4f,0, -1, -2.6f,7.2f, -.4f), MillBox(-9.4f,0,8.4f, -8,7.2f,9),
                MillBox(-4,0,8.4f, -2.6f,7.2f,9), MillBox(-8,3.6f, 8.4f, -4,7.2f,9),
                MillBox(-11,7, -1, -1,7.4f,9), MillBox(-10,7.4f,0, -2,14,8),
                MillBox(-8.5f,14, 1.5f, -3.5f,19.7f,6.5f),
                MillBox(-9.2f,19.7f, .8f, -2.8f,22.5f,7.2f),
                Box(7,0, -51, 7.6f,9, -35), Box(18.4f,0, -51, 19, 9, -35),
                Box(7,0, -51, 19, 9, -50.4f),
                Box(7,0, -35.6f, 11, 9, -35), Box(15,0, -35.6f, 19, 9, -35),
                Box(11,3.2f, -35.6f, 15,9, -35),
                Box(7,9, -51, 19,15, -35),
                Box(26,0, -52, 26.6f,8, -35), Box(39.4f,0, -52, 40,8, -35),
                Box(26,0, -52, 40, 8, -51.4f),
                Box(26,0, -35.6f, 29, 8, -35), Box(37,0, -35.6f, 40, 8, -35),
                Box(29,5.2f, -35.6f, 37, 8, -35),
                Box(26,8, -52, 28.5f,12, -35), Box(37.5f,8, -52, 40,12, -35),
                Box(28.5f,12, -52, 37.5f,14, -35),
                Box(26.5f,7.6f, -51.5f, 30,7.8f, -35.5f), Box(33,7.6f, -51.5f, 39.5f,7.8f, -35.5f),
                Box(30,7.6f, -40, 33,7.8f, -35.5f), Box(30.2f,7.6f, -51, 34,7.8f, -49),
                Box(31.2f,12, -50.3f, 34.8f,16.7f, -46.7f),
                Box(22.2f,0, -42.2f, 22.6f,4.3f, -41.8f), Box(22.2f,0, -35.7f, 22.6f,4.3f, -35.3f),
                Box(22,4.3f, -43, 26,5.8f, -34.5f),
                Box(6.4f,0, -33.1f, 6.8f,4.8f, -32.7f), Box(19.2f,0, -33.1f, 19.6f,4.8f, -32.7f),
                Box(6.2f,4.6f, -35.5f, 19.8f,6.4f, -32.5f),
                Box(10.4f,0, -33.1f, 10.8f,4.8f, -32.7f), Box(15.2f,0, -33.1f, 15.6f,4.8f, -32.7f),
                HouseBox(-25,53, -32,0,44, -31.4f,9,62), HouseBox(-25,53, -18.6f,0,44, -18,9,62),
                HouseBox(-25,53, -32,0,61.4f, -18,9,62),
                HouseBox(-25,53, -32,0,44, -28,9,44.6f), HouseBox(-25,53, -24,0,44, -18,9,44.6f),
                HouseBox(-25,53, -28,3.2f,44, -24,9,44.6f),
                HouseBox(-25,53, -32,9,44, -18,16,62),
                HouseBox(31,58, 23,0,48, 23.6f,9,68), HouseBox(31,58, 38.4f,0,48, 39,9,68),
                HouseBox(31,58, 23,0,67.4f, 39,9,68),
                HouseBox(31,58, 23,0,48, 28,9,48.6f), HouseBox(31,58, 32,0,48, 39,9,48.6f),
                HouseBox(31,58, 28,3.2f,48, 32,9,48.6f),
                HouseBox(31,58, 23,9,48, 39,16,68)]),
        [Place] =
        [
            Box(-34, 0, -46, 14, .2f, 18),
            Box(-34, 0, -30, -25.7f, 16.5f, -13.8f),
            Box(-25.7f, 0, -22.9f, -17.5f, 9.9f, -14.2f),
            Box(-32.7f, 0, -13.8f, -21.7f, 5.28f, -7.4f),
            Box(-26, 0, -46, -11, 7, -42),
            Box(-23.5f, 0, 16.5f, -22.2f, 26, 17.8f),
        ],
        [Roof] = [Box(-40, 14, -27, -26, 22, -14)],
        [Crossing] = [Box(-4, 0, -3, 4, .3f, 3)],
        [Hedge] = [Box(-24, 0, -2, 24, 2.4f, 2), Box(-5, 0, -2, 5, 7, 2)],
        [Den] = [Box(-.75f, 0, -.75f, .75f, 17, .75f)],
        [Facet] = [Box(-.5f, 0, -.5f, .5f, 6, .5f)],
        [Layered] = [Box(-.5f, 0, -.5f, .5f, 8, .5f)],
    };

    /// <summary>
    /// Always holds a dictionary that is never changed after it is published; writers swap in a new
    /// one under DeclareLock.
    /// </summary>
    private static volatile IReadOnlyDictionary<string, DeclaredScene> Declared =
        new Dictionary<string, DeclaredScene>(StringComparer.Ordinal);

    private static readonly object DeclareLock = new();

    /// <summary>
    /// Box order is part of a scene's identity, because TryDeclare compares redeclarations index by
    /// index.
    /// </summary>
    public sealed record DeclaredScene(
        string Id,
        (Vector3 Min, Vector3 Max)[] Boxes,
        string? Family);
}
