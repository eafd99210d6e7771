using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// The floor the figures walk on, as arithmetic over six numbers: every answer is derived from
/// them, never stored.
/// </summary>
public readonly record struct WalkBoard(
    Vector3 Origin,
    int Columns,
    int Rows,
    float CellSize,
    float PieceHalfWidth,
    float TallestPiece)
{
    /// <summary>Columns<c> * </c>CellSize<c> / 2</c>. Board columns go along <c>X</c>.</summary>
    public float HalfX => Columns * CellSize * 0.5f;
    /// <summary>Rows<c> * </c>CellSize<c> / 2</c>. Board rows go along <c>Z</c>.</summary>
    public float HalfZ => Rows * CellSize * 0.5f;

    /// <summary>
    /// Where cell <paramref name="cell"/> sits, at the height of the board's origin.
    /// </summary>
    public Vector3 CellWorld(int cell)
    {
        // Column 0 and row 0 sit at the +X, +Z edge: with 8 columns of size 1, cell 0 is at Origin
        // + (3.5, 0, HalfZ - 0.5).
        if (cell < 0 || cell >= Columns * Rows) throw new ArgumentOutOfRangeException(nameof(cell));
        return Origin + new Vector3(
            HalfX - (cell % Columns + 0.5f) * CellSize,
            0f,
            HalfZ - (cell / Columns + 0.5f) * CellSize);
    }

    /// <summary>
    /// The cell under a horizontal point, or -1 past the edge. Floor, never truncation:
    /// truncation would fold row 0 and row -1 together.
    /// </summary>
    public int CellAt(float x, float z)
    {
        // Measured from the +X edge toward -X, matching CellWorld's mirrored layout.
        var column = (int)MathF.Floor((Origin.X + HalfX - x) / CellSize);
        var row = (int)MathF.Floor((Origin.Z + HalfZ - z) / CellSize);
        return column < 0 || column >= Columns || row < 0 || row >= Rows
            ? -1
            : row * Columns + column;
    }

    /// <summary>
    /// Whether the person standing at <paramref name="feet"/> is within horizontal
    /// <paramref name="reach"/> of cell <paramref name="cell"/>.
    /// </summary>
    public bool InReach(Vector3 feet, int cell, float reach)
    {
        var target = CellWorld(cell);
        var dx = feet.X - target.X;
        var dz = feet.Z - target.Z;
        return dx * dx + dz * dz <= reach * reach;
    }

    /// <summary>
    /// Which cell a person's own view asks for. The eye is traced down the look in quarter steps
    /// from half a block out: the first cell whose round the line passes through is taken, a point
    /// at or below the board takes the cell under it, and otherwise the cell under the feet answers.
    /// </summary>
    public int AimedCell(Vector3 eye, Vector3 forward, Vector3 feet, float range, Func<int, float> height)
    {
        // A 0.25 step lets a line slip past the corner of a round narrower than that; with range
        // under 0.5 only the feet answer.
        for (var travel = 0.5f; travel <= range; travel += 0.25f)
        {
            var point = eye + forward * travel;
            var cell = CellAt(point.X, point.Z);
            // At the board itself the cell under the point is the one the look lands on.
            if (point.Y <= Origin.Y)
            {
                // Below the board and past its edge the trace ends, since later points only go
                // further beyond.
                if (cell < 0)
                    break;
                return cell;
            }
            if (cell < 0)
                continue;
            var topY = height(cell);
            // Heights are relative to the origin; zero or less means an empty cell.
            if (topY <= 0f || point.Y > Origin.Y + topY)
                continue;
            var target = CellWorld(cell);
            if (MathF.Abs(point.X - target.X) <= PieceHalfWidth
                && MathF.Abs(point.Z - target.Z) <= PieceHalfWidth)
                return cell;
        }
        return CellAt(feet.X, feet.Z);
    }

    /// <summary>
    /// The inclusive range of cells a horizontal span covers, clamped to the board, because a span
    /// that reaches past the edge still reads the cells it does reach rather than none.
    /// </summary>
    private bool CellRange(
        Vector2 min,
        Vector2 max,
        out int column0,
        out int column1,
        out int row0,
        out int row1)
    {
        // max gives the low column index, because columns count toward -X.
        column0 = Math.Max(0, (int)MathF.Floor((Origin.X + HalfX - max.X) / CellSize));
        column1 = Math.Min(Columns - 1, (int)MathF.Floor((Origin.X + HalfX - min.X) / CellSize));
        row0 = Math.Max(0, (int)MathF.Floor((Origin.Z + HalfZ - max.Y) / CellSize));
        row1 = Math.Min(Rows - 1, (int)MathF.Floor((Origin.Z + HalfZ - min.Y) / CellSize));
        return column0 <= column1 && row0 <= row1;
    }

    /// <summary>
    /// Whether a horizontal span comes anywhere near the board at all.
    /// </summary>
    private bool Near(Vector2 min, Vector2 max) =>
        min.X < Origin.X + HalfX && max.X > Origin.X - HalfX
        && min.Y < Origin.Z + HalfZ && max.Y > Origin.Z - HalfZ;

    /// <summary>
    /// Whether an axis-aligned box overlaps any round on the board. A round's footprint is a
    /// square of <see cref="PieceHalfWidth"/> around its cell, so this is a box against boxes
    /// rather than a point against anything: one point's test passes a body standing between two rounds.
    /// </summary>
    /// <remarks>Strict at the near faces, because a foot resting exactly on a round's top must
    /// not read as inside it and throw the walker back off.</remarks>
    public bool Overlaps(Vector3 min, Vector3 max, Func<int, float> height)
    {
        // Nothing stands above the tallest piece, so boxes wholly over it skip the cell scan.
        if (max.Y <= Origin.Y || min.Y >= Origin.Y + TallestPiece)
            return false;
        var min2 = new Vector2(min.X, min.Z);
        var max2 = new Vector2(max.X, max.Z);
        if (!Near(min2, max2) || !CellRange(min2, max2, out var column0, out var column1, out var row0, out var row1))
            return false;
        for (var row = row0; row <= row1; row++)
        for (var column = column0; column <= column1; column++)
        {
            var cell = row * Columns + column;
            var topY = height(cell);
            // The small tolerance also lets a foot float-close to a top count as resting on it.
            if (topY <= 0f || min.Y >= Origin.Y + topY - 0.00001f)
                continue;
            var target = CellWorld(cell);
            if (min.X < target.X + PieceHalfWidth && max.X > target.X - PieceHalfWidth
                && min.Z < target.Z + PieceHalfWidth && max.Z > target.Z - PieceHalfWidth)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The height of the highest round top under a horizontal span that lies between
    /// <paramref name="minimumY"/> and <paramref name="maximumY"/>, or <c>null</c> where there is none.
    /// </summary>
    public float? SupportHeight(Vector2 min, Vector2 max, float maximumY, float minimumY, Func<int, float> height)
    {
        // Rows are read from the span's Y component, which stands for world Z here.
        if (maximumY < Origin.Y || minimumY > Origin.Y + TallestPiece
            || !Near(min, max) || !CellRange(min, max, out var column0, out var column1, out var row0, out var row1))
            return null;
        float? best = null;
        for (var row = row0; row <= row1; row++)
        for (var column = column0; column <= column1; column++)
        {
            var cell = row * Columns + column;
            var topY = height(cell);
            if (topY <= 0f)
                continue;
            var target = CellWorld(cell);
            var top = Origin.Y + topY;
            // Only a strictly higher top replaces the best, so ties keep the first one found.
            if (top < minimumY || top > maximumY || best is { } seen && top <= seen)
                continue;
            // The round the body comes down onto has to be under its footprint.
            if (min.X < target.X + PieceHalfWidth && max.X > target.X - PieceHalfWidth
                && min.Y < target.Z + PieceHalfWidth && max.Y > target.Z - PieceHalfWidth)
                best = top;
        }
        return best;
    }

    /// <summary>
    /// Where a body overlapping a round is carried to: just past the edge of the first round it
    /// overlaps, along the axis it is farther out on. <c>null</c> where nothing overlaps.
    /// </summary>
    public Vector3? Escape(Vector3 feet, float halfWidth, Func<int, float> height)
    {
        // The box starts 0.01 above the feet so that standing on a top is not an overlap, and
        // reaches 1.5 up as a body's height.
        var min = new Vector3(feet.X - halfWidth, feet.Y + 0.01f, feet.Z - halfWidth);
        var max = new Vector3(feet.X + halfWidth, feet.Y + 1.5f, feet.Z + halfWidth);
        if (!Overlaps(min, max, height) || !CellRange(new Vector2(min.X, min.Z), new Vector2(max.X, max.Z),
                out var column0, out var column1, out var row0, out var row1))
            return null;
        for (var row = row0; row <= row1; row++)
        for (var column = column0; column <= column1; column++)
        {
            var cell = row * Columns + column;
            var topY = height(cell);
            if (topY <= 0f || min.Y >= Origin.Y + topY - 0.00001f)
                continue;
            var target = CellWorld(cell);
            // The extra 0.02 puts the body clear of the round, so the next Overlaps test is false
            // for that round.
            var reach = PieceHalfWidth + halfWidth + 0.02f;
            var dx = feet.X - target.X;
            var dz = feet.Z - target.Z;
            if (MathF.Abs(dx) >= reach || MathF.Abs(dz) >= reach)
                continue;
            // The push goes along the axis with the larger offset, the shorter way out; an exact
            // tie pushes along X.
            return MathF.Abs(dx) < MathF.Abs(dz)
                ? feet with { Z = target.Z + (dz < 0 ? -reach : reach) }
                : feet with { X = target.X + (dx < 0 ? -reach : reach) };
        }
        return null;
    }
}
