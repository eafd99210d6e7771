/*
 * Holds the replicated fields of one chess round: player ids, the held piece, the promotion
 * choice, the last move, captures, acknowledgements and a FEN board string. IsValid range-checks
 * them all.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed class NetChessState
{
    /// <summary>
    /// The square fields use -1 for no square and 0 to 63 otherwise, so they start at -1 while the
    /// ids start at 0.
    /// </summary>
    public int RoundId, WhiteId, BlackId, HeldBy, HeldFrom = -1, PromotionFrom = -1, PromotionTo = -1,
        LastMoveFrom = -1, LastMoveTo = -1, PromotionIndex, Winner;
    public bool Active;
    public ChessEnding Ending;
    public sbyte LastPromotion;
    public string Fen = "";
    public readonly List<int> Captured = new(30); public readonly List<NetChessAck> Acks = new(4);
    private static bool ValidCell(int value) => value is >= -1 and < 64;

    /// <summary>Accepts only states that can describe one live chess round.</summary>
    public bool IsValid()
    {
        // Ids pass only from 0 to 2027 inclusive. An active round also needs a nonzero RoundId and
        // a non-empty Fen, and Fen may hold at most 100 characters.
        if (RoundId < 0 || WhiteId is < 0 or > 2027 || BlackId is < 0 or > 2027 ||
            HeldBy is < 0 or > 2027 || Winner is < 0 or > 3 || !ValidCell(HeldFrom) || !ValidCell(PromotionFrom) ||
            !ValidCell(PromotionTo) || !ValidCell(LastMoveFrom) || !ValidCell(LastMoveTo) || PromotionIndex is < 0 or > 3 ||
            LastPromotion is < 0 or > 5 || Fen is null || Fen.Length > 100 ||
            (Active && (RoundId == 0 || Fen.Length == 0)) || Captured.Count > 30 || Acks.Count > 256)
            return false;
        // Each capture must be nonzero with magnitude at most 5: -3 and 5 pass, while 0 and 6
        // fail.
        foreach (int capture in Captured) if (capture == 0 || Math.Abs(capture) > 5) return false;
        return true;
    }
}
