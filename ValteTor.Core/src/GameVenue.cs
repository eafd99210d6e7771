/*
 * Immutable venue value: id, name, 3D position and partner-required flag.
 */
using System.Numerics;

namespace ValteTor.Core;

public readonly record struct GameVenue(string Id, string Name, Vector3 Position, bool PartnerNeeded);
