/*
 * Immutable value records for a sequenced chess cell input and its per-peer acknowledgement.
 */
namespace ValteTor.Core;

public readonly record struct NetChessInput(
    int Sequence, int Cell, ChessInputKind Kind);

public readonly record struct NetChessAck(int Peer, int Sequence);
