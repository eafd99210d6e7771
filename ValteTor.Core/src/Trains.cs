/*
 * Models rail lines on a ground plane as tangent chains of fixed-size straight and curved pieces
 * in sixteen headings, with a height at each joint, and reports positions and directions along
 * them. The constructor chains each piece kind through Next, caching the pieces and running
 * distances that Sample then binary-searches. Reversed, Extended and WithHeights return new lines
 * instead of changing this one. SaveText and Parse turn a line and optional train state into nine
 * pipe-separated fields and back, and CityTrain holds a train's per-carriage arrays and its
 * mutable running state.
 */
using System.Globalization;
using System.Numerics;
using System.Text;

namespace ValteTor.Core;

/// <summary>One carriage's pose on a rail line.</summary>
/// <param name="Line">Rail line id.</param>
/// <param name="Car">Carriage index.</param>
/// <param name="Position">Carriage centre position.</param>
/// <param name="Forward">Unit direction of travel.</param>
/// <param name="Up">Unit up vector of the carriage.</param>
public readonly record struct CityTrainCarPose(
    int Line, int Car, Vector3 Position, Vector3 Forward, Vector3 Up);

/// <summary>One rail line: a tangent chain of straight and curved pieces.</summary>
public sealed class CityRailLine
{
    /// <summary>
    /// Piece kind codes, used in the kinds array, the pieces and the L/R/S letters of the save
    /// text.
    /// </summary>
    public const byte Straight = 0, Left = 1, Right = 2;
    public const float StraightLength = 8;
    public const float CurveRadius = 20;
    /// <summary>
    /// Chord of a 22.5-degree arc is 2 × radius × sin(11.25°), so with radius 20 it is about 7.80
    /// units.
    /// </summary>
    public static readonly float CurveChord = (float)(40 * Math.Sin(Math.PI / 16));
    /// <summary>
    /// Gap between the chord midpoint and the arc midpoint, about 0.384 units for radius 20.
    /// </summary>
    public static readonly float CurveSagitta = (float)(CurveRadius * (1 - Math.Cos(Math.PI / 16)));
    /// <summary>
    /// Arc length of one curve, 20 × π/8 ≈ 7.85, slightly longer than its chord.
    /// </summary>
    public static readonly float CurveLength = (float)(CurveRadius * Math.PI / 8);

    public const float OriginUp = 0.196f;
    public const float RailTop = 0.592f;    // relative to the track's own height
    public const float CarBottom = 0.426f;

    readonly byte[] _kinds;
    readonly float[] _y;
    readonly CityRailPiece[] _pieces;
    readonly float[] _along;                // distance at each joint, prefix sums of piece length

    public int Id { get; }
    public Vector2 Start { get; }
    public int StartHeading { get; }
    public IReadOnlyList<byte> Kinds => _kinds;
    public IReadOnlyList<float> JointY => _y;

    /// <summary>
    /// Keeps the given kinds and jointY arrays without copying, and expects jointY to hold one more
    /// entry than kinds.
    /// </summary>
    public CityRailLine(int id, Vector2 start, int startHeading, byte[] kinds, float[] jointY)
    {
        Id = id;
        Start = start;
        // Brings any integer heading into 0..15, so -1 becomes 15 and 17 becomes 1; Reversed
        // relies on this when it adds 8.
        StartHeading = ((startHeading % 16) + 16) % 16;
        _kinds = kinds;
        _y = jointY;
        _pieces = new CityRailPiece[kinds.Length];
        _along = new float[kinds.Length + 1];
        var at = start;
        var heading = StartHeading;
        for (var i = 0; i < kinds.Length; i++)
        {
            // Each piece starts where the previous one ended, at that piece's outgoing heading.
            // With kinds S,L the running distances are 0, 8 and about 15.85.
            _pieces[i] = Next(at, heading, kinds[i], out at, out heading);
            _along[i + 1] = _along[i] + _pieces[i].Length;
        }
        End = at;
        EndHeading = heading;
    }

    public Vector2 End { get; }

    /// <summary>The heading the line leaves at its end.</summary>
    public int EndHeading { get; }

    /// <summary>
    /// Zero when the line has no pieces.
    /// </summary>
    public float Length => _along[^1];
    public int Count => _pieces.Length;
    public IReadOnlyList<CityRailPiece> Pieces => _pieces;
    public float AlongAt(int joint) => _along[joint];

    /// <summary>Unit direction on the ground plane of an angle given in radians.</summary>
    public static Vector2 Direction(double angle) => new((float)Math.Cos(angle), (float)Math.Sin(angle));

    /// <summary>The angle of a heading, given in multiples of 22.5 degrees.</summary>
    public static double Angle(int heading) => heading * Math.PI / 8;

    /// <summary>One piece from a point and heading. A curve turns twenty-two and a half
    /// degrees over a twenty-unit radius.</summary>
    public static CityRailPiece Next(Vector2 a, int heading, byte kind, out Vector2 b, out int next)
    {
        // A straight keeps its heading and its middle point is the chord midpoint.
        if (kind == Straight)
        {
            b = a + Direction(Angle(heading)) * StraightLength;
            next = heading;
            return new CityRailPiece(kind, heading, a, b, (a + b) * 0.5f, (float)Angle(heading), StraightLength);
        }
        var sign = kind == Left ? 1 : -1;
        // The chord of a curve points halfway through the turn, half of 22.5 degrees off the
        // incoming heading, toward the side it turns.
        var bearing = Angle(heading) + sign * (Math.PI / 16);
        b = a + Direction(bearing) * CurveChord;
        next = ((heading + sign) % 16 + 16) % 16;
        var normal = new Vector2((float)-Math.Sin(bearing), (float)Math.Cos(bearing));
        return new CityRailPiece(kind, heading, a, b,
            (a + b) * 0.5f - normal * (sign * CurveSagitta), (float)(sign > 0 ? bearing + Math.PI : bearing), CurveLength);
    }

    /// <summary>The middle height and climb angle of one piece, the climb measured over the
    /// piece's chord. A left curve's angle has the opposite sign.</summary>
    public (float Height, float Pitch) PieceHeight(int piece)
    {
        var a = _y[piece];
        var b = _y[piece + 1];
        // The climb is measured over the straight-line chord, not the arc length that Sample uses.
        var chord = _pieces[piece].Kind == Straight ? StraightLength : CurveChord;
        var pitch = MathF.Atan2(b - a, chord);
        return ((a + b) * 0.5f, _pieces[piece].Kind == Left ? -pitch : pitch);
    }

    public Vector3 Sample(float distance, out Vector3 forward)
    {
        var d = Math.Clamp(distance, 0f, Length);
        // An exact hit on a joint returns that joint. A miss returns the complement of the next
        // larger joint, so ~index - 1 is the piece holding d; with joints 0, 8, 15.85 a distance
        // of 10 gives piece 1.
        var index = Array.BinarySearch(_along, d);
        if (index < 0)
        {
            index = ~index - 1;
        }
        // A distance equal to Length lands on the last joint; clamping turns that into the last
        // piece with t = 1.
        index = Math.Clamp(index, 0, _pieces.Length - 1);
        var piece = _pieces[index];
        var span = _along[index + 1] - _along[index];
        // With joints 0, 8, 15.85 a distance of 10 gives t = 2 / 7.85 ≈ 0.25.
        var t = span > 0 ? (d - _along[index]) / span : 0f;
        var y = _y[index] + (_y[index + 1] - _y[index]) * t;
        Vector2 p, u;
        float pitch;
        if (piece.Kind == Straight)
        {
            p = Vector2.Lerp(piece.A, piece.B, t);
            u = Direction(Angle(piece.Heading));
        }
        else
        {
            var sign = piece.Kind == Left ? 1 : -1;
            var start = Angle(piece.Heading);
            var swept = sign * t * Math.PI / 8;
            var normal = new Vector2((float)-Math.Sin(start), (float)Math.Cos(start));
            // The circle centre lies one radius to the side of the incoming heading, toward the
            // side the curve turns.
            var centre = piece.A + normal * (sign * CurveRadius);
            var at = piece.A - centre;
            var cos = (float)Math.Cos(swept);
            var sin = (float)Math.Sin(swept);
            // Rotates the start point about the centre by the swept angle, which is proportional
            // to t.
            p = centre + new Vector2(at.X * cos - at.Y * sin, at.X * sin + at.Y * cos);
            u = Direction(start + swept);
        }
        // Slope is rise over arc length; the 0.01 floor keeps it finite for a zero-length span.
        pitch = (_y[index + 1] - _y[index]) / MathF.Max(span, 0.01f);
        // Ground X and Y map to world X and Z, with height in world Y.
        forward = Vector3.Normalize(new Vector3(u.X, pitch, u.Y));
        return new Vector3(p.X, y, p.Y);
    }

    public CityRailLine Reversed()
    {
        var kinds = new byte[_kinds.Length];
        for (var i = 0; i < kinds.Length; i++)
        {
            var kind = _kinds[^(i + 1)];
            // Running the line backwards turns each left curve into a right curve and each right
            // curve into a left curve.
            kinds[i] = kind == Left ? Right : kind == Right ? Left : Straight;
        }
        var heights = new float[_y.Length];
        for (var i = 0; i < heights.Length; i++)
        {
            heights[i] = _y[^(i + 1)];
        }
        // Starts at the old end facing the opposite way, eight sixteenths of a turn round, and
        // keeps the same Id.
        return new CityRailLine(Id, End, EndHeading + 8, kinds, heights);
    }

    public CityRailLine Extended(byte[] kinds, float[] jointY)
    {
        var all = new byte[_kinds.Length + kinds.Length];
        _kinds.CopyTo(all, 0);
        kinds.CopyTo(all, _kinds.Length);
        var heights = new float[all.Length + 1];
        _y.CopyTo(heights, 0);
        // jointY[0] is the joint shared with this line's end, so it is skipped and this line's own
        // end height is kept; jointY needs at least kinds.Length + 1 entries.
        Array.Copy(jointY, 1, heights, _y.Length, kinds.Length);
        return new CityRailLine(Id, Start, StartHeading, all, heights);
    }

    /// <summary>
    /// Keeps the same geometry and expects jointY to have Count + 1 entries.
    /// </summary>
    public CityRailLine WithHeights(float[] jointY) => new(Id, Start, StartHeading, _kinds, jointY);

    /// <summary>Whether a ground-plane point lies within radius of any piece's chord,
    /// giving the nearest such distance.</summary>
    public bool Near(float x, float z, float radius, out float distance)
    {
        distance = float.MaxValue;
        var at = new Vector2(x, z);
        foreach (var piece in _pieces)
        {
            var d = piece.B - piece.A;
            // Projects the point onto each chord and clamps it to the segment, so curves are
            // measured to their straight chords, not their arcs.
            var t = Math.Clamp(Vector2.Dot(at - piece.A, d) / d.LengthSquared(), 0f, 1f);
            distance = MathF.Min(distance, Vector2.Distance(at, piece.A + d * t));
        }
        return distance <= radius;
    }

    public (Vector3 Min, Vector3 Max) Box
    {
        get
        {
            var min = new Vector3(float.MaxValue);
            var max = new Vector3(float.MinValue);
            for (var i = 0; i < _pieces.Length; i++)
            {
                var piece = _pieces[i];
                foreach (var p in new[] {piece.A, piece.B})
                {
                    // Pads each chord end by 2.5 on the ground plane; vertically the box runs from
                    // the piece's lower joint height to its higher one plus RailTop.
                    min = Vector3.Min(min, new(p.X - 2.5f, MathF.Min(_y[i], _y[i + 1]), p.Y - 2.5f));
                    max = Vector3.Max(max, new(p.X + 2.5f, MathF.Max(_y[i], _y[i + 1]) + RailTop, p.Y + 2.5f));
                }
            }
            // A line with no pieces returns MaxValue as min and MinValue as max.
            return (min, max);
        }
    }

    internal string SaveText(CityTrain? train)
    {
        var culture = CultureInfo.InvariantCulture;
        var kinds = new StringBuilder(_kinds.Length);
        foreach (var kind in _kinds)
        {
            kinds.Append(kind == Left ? 'L' : kind == Right ? 'R' : 'S');
        }
        var heights = new StringBuilder(_y.Length * 5);
        for (var i = 0; i < _y.Length; i++)
        {
            if (i > 0)
            {
                heights.Append(',');
            }
            // Heights are stored as rounded multiples of 1/40, so 1.5 is written as 60.
            heights.Append(((int)MathF.Round(_y[i] * 40)).ToString(culture));
        }
        // Fields in order are id, start X, start Y, heading, kind letters, heights, train model or
        // "-", train position and direction.
        return string.Create(culture,
            $"{Id}|{Start.X}|{Start.Y}|{StartHeading}|{kinds}|{heights}|{train?.Model ?? "-"}|{train?.At ?? 0}|{train?.Direction ?? 1}");
    }

    /// <remarks>Returns null for malformed text. Without a valid train the train fields
    /// default to none, zero and forward.</remarks>
    internal static CityRailLine? Parse(string text, out string? trainModel, out float trainAt, out int trainDirection)
    {
        trainModel = null;
        trainAt = 0;
        trainDirection = 1;
        // Caps the input at 4352 characters before splitting.
        if (text == null || text.Length > 4096 + 256)
        {
            return null;
        }
        var fields = text.Split('|');
        if (fields.Length != 9)
        {
            return null;
        }
        var culture = CultureInfo.InvariantCulture;
        // Requires a positive id, a finite start, a heading from 0 to 15 and between 1 and 512
        // kind letters.
        if (!int.TryParse(fields[0], NumberStyles.Integer, culture, out var id) || id <= 0
            || !float.TryParse(fields[1], NumberStyles.Float, culture, out var startX)
            || !float.TryParse(fields[2], NumberStyles.Float, culture, out var startY)
            || !float.IsFinite(startX) || !float.IsFinite(startY)
            || !int.TryParse(fields[3], NumberStyles.Integer, culture, out var heading) || heading is < 0 or > 15
            || fields[4].Length is < 1 or > 512)
        {
            return null;
        }
        var kinds = new byte[fields[4].Length];
        for (var i = 0; i < kinds.Length; i++)
        {
            if (fields[4][i] is not ('L' or 'R' or 'S'))
            {
                return null;
            }
            kinds[i] = fields[4][i] == 'R' ? Right : fields[4][i] == 'L' ? Left : Straight;
        }
        var heights = fields[5].Split(',');
        // One height per joint, so five kinds need six heights.
        if (heights.Length != kinds.Length + 1)
        {
            return null;
        }
        var y = new float[heights.Length];
        for (var i = 0; i < y.Length; i++)
        {
            // Accepts 0 to 40000 fortieths, which is 0 to 1000 in height units.
            if (!int.TryParse(heights[i], NumberStyles.Integer, culture, out var value) || value is < 0 or > 10 * 4000)
            {
                return null;
            }
            y[i] = value / 40f;
        }
        // A "-" model or one longer than 64 characters leaves all three train outputs at their
        // defaults.
        if (fields[6] != "-" && fields[6].Length <= 64)
        {
            trainModel = fields[6];
            // A bad or non-finite position becomes 0 while the model is still returned.
            if (!float.TryParse(fields[7], NumberStyles.Float, culture, out trainAt) || !float.IsFinite(trainAt))
            {
                trainAt = 0;
            }
            // Any direction other than -1 or 1 becomes 1.
            if (!int.TryParse(fields[8], NumberStyles.Integer, culture, out trainDirection) || trainDirection is not (-1 or 1))
            {
                trainDirection = 1;
            }
        }
        return new CityRailLine(id, new(startX, startY), heading, kinds, y);
    }
}

/// <summary>A train running on a line.</summary>
public sealed class CityTrain
{
    /// <summary>
    /// Keeps the given arrays as they are, so later changes to them show up in this train.
    /// </summary>
    public CityTrain(string model, float[] behind, bool[] against, float[] reach)
    {
        Model = model;
        Behind = behind;
        Against = against;
        Reach = reach;
    }

    public string Model { get; }
    public float[] Behind { get; }

    public bool[] Against { get; }

    public float[] Reach { get; }

    /// <summary>
    /// Mutable running state, left for other code to update; Direction starts at 1.
    /// </summary>
    public int Direction = 1;
    public float At;
    public float Speed;
    public float Wait;

    /// <summary>
    /// Adds the last Behind value to the first and last Reach values; Behind ending at 30 with
    /// reaches 4 and 5 gives 39.
    /// </summary>
    public float Length => Behind[^1] + Reach[0] + Reach[^1];
}
