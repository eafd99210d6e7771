/*
 * Places an 8x8 walkable board in town coordinates, offset from the town origin, and maps cells,
 * piece kinds and captured pieces to world positions and heights. Cell lookups go through the
 * shared Board.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>An 8x8 chessboard laid out as walkable scenery in the town.</summary>
public static class ChessVenuePlan
{
    public const int LocalX = -50;
    public const int LocalZ = -80;
    public const int GroundLevel = 40;
    // Height at which the feet stand on the board's surface.
    public const float FloorY = 41.3f;

    public const float CellSize = 2.0f;
    public const float HalfBoard = 8.0f;
    public const float HalfBorder = 10.0f;
    public const float TallestPiece = 4.0f;

    /// <summary>
    /// The board sits at the town origin plus the local offset, at FloorY, with 8 by 8 cells of
    /// CellSize.
    /// </summary>
    public static readonly WalkBoard Board = new(new(BrickRealTownPlan.OriginX + LocalX, FloorY,
        BrickRealTownPlan.OriginZ + LocalZ), 8, 8, CellSize, 0.5f, TallestPiece);
    public static readonly Vector3 Origin = Board.Origin;
    // A point just off the board, for standing and watching before a move.
    public static readonly Vector3 Station = Origin + new Vector3(0, 0, 9f);

    /// <summary>
    /// Square of half-width 24 around the board's local position; with LocalX -50, x from -74 to
    /// -26 passes.
    /// </summary>
    public static bool InGarden(int localX, int localZ) =>
        Math.Abs(localX - LocalX) <= 9 * 2 + 6 && Math.Abs(localZ - LocalZ) <= 9 * 2 + 6;

    public static Vector3 CellWorld(int cell) => Board.CellWorld(cell);
    public static int CellAt(float x, float z) => Board.CellAt(x, z);

    /// <summary>
    /// True within 10.5 of Origin on X and Z (HalfBoard plus 2.5) and within 1.3 of the floor
    /// height.
    /// </summary>
    public static bool AtBoard(Vector3 feet) =>
        MathF.Abs(feet.X - Origin.X) <= HalfBoard + 2.5f &&
        MathF.Abs(feet.Z - Origin.Z) <= HalfBoard + 2.5f &&
        MathF.Abs(feet.Y - FloorY) <= 1.3f;

    /// <summary>
    /// Uses the absolute value, so kinds differing only in sign get one height; unmatched kinds
    /// give 0.
    /// </summary>
    public static float PieceHeight(int kind) => Math.Abs(kind) switch
    {
        ChessGame.Pawn => 2.0f,
        ChessGame.Rook => 3.2f,
        ChessGame.Knight => 3.0f,
        ChessGame.Bishop => 2.8f,
        ChessGame.Queen => 3.4f,
        ChessGame.King => 4.0f,
        _ => 0.0f,
    };

    /// <summary>
    /// White pieces line up at x -9 and others at +9; index modulo 16 spreads z from -7.5 to 7.5 in
    /// unit steps, so index 16 reuses index 0's spot.
    /// </summary>
    public static Vector3 CapturedPlace(bool whitePiece, int index) =>
        Origin + new Vector3((whitePiece ? -1 : 1) * 9f, 0, (index % 16 - 7.5f) * 1f);

    public static float StartHeight(int cell) => PieceHeight(ChessGame.StartPiece(cell));
}
