/*
 * Defines immutable record-struct values, compared field by field, for one part-editing request
 * and its reply, which reports acceptance, a message and an undo count.
 */
using System.Numerics;
namespace ValteTor.Core;
public readonly record struct NetPartEditorInput(byte Local, int Sequence, byte Action, BrickPartPlacement Part, long SupportId, Vector3 Position, float Yaw, float Pitch){ public bool Crouching { get; init; } = false; public int BuildRoundId { get; init; } = 0; }
public readonly record struct NetPartEditorReply(int Peer, byte Local, int Sequence, bool Accepted, string Message){ public byte UndoCount { get; init; } = 0; }
