/*
 * Converts a board-game kind and a cell index into a world position. Origin picks a fixed table
 * corner near the town origin for each kind, and Station lies 2.5 units along X from it. CellWorld
 * places cells on that table.
 */
namespace ValteTor.Core;

/// <summary>World-space cell coordinates for the board-game tables.</summary>
public static class BoardGameVenuePlan
{
    public const float FloorY = 41.3f, TableTopOffset = 1.05f, CellSize = 0.32f;
    public const float BoardTopY = FloorY + TableTopOffset;
    public static System.Numerics.Vector3 Origin(BoardGameKind kind) =>
        kind == BoardGameKind.Draughts ? new(BrickRealTownPlan.OriginX + 182.8f, FloorY, BrickRealTownPlan.OriginZ - 35) :
        kind == BoardGameKind.FourInRow ? new(BrickRealTownPlan.OriginX + 182.8f, FloorY, BrickRealTownPlan.OriginZ - 28.5f) : throw new ArgumentOutOfRangeException(nameof(kind));
    public static System.Numerics.Vector3 Station(BoardGameKind kind) => Origin(kind) + System.Numerics.Vector3.UnitX * 2.5f;
    public static System.Numerics.Vector3 CellWorld(BoardGameKind kind, int index)
    {
        var o = Origin(kind);
        // Draughts is a flat 10 by 10 grid centred on the origin by the 4.5 term. Index 0 gives x
        // 1.44 and z -1.44, and every cell sits 0.025 above the table top.
        if (kind == BoardGameKind.Draughts && index is >= 0 and < 100)
            return o + new System.Numerics.Vector3((4.5f - index % 10) * CellSize, TableTopOffset + .025f, (index / 10 - 4.5f) * CellSize);
        // Four-in-row stands upright as 7 columns by 6 rows, with row 0 at the top. Index 0 gives
        // x 0.96 and y 2.83, and index 41 gives x -0.96 and y 1.23.
        if (kind == BoardGameKind.FourInRow && index is >= 0 and < 42)
            return o + new System.Numerics.Vector3((3 - index % 7) * CellSize, 1.23f + (5 - index / 7) * CellSize, -.25f);
        throw new ArgumentOutOfRangeException(nameof(index));
    }
}
