/*
 * Immutable draw data for one mission object: key, kind, position, yaw, state flags and phase.
 */
using System.Numerics;
namespace ValteTor.Core;

public readonly record struct StoryMissionVisual(string Key, string Kind, Vector3 Position, float Yaw = 0f, bool Active = true, bool Carried = false, bool Complete = false, float Phase = 0f);
