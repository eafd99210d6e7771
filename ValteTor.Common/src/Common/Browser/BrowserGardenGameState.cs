using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
namespace ValteTor.Common.Browser;

/// <summary>Player-facing Garden board state.</summary>
public sealed record BrowserGardenGameState(
    string Id,
    string Name,
    string Score,
    string Hint,
    string TouchHint,
    string ActionLabel,
    string Style,
    bool CanAct,
    bool MyTurn,
    bool Watching,
    int Winner,
    string Result,
    int Revision,
    float[] Spots,
    int[] Cells,
    int[] Targets,
    int Selected);
