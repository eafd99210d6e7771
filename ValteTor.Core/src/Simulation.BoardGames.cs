/*
 * Exposes board-game state for draughts and four-in-a-row. Both games are created on first access,
 * and the turn, winner and progress properties read whichever game _boardGameKind selects. Winner
 * 0 means the game is still running, while 1, 2 and 3 pick the human-win, computer-win and draw
 * messages.
 */
using System.Collections.Generic;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    public DraughtsGame Draughts => _draughts ??= new();
    public FourInRowGame FourInRow => _fourInRow ??= new();
    public bool BoardGameActive => _boardGameKind != BoardGameKind.None;
    public BoardGameKind BoardGameKind => _boardGameKind;
    public int BoardGameCursor { get; private set; }
    public int BoardGameRevision { get; private set; }
    public IReadOnlyList<int> BoardGameLegalTargets => _boardTargets;
    /// <summary>
    /// Board-game venues exist exactly when permanent arcade arenas do.
    /// </summary>
    public bool HasBoardGameVenues => HasPermanentArcadeArenas;
    public bool CanStartBoardGame => HasBoardGameVenues && !LanHostActive &&
        !LanClientActive && LocalPlayers == 1;
    /// <summary>
    /// In draughts the human plays white; thinking is any undecided turn that is not the human's.
    /// </summary>
    public bool BoardGameHumanTurn => BoardGameActive && BoardGameWinner == 0 &&
        (_boardGameKind == BoardGameKind.Draughts ? Draughts.WhiteTurn : FourInRow.HumanTurn);
    public bool BoardGameThinking => BoardGameActive && BoardGameWinner == 0 &&
        !BoardGameHumanTurn;
    public int BoardGameWinner => BoardGameActive
        ? _boardGameKind == BoardGameKind.Draughts ? Draughts.Winner : FourInRow.Winner
        : 0;
    public string BoardGameName => _boardGameKind == BoardGameKind.Draughts
        ? "Dammen" : "Vier op een rij";

    public string BoardGameProgress => !BoardGameActive ? "" : BoardGameWinner switch
    {
        1 => BoardGameName + " · jij wint! +3 sterren",
        2 => BoardGameName + " · de computer wint · nog een potje?",
        3 => BoardGameName + " · remise · goed gespeeld!",
        _ => BoardGameThinking
            ? BoardGameName + " · de computer denkt…"
            : BoardGameName + " · jouw beurt"
    };
}
