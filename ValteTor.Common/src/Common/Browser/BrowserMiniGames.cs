namespace ValteTor.Common.Browser;

/// <summary>Conversation state mirrored into the browser.</summary>
public sealed record BrowserConversation(bool Open, string Name, string Reply, string LastPlayerLine, bool Waiting, string[] Options);

/// <summary>One district on a browser map.</summary>
public sealed record BrowserThemeDistrict(string Id, string Name, string Description, BrowserMapMarker Target);

/// <summary>The current mini-game status mirrored into the browser.</summary>
public sealed record BrowserArcadeStatus(
    string Phase,
    int Hearts,
    int Stars,
    int Score,
    int HitCount,
    int HitRevision,
    int PickupRevision,
    bool Hit,
    bool Pickup,
    float Countdown,
    string Feedback);

/// <summary>Everything the browser needs to draw a board game.</summary>
public sealed record BrowserBoardGameState(
    string Kind,
    int[] Cells,
    int Cursor,
    int Selected,
    int[] LegalTargets,
    bool HumanTurn,
    int Winner,
    bool Thinking,
    int Revision,
    string Progress,
    string Instruction);
