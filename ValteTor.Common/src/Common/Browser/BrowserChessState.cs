using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
namespace ValteTor.Common.Browser;

/// <summary>Public chess state.</summary>
public sealed record BrowserChessState(
    int[] Cells,
    int Focus,
    int Held,
    int[] LegalTargets,
    bool Active,
    bool YourTurn,
    bool Thinking,
    bool Promotion,
    int Winner,
    string Ending,
    bool InCheck,
    bool WhiteTurn,
    bool Moving,
    int Revision,
    int FullMoves);
