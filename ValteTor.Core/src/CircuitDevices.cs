using System;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>Beschrijft een apparaat dat uitsluitend via roodsteenstroom kan worden geactiveerd.</summary>
public sealed record CircuitDeviceDefinition(CircuitDeviceKind Kind, string Name, string Description, string Hint, BlockType Icon);

/// <summary>
/// Read-only weergave van een circuitactuator. Renderer en HUD hebben zo geen toegang nodig
/// tot interne mutatie, classificatie of dictionary-indexering van Simulation.
/// </summary>
public readonly record struct CircuitDeviceView(int X, int Y, int Z, CircuitDeviceKind Kind,
    int Rotation, int Span, bool Powered, bool Blocked, float Progress, int Phase);

/// <summary>Een collision-AABB die aan een circuitactuator hangt.</summary>
public readonly record struct CircuitDeviceBox(Vector3 Min, Vector3 Max, Tile Tile, bool Solid);
