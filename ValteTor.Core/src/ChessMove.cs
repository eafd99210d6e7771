/*
 * Holds one chess move as two square indexes plus optional promotion, captured-square, castling
 * and en-passant data.
 */
namespace ValteTor.Core;

public readonly record struct ChessMove(
    int From,
    int To,
    sbyte Promotion = 0,
    int CapturedSquare = -1,
    bool Castle = false,
    bool EnPassant = false);
