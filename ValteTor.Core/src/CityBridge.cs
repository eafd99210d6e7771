/*
 * Describes one road span over water or through a tunnel, measured horizontally in steps of half a
 * world unit: From runs along the road and Line across it, and each row covers two steps with its
 * own slab height. Holds and RowAt turn a world x and z into a place on the span, and DeckAt uses
 * both to give the deck height there. Box and TunnelBox halve the steps back into world units for
 * bounds. SaveText writes eleven pipe-separated fields, and Parse reads them back, returning null
 * on bad text rather than throwing.
 */
using System.Globalization;
using System.Numerics;

namespace ValteTor.Core;

// One span a road crosses water on, or a tunnel it runs through.
public sealed record CityBridge(int Id, CityBridgeKind Kind, bool AlongX,
    int Line, int From, byte Sub, int[] Rows, int[] Feet,
    long FirstPart, int PartCount, float Low)
{
    /// <summary>
    /// The road is 16 steps (8 world units) wide, centred on Line.
    /// </summary>
    public const int WidthStuds = 16;
    public const int RowStuds = 2;
    // Every pier stands on a four-stud foot.
    public const int FootStuds = 4;

    /// <summary>
    /// Example: From 100 with five rows gives To 110, ten steps or five world units, which matches
    /// LengthMetres.
    /// </summary>
    public int To => From + Rows.Length * RowStuds;
    public float LengthMetres => Rows.Length * RowStuds / 2f;
    public bool IsTunnel => Kind == CityBridgeKind.Tunnel;

    // 1.2 m slabs; so one stud is 0.2 m and a sub-sample 0.2 / 8 = 0.025 m.
    public float TopOfRow(int row) => (Rows[row] + 1) * 0.2f + Sub * 0.025f;
    /// <summary>
    /// The underside sits one 0.2 slab below TopOfRow for the same row.
    /// </summary>
    public float UnderOfRow(int row) => Rows[row] * 0.2f + Sub * 0.025f;
    public bool Holds(float x, float z)
    {
        // World coordinates are doubled into steps. The range is half-open, so a point exactly at
        // To lies outside this span.
        float distance = AlongX ? x * RowStuds : z * RowStuds;
        float across = AlongX ? z * RowStuds : x * RowStuds;
        return distance >= From && distance < To &&
            across >= Line - WidthStuds / 2 && across < Line + WidthStuds / 2;
    }

    /// <summary>
    /// Example: From 100 and x 52.7 give 105.4, minus 100 is 5.4, halved is 2.7, so the point falls
    /// in row 2. The clamp keeps points beyond either end on the first or last row.
    /// </summary>
    public int RowAt(float x, float z) => Math.Clamp((int)MathF.Floor(
        ((AlongX ? x : z) * RowStuds - From) / RowStuds), 0, Rows.Length - 1);

    public float? DeckAt(float x, float z)
    {
        if (!Holds(x, z))
        {
            return null;
        }

        return TopOfRow(RowAt(x, z));
    }

    /// <summary>
    /// Line is halved back to world units, so the result is the world distance from the road's
    /// centre line.
    /// </summary>
    public float Sideways(float x, float z) => MathF.Abs((AlongX ? z : x) - Line * 0.5f);

    public (Vector3 Min, Vector3 Max) Box
    {
        get
        {
            // The box runs from Low up to 1.2 above the highest deck top.
            float top = float.MinValue;
            for (int row = 0; row < Rows.Length; row++)
            {
                top = MathF.Max(top, TopOfRow(row));
            }

            float lengthMin = From * 0.5f, lengthMax = To * 0.5f;
            float widthMin = (Line - WidthStuds / 2) * 0.5f, widthMax = (Line + WidthStuds / 2) * 0.5f;
            return AlongX
                ? (new Vector3(lengthMin, Low, widthMin), new Vector3(lengthMax, top + 1.2f, widthMax))
                : (new Vector3(widthMin, Low, lengthMin), new Vector3(widthMax, top + 1.2f, lengthMax));
        }
    }

    /// <summary>
    /// Each read builds Box twice, and each build loops over every row.
    /// </summary>
    public Vector3 Centre => (Box.Min + Box.Max) * 0.5f;

    // The whole opening -- from just above the lowest underside to 6 m over the highest
    // deck, and a metre wider than the road on either side.
    public (Vector3 Min, Vector3 Max) TunnelBox
    {
        get
        {
            float under = float.MaxValue, overhead = float.MinValue;
            for (int row = 0; row < Rows.Length; row++)
            {
                under = MathF.Min(under, UnderOfRow(row));
                overhead = MathF.Max(overhead, TopOfRow(row));
            }

            float lengthMin = From * 0.5f, lengthMax = To * 0.5f;
            // Widening by two steps on each side adds one world unit beyond the road.
            float widthMin = (Line - WidthStuds / 2 - 2) * 0.5f,
                widthMax = (Line + WidthStuds / 2 + 2) * 0.5f;
            overhead += 6f;
            return AlongX
                ? (new Vector3(lengthMin, under + 0.01f, widthMin), new Vector3(lengthMax, overhead, widthMax))
                : (new Vector3(widthMin, under + 0.01f, lengthMin), new Vector3(widthMax, overhead, lengthMax));
        }
    }

    /// <summary>
    /// Any kind that is not arch, stone or tunnel is written as 'p', which Parse reads back as
    /// Piers. The invariant culture keeps Low's decimal point readable by Parse.
    /// </summary>
    internal string SaveText() => string.Create(CultureInfo.InvariantCulture,
        $"{Id}|{(Kind == CityBridgeKind.Arch ? 'a' : Kind == CityBridgeKind.Stone ? 's' : Kind == CityBridgeKind.Tunnel ? 't' : 'p')}|{(AlongX ? 'x' : 'z')}|{Line}|{From}|{Sub}|{string.Join(',', Rows)}|{string.Join(',', Feet)}|{FirstPart}|{PartCount}|{Low}");

    // Rejects what a tampered file could make unreasonable: at most 256 rows, each a small
    // height off the ground.
    internal static CityBridge Parse(string text)
    {
        if (text == null || text.Length > 4096)
        {
            return null;
        }

        string[] parts = text.Split('|');
        if (parts.Length != 11)
        {
            return null;
        }

        var culture = CultureInfo.InvariantCulture;
        // Sub stays between 0 and 7, so its offset (at most 7 × 0.025 = 0.175) stays below one 0.2
        // slab.
        if (!int.TryParse(parts[0], NumberStyles.Integer, culture, out int id) || id <= 0 ||
            parts[1] is not ("p" or "a" or "s" or "t") || parts[2] is not ("x" or "z") ||
            !int.TryParse(parts[3], NumberStyles.Integer, culture, out int line) ||
            !int.TryParse(parts[4], NumberStyles.Integer, culture, out int from) ||
            !byte.TryParse(parts[5], NumberStyles.Integer, culture, out byte sub) || sub > 7 ||
            !long.TryParse(parts[8], NumberStyles.Integer, culture, out long part) || part <= 0 ||
            !int.TryParse(parts[9], NumberStyles.Integer, culture, out int count) || count is < 1 or > 4096 ||
            !float.TryParse(parts[10], NumberStyles.Float, culture, out float low) || !float.IsFinite(low))
        {
            return null;
        }

        // Feet may be empty, but a bridge needs at least one row.
        if (!Ints(parts[6], out int[] rows) || rows.Length is < 1 or > CityWorks.MostBridgeRows ||
            !Ints(parts[7], out int[] feet) || feet.Length > 256)
        {
            return null;
        }

        foreach (int height in rows)
        {
            if (height is < 0 or > 3000)
            {
                return null;
            }
        }

        // The cast to long keeps Math.Abs from overflowing on int.MinValue.
        if (Math.Abs((long)from) > 4000000 || Math.Abs((long)line) > 4000000)
        {
            return null;
        }

        return new CityBridge(id, parts[1] == "a" ? CityBridgeKind.Arch : parts[1] == "s" ? CityBridgeKind.Stone
            : parts[1] == "t" ? CityBridgeKind.Tunnel : CityBridgeKind.Piers, parts[2] == "x", line, from, sub,
            rows, feet, part, count, low);
    }

    private static bool Ints(string text, out int[] values)
    {
        // Empty text is an empty list, since int.TryParse would reject "".
        if (text.Length == 0)
        {
            values = [];
            return true;
        }

        string[] parts = text.Split(',');
        values = new int[parts.Length];
        for (int index = 0; index < parts.Length; index++)
        {
            if (!int.TryParse(parts[index], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[index]))
            {
                // On the first bad entry, values is left partly filled, but Parse discards it.
                return false;
            }
        }

        return true;
    }
}
