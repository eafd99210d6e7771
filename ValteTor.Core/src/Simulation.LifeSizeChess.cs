/*
 * Runs a life-size chess mini-game inside the simulation: it starts and stops rounds, turns each
 * local slot's presses into pick-up, put-down and promotion actions, commits moves to a ChessGame
 * and animates the result. ChessApplyInput is the one place that changes the position, and it runs
 * only where no LAN client is active; a client queues its inputs instead, and the host takes them
 * in through HandleNetworkChessInput. The host writes its state into snapshots with CaptureChess,
 * and clients rebuild the board from that state's FEN in ApplyNetworkChessState. After each
 * visible change TouchChess bumps a revision and sets dirty flags. UpdateLifeSizeChess advances
 * the piece glides, checks that the players are still present and steps the computer opponent. The
 * file also moves players out of bad load positions and handles pet mounts.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// A starter of 0 is replaced by the current UI slot's local id. With no venue only a message
    /// is set. A LAN client only asks the host for the game and changes nothing locally.
    /// </summary>
    public void StartLifeSizeChess(int starter = 0)
    {
        if (!HasChessVenue)
        {
            LastCraft = ChessPlayersOnly;
            return;
        }
        if (LanClientActive)
        {
            RequestNetworkMiniGame(NetMiniGameKind.Chess);
            return;
        }
        if (starter == 0) starter = MiniGameLocalId(CurrentLocalUiSlot);

        // Black goes to the nearest other participant standing within 18 units of the venue
        // origin. 324 is 18 squared, compared against DistanceSquared. If nobody is in range,
        // opponent stays 0, which the messages and result text treat as the computer.
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        var opponent = 0;
        var nearest = float.MaxValue;
        foreach (var (id, feet) in _miniGameParticipantScratch)
        {
            var distance = Vector3.DistanceSquared(feet, ChessVenuePlan.Origin);
            if (id != starter && distance <= 324f && distance < nearest)
            {
                opponent = id;
                nearest = distance;
            }
        }

        // Other mini-games and any leftover hand, promotion and target state are cleared before
        // the new round's fields are set.
        EndActiveMiniGames();
        ClearChessPosition();
        // The round id wraps from int.MaxValue back to 1, so it never returns to 0; CaptureChess
        // reads 0 as no round ever started. ChessGame gets the id minus one, so round 1 passes 0u.
        ChessRoundId = ChessRoundId == int.MaxValue ? 1 : ChessRoundId + 1;
        _chess = new ChessGame((uint)(ChessRoundId - 1));
        ChessWhiteId = starter;
        ChessBlackId = opponent;
        LifeSizeChessActive = true;
        // Cleared each round so that ChessFinish awards stars at most once per round.
        _chessRewarded = false;
        TouchChess();
        LastCraft = opponent == 0
            ? "Levensgroot schaken! Jij bent wit en begint. Loop naar een stuk en druk op X om het op te pakken."
            : "Levensgroot schaken! " + MiniGamePlayerName(starter) + " is wit en begint, " + MiniGamePlayerName(opponent) + " is zwart.";
    }

    /// <summary>
    /// Does nothing when no round is active. Dropping _chess makes the progress and instruction
    /// texts return empty strings.
    /// </summary>
    public void StopLifeSizeChess()
    {
        if (!LifeSizeChessActive) return;
        LifeSizeChessActive = false;
        ClearChessPosition();
        _chess = null;
        TouchChess();
    }

    /// <summary>
    /// Resets the per-round transient state: held pieces, captures, the computer timer and pending
    /// promotion. -1 marks both promotion cells as unset.
    /// </summary>
    private void ClearChessPosition()
    {
        _chessHands.Reset();
        _chessCaptured.Clear();
        _chessThinking = false;
        _chessComputerDelay = 0.7f;
        _chessPromotionFrom = _chessPromotionTo = -1;
        _chessPromotionIndex = 0;
        _chessTargets = [];
    }

    /// <summary>
    /// The revision wraps to 1 like the round id, so it stays positive and keeps changing. The
    /// height callback is cached in _chessHeightAt on first use and handed to World each time.
    /// </summary>
    private void TouchChess()
    {
        ChessRevision = ChessRevision == int.MaxValue ? 1 : ChessRevision + 1;
        GamesDirty = PauseDirty = true;
        World.ChessPieceHeightAt = _chessHeightAt ??= ChessDisplayHeight;
    }

    /// <summary>
    /// The aimed cell is computed only at the board when the actor is not busy, with a 7-unit
    /// reach; otherwise it is -1. The hands tracker still reads the slot away from the board, so
    /// its focus can update before the early return.
    /// </summary>
    private void HandleChessInput(int slot, ref FrameInput input)
    {
        if (!LifeSizeChessActive) return;
        var player = LocalPlayer(slot);
        var atBoard = ChessVenuePlan.AtBoard(player.Position);
        var aimed = atBoard && !GameVenueActorBusy(slot)
            ? ChessVenuePlan.Board.AimedCell(player.Eye, LocalCamera(slot).Forward, player.Position, 7f, _chessHeightAt ??= ChessDisplayHeight)
            : -1;
        var presses = _chessHands.ReadSlot(slot, atBoard, AnyOverlayOpen, aimed, ref input, out var focusChanged);
        if (focusChanged) GamesDirty = true;
        if (!atBoard || AnyOverlayOpen) return;

        var id = MiniGameLocalId(slot);
        var kind = ChessInputKind.None;
        // X: oppakken op je veld, neerzetten op het teken. Klik of Spatie bevestigt een promotie.
        if (ChessPromotionPending && ChessLocalToMove(slot))
        {
            // During a promotion, the side to move gets click or jump to confirm and mount to
            // cycle to the next piece.
            if (presses.Click || presses.Jump) kind = ChessInputKind.ConfirmPromotion;
            else if (presses.Mount) kind = ChessInputKind.NextPromotion;
            // The jump is consumed through the ref parameter, so the confirming press does not
            // also reach later handling of this frame's input.
            input.Jump = false;
        }
        else if (presses.Mount || presses.Click)
        {
            kind = ChessInputKind.Act;
        }
        // A put-back press overrides any kind chosen above, but only for the player holding a
        // piece.
        if (presses.Place && ChessHeldBy == id && ChessHeldFrom >= 0) kind = ChessInputKind.PutBack;
        if (kind == ChessInputKind.None) return;

        if (LanClientActive)
        {
            // The sequence is sent as 0 here; QueueNetworkChessInput stamps the real one.
            QueueNetworkChessInput(new NetChessInput(0, aimed, kind));
            return;
        }
        ChessApplyInput(id, kind, aimed, player.Position);
    }

    private void ChessPutBack(string message)
    {
        _chessHands.Release();
        RefreshChessTargets();
        TouchChess();
        LastCraft = message;
    }

    /// <summary>
    /// Returns true only when the input changed the game. The guards run in this order: game over,
    /// spectator (side 0), wrong side to move, glide in progress. The handling then goes promotion,
    /// put-back, and finally the lift or place action.
    /// </summary>
    private bool ChessApplyInput(int id, ChessInputKind kind, int cell, Vector3 feet)
    {
        if (!LifeSizeChessActive || _chess == null || LanClientActive) return false;
        if (_chess.Winner != 0) return false;
        var side = ChessSideOf(id);
        if (side == 0)
        {
            LastCraft = "Je kijkt deze partij mee. Bij de volgende ronde doe je mee.";
            return false;
        }
        // Side 1 is white, so the check compares whether the player is white with whether it is
        // white's turn.
        if ((side == 1) != _chess.WhiteTurn)
        {
            LastCraft = ChessBlackId == 0 ? "De computer is aan zet. Even wachten…" : "De andere speler is aan zet.";
            return false;
        }
        if (_chessHands.Moving) return false;

        if (ChessPromotionPending)
        {
            if (kind == ChessInputKind.NextPromotion)
            {
                // Cycles the promotion choice and wraps to the first entry after the last one in
                // ChessPromotionPieces.
                _chessPromotionIndex = (_chessPromotionIndex + 1) % ChessPromotionPieces.Length;
                TouchChess();
                LastCraft = "Promotie: dit wordt een " + ChessGame.PieceName(ChessPromotionPiece) + ".";
                return true;
            }
            if (kind == ChessInputKind.ConfirmPromotion)
            {
                // From, to and the chosen piece are read before the pending fields are cleared,
                // because ChessPromotionPiece depends on the index that is reset next.
                var move = _chessPromotionFrom; var to = _chessPromotionTo; var prize = ChessPromotionPiece;
                _chessPromotionFrom = _chessPromotionTo = -1; _chessPromotionIndex = 0;
                return ChessCommit(move, to, prize, feet);
            }
            return false;
        }

        if (kind == ChessInputKind.PutBack)
        {
            if (ChessHeldFrom < 0 || ChessHeldBy != id) return false;
            ChessPutBack("Het stuk staat weer op zijn veld.");
            return true;
        }

        // Lifting or placing needs an aimed cell in 0..63, so an aim of -1 is rejected here. The
        // player's feet must also be within 3.4 units of that cell.
        if (kind != ChessInputKind.Act || cell < 0 || cell >= 64) return false;
        if (!ChessVenuePlan.Board.InReach(feet, cell, 3.4f))
        {
            LastCraft = "Loop dichterbij: je staat te ver van dit veld.";
            return false;
        }

        // Nothing is held, so this branch lifts a piece. Positive piece codes are white, so the
        // sign must match the side to move, and the piece needs at least one legal move.
        if (ChessHeldFrom < 0)
        {
            var piece = _chess.Cells[cell];
            if (piece == 0) { LastCraft = "Op dit veld staat geen stuk. Kijk naar een van jouw stukken en druk op X."; return false; }
            if ((piece > 0) != _chess.WhiteTurn) { LastCraft = "Dat is een stuk van de tegenstander. Kies een van jouw eigen stukken."; return false; }
            if (!_chess.CanMoveFrom(cell)) { LastCraft = _chess.InCheck ? "Je staat schaak: dit stuk kan dat niet oplossen." : ChessGame.PieceName(piece) + " kan nu nergens heen."; return false; }
            _chessHands.Lift(cell, id);
            RefreshChessTargets();
            TouchChess();
            LastCraft = "Je draagt: " + ChessGame.PieceName(piece) + ". Loop naar een gouden veld en zet het neer.";
            return true;
        }

        if (ChessHeldBy != id) return false;
        // Choosing the square the piece came from puts it back without using the turn.
        if (cell == ChessHeldFrom)
        {
            ChessPutBack("Het stuk staat weer op zijn veld.");
            return true;
        }
        if (!_chess.IsLegal(ChessHeldFrom, cell)) { LastCraft = _chess.InCheck ? "Je staat schaak: deze zet lost dat niet op. Kies een gouden veld." : ChessGame.PieceName(_chess.Cells[ChessHeldFrom]) + " mag daar niet heen. Kies een gouden veld."; return false; }
        var from = ChessHeldFrom;
        // A promotion move does not play yet: the piece is released, from and to are stored, and
        // the move waits for ConfirmPromotion, starting at index 0.
        if (_chess.IsPromotion(from, cell))
        {
            _chessPromotionFrom = from; _chessPromotionTo = cell; _chessPromotionIndex = 0;
            _chessHands.Release(); RefreshChessTargets(); TouchChess();
            LastCraft = "Promotie! Dit wordt een Dame. X: ander stuk · klik of Spatie: bevestigen.";
            return true;
        }
        // Moves that are not promotions pass 5 as the promotion argument to TryPlay.
        return ChessCommit(from, cell, 5, feet);
    }

    /// <summary>
    /// The hands are released before TryPlay, so a rejected move also ends the carry; on failure
    /// only the targets and revision refresh.
    /// </summary>
    private bool ChessCommit(int from, int to, int promotion, Vector3 feet)
    {
        var moving = _chess.Cells[from];
        _chessHands.Release();
        if (!_chess.TryPlay(from, to, promotion)) { RefreshChessTargets(); TouchChess(); return false; }
        // The glide starts at the player's feet lifted by 0.3, so the piece leaves
        // from where it was carried.
        ChessAfterMove(moving,
            feet + Vector3.UnitY * 0.3f, 0.22f);
        return true;
    }

    /// <summary>Loopanimatie, geluid en bijschrift na de zet die in ChessGame al is ingepakt.</summary>
    private void ChessAfterMove(int moving, Vector3 glideFrom, float duration)
    {
        var move = _chess.LastMove.Value;
        // Captured pieces are kept for display, up to 30 entries.
        if (_chess.LastCaptured != 0 && _chessCaptured.Count < 30) _chessCaptured.Add(_chess.LastCaptured);

        ChessStartMoveVisuals(moving, move, glideFrom, duration);
        _chessThinking = false;
        _chessComputerDelay = 0.7f;
        RefreshChessTargets();
        TouchChess();
        // The note is 660 when the move gives check and 392 otherwise; NoteHits counts notes
        // played.
        LastNoteHz = _chess.InCheck ? 660 : 392;
        NoteHits++;

        var piece = ChessGame.PieceName(moving);
        // A finished game goes to ChessFinish, whose result text takes the place of the move
        // caption.
        if (_chess.Winner != 0) { ChessFinish(); return; }
        var text = move.Castle ? "Rokade!"
            : move.EnPassant ? "En passant!"
            : move.Promotion is not 0 ? "Promotie tot " + ChessGame.PieceName(move.Promotion) + "!"
            : move.CapturedSquare >= 0 ? piece + " slaat op " + ChessGame.SquareName(move.To) + "!"
            : piece + " naar " + ChessGame.SquareName(move.To) + ".";
        LastCraft = text + (_chess.InCheck ? " Schaak!" : "");
    }

    /// <summary>
    /// A promoted piece glides as the promotion code carrying the mover's sign; for example, a
    /// black mover (negative) promoting to code p shows -p. When castling, the rook glides as well:
    /// kingside (To &gt; From) from To+1 to To-1, and queenside from To-2 to To+1. With the king
    /// moving 4→6, the rook goes 7→5. The rook glide lasts at least 0.5.
    /// </summary>
    private void ChessStartMoveVisuals(int moving, ChessMove move, Vector3 glideFrom, float duration)
    {
        _chessHands.ClearGlides();
        _chessHands.Glide(new BoardGlide(move.Promotion is not 0 ? (moving > 0 ? move.Promotion : -move.Promotion) : moving,
            glideFrom, move.To, 0f, duration));
        if (move.Castle)
        {
            var kingside = move.To > move.From;
            var rook = kingside ? move.To + 1 : move.To - 2;
            var destination = kingside ? move.To - 1 : move.To + 1;
            _chessHands.Glide(new BoardGlide(moving > 0 ? 4 : -4,
                ChessVenuePlan.CellWorld(rook), destination, 0f, Math.Max(duration, 0.5f)));
        }
    }

    /// <summary>
    /// Lists the distinct destination cells of the held piece's legal moves. Several promotion
    /// moves to one square appear once.
    /// </summary>
    private void RefreshChessTargets()
    {
        if (ChessHeldFrom < 0 || _chess == null) { _chessTargets = []; return; }
        var list = new List<int>(8);
        foreach (var move in _chess.LegalMoves)
            if (move.From == ChessHeldFrom && !list.Contains(move.To)) list.Add(move.To);
        _chessTargets = list.ToArray();
    }

    private void ChessFinish()
    {
        LifeSizeChessActive = false;
        var text = ChessResultText(_chess.Winner, _chess.Ending, ChessWhiteId, ChessBlackId);
        // A winner of 1 maps to the white id and 2 to the black id. Anything else, or the
        // computer's id 0, gets no stars, and _chessRewarded stops a second award.
        var winner = _chess.Winner == 1 ? ChessWhiteId : _chess.Winner == 2 ? ChessBlackId : 0;
        LastCraft = text;
        if (winner != 0 && OwnsMiniGameParticipant(winner) && !_chessRewarded)
        {
            _chessRewarded = true;
            Stars += 3;
            GameWinBurst(true);
        }
        RememberLegacyMiniGameResult("chess", text);
    }

    /// <summary>
    /// A result of 3 is a draw. When the winning side's id is 0, the text says the computer wins.
    /// The "jij wint" wording is used only when black is the computer.
    /// </summary>
    private string ChessResultText(int result, ChessEnding ending, int white, int black)
    {
        var reason = ending switch
        {
            ChessEnding.Checkmate => "Schaakmat",
            ChessEnding.Stalemate => "Pat, remise",
            ChessEnding.FiftyMoves => "Vijftig zetten zonder slag, remise",
            ChessEnding.Repetition => "Drie keer dezelfde stand, remise",
            ChessEnding.InsufficientMaterial => "Niemand kan nog mat zetten, remise",
            _ => "Partij voorbij"
        };
        if (result == 3) return "♟️ " + reason + ". Goed gespeeld!";
        var winner = result == 1 ? white : black;
        if (winner == 0) return "♟️ " + reason + ": de computer wint. Nog een partij?";
        return "♟️ " + reason + ": " + (black == 0 ? "jij wint" : MiniGamePlayerName(winner) + " wint") + "! +3 ⭐";
    }

    /// <summary>
    /// Keeps local players out of the pieces on every frame the venue exists, even without a game.
    /// While a glide is running, nothing else advances, and the finishing glide plays note 330.
    /// Clients stop here, because the host moves the computer.
    /// </summary>
    private void UpdateLifeSizeChess(float dt)
    {
        if (!HasChessVenue) return;
        for (var slot = 1; slot <= 4; slot++) if (IsLocalPlayerActive(slot)) KeepChessPlayerClear(slot);
        if (_chess == null) return;
        if (_chessHands.Moving)
        {
            if (_chessHands.AdvanceGlides(dt))
            {
                LastNoteHz = 330f;
                NoteHits++;
                TouchChess();
            }
            return;
        }
        if (!LifeSizeChessActive || LanClientActive)
            return;

        ChessCheckPlayersPresent();
        // The presence check can stop the round, so the active flag is read again before touching
        // the held piece.
        if (!LifeSizeChessActive) return;
        ChessKeepPieceOnTheBoard();

        if (!ChessThinking || AnyOverlayOpen)
            return;

        // The computer waits until the 0.7 delay has counted down by dt. BeginComputer then starts
        // the search, and StepComputer runs once per frame until it reports a finished move.
        if (!_chessThinking)
        {
            _chessComputerDelay -= dt;
            if (_chessComputerDelay > 0)
                return;
            _chessThinking = _chess.BeginComputer();
            if (!_chessThinking)
                return;
        }

        if (!_chess.StepComputer())
            return;

        _chessThinking = false;
        var move = _chess.LastMove.Value;
        // For a promoted move, moving is -1, so the glide shows the negated promotion code. The
        // computer's pieces glide from their origin cell over 1.3, slower than the 0.22 used for
        // players.
        var moving = move.Promotion is 0 ? _chess.Cells[move.To] : -1;
        ChessAfterMove(moving, ChessVenuePlan.CellWorld(move.From), 1.3f);
    }

    /// <summary>
    /// Acts only inside a 9-unit square around the origin, on X and Z. A player caught in a piece
    /// is moved to the escape point and loses horizontal speed.
    /// </summary>
    private void KeepChessPlayerClear(int slot)
    {
        var player = LocalPlayer(slot);
        if (MathF.Abs(player.Position.X - ChessVenuePlan.Origin.X) > 9f
            || MathF.Abs(player.Position.Z - ChessVenuePlan.Origin.Z) > 9f
            || player.Flying || GameVenueActorBusy(slot))
            return;
        if (World.ChessPieceEscape(player.Position, Player.HalfW) is not { } escaped) return;
        player.Position = escaped;
        player.Velocity.X = player.Velocity.Z = 0;
        Planetary?.AdoptCompatibilityPose(slot, true);
    }

    private void ChessKeepPieceOnTheBoard()
    {
        // Applies only while the side to move holds a piece or has a promotion pending, and only
        // for a human mover (id 0 is skipped). If that player leaves the board, a pending
        // promotion is confirmed with the current choice; otherwise the piece is put back.
        if (ChessHeldFrom < 0 && !ChessPromotionPending) return;
        var mover = _chess.WhiteTurn ? ChessWhiteId : ChessBlackId;
        if (mover == 0 || !TryMiniGamePose(mover, out var feet, out _, out _) || ChessVenuePlan.AtBoard(feet)) return;
        if (ChessPromotionPending)
        {
            ChessApplyInput(mover, ChessInputKind.ConfirmPromotion, -1, feet);
            return;
        }
        ChessPutBack("Het stuk staat weer op zijn veld. Loop terug naar het bord om verder te spelen.");
    }

    private void ChessCheckPlayersPresent()
    {
        // The check is skipped when white is unset, or when this is not a LAN host and at most one
        // local player exists. A black id of 0 counts as present.
        if (ChessWhiteId == 0 || !LanHostActive && LocalPlayers <= 1) return;
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        var seeWhite = false; var seeBlack = ChessBlackId == 0;
        foreach (var (id, _) in _miniGameParticipantScratch)
        {
            seeWhite |= id == ChessWhiteId;
            seeBlack |= id == ChessBlackId;
        }
        if (seeWhite && seeBlack) return;
        StopLifeSizeChess();
        LastCraft = "Partij gestopt: een speler is vertrokken. Start samen een nieuwe partij.";
        RememberLegacyMiniGameResult("chess", LastCraft);
    }

    public string ChessProgressForLocal(int local)
    {
        if (_chess == null) return "";
        var side = ChessSideOf(MiniGameLocalId(local));
        var role = side switch
        {
            2 => "jij bent zwart",
            1 => "jij bent wit",
            _ => "je kijkt mee"
        };
        // The turn text is chosen in priority order: computer thinking, then the local side to
        // move, then spectators, who get whose turn it is, and finally the waiting opponent.
        var turn = ChessThinking ? "de computer denkt…"
            : ChessLocalToMove(local) ? "jouw beurt"
            : side == 0 ? (_chess.WhiteTurn ? "wit is aan zet" : "zwart is aan zet")
            : "de ander is aan zet";
        if (_chess.InCheck) turn += " · schaak!";
        return "♟️ Levensgroot schaken · " + role + " · " + turn + " · zet " + _chess.FullMoves;
    }

    public string ChessInstructionForLocal(int local)
    {
        if (_chess == null) return "";
        var id = MiniGameLocalId(local);
        if (ChessSideOf(id) == 0) return "Je kijkt deze partij mee · bij de volgende ronde doe je mee.";
        if (ChessPromotionPending && ChessLocalToMove(local))
            return "Promotie: " + ChessGame.PieceName(ChessPromotionPiece) + " · X: ander stuk · klik of Spatie: bevestigen";
        if (ChessHeldBy == id && ChessHeldFrom >= 0)
            return "Loop naar een gouden veld · X of klik: neerzetten · rechtsklik: terugzetten";
        if (ChessLocalToMove(local))
            return "Loop naar je stuk · X of klik: oppakken · lopen doe je gewoon over het bord";
        return ChessThinking ? "De computer denkt na · kijk hoe het stuk over het bord gaat" : "Even wachten op de andere speler";
    }

    private void RefreshChessHint(int local)
    {
        // Sets no hint unless the player stands at the board. A focus below 0 means no cell is in
        // view.
        if (!ChessVenuePlan.AtBoard(LocalPlayer(local).Position)) return;
        var focus = _chessHands.FocusFor(local);
        var id = MiniGameLocalId(local);
        if (!ChessLocalToMove(local))
        {
            InteractHint = ChessThinking ? "De computer denkt…" : ChessSideOf(id) == 0 ? "Je kijkt mee" : "De andere speler is aan zet";
            return;
        }
        if (ChessPromotionPending)
        {
            InteractHint = "Promotie: " + ChessGame.PieceName(ChessPromotionPiece) + " · [X] Ander stuk · Klik: bevestigen";
            return;
        }
        if (focus < 0)
        {
            InteractHint = "Kijk naar een veld op het bord";
            return;
        }
        var square = ChessGame.SquareName(focus);
        if (ChessHeldBy == id && ChessHeldFrom >= 0)
        {
            // While carrying, the origin square offers put-back. A legal target says capture when
            // the cell is occupied; any other square says the piece may not go there.
            InteractHint = focus == ChessHeldFrom ? square + " · [X] Terugzetten"
                : _chess.IsLegal(ChessHeldFrom, focus) ? (_chess.Cells[focus] != 0 ? "[X] Slaan op " : "[X] Neerzetten op ") + square
                : square + " · hier mag dit stuk niet heen";
            return;
        }
        var piece = _chess.Cells[focus];
        var own = piece != 0 && (piece > 0) == _chess.WhiteTurn;
        InteractHint = own && _chess.CanMoveFrom(focus) ? ChessGame.PieceName(piece) + " op " + square + " · [X] Oppakken"
            : own ? ChessGame.PieceName(piece) + " op " + square + " kan nu nergens heen"
            : "Veld " + square + " · kies een van jouw stukken";
    }

    private void ResetNetworkChess()
    {
        StopLifeSizeChess();
        _chessOutgoing.Clear();
        _chessAcks.Clear();
        _chessNextInput = _chessAppliedRound = 0;
        _chessAppliedFen = "";
    }

    /// <summary>
    /// At most 4 inputs wait at once, and queuing stops at int.MaxValue so the counter cannot
    /// overflow. The pre-increment makes the first sequence 1.
    /// </summary>
    private void QueueNetworkChessInput(NetChessInput input)
    {
        if (_chessOutgoing.Count >= 4 || _chessNextInput == int.MaxValue) return;
        _chessOutgoing.Enqueue(input with { Sequence = ++_chessNextInput });
    }

    /// <summary>
    /// Peeks instead of dequeuing, so the same input is sent again until an acknowledgement in
    /// ApplyNetworkChessState removes it.
    /// </summary>
    public NetChessInput? CaptureNetworkChessInput() => LanClientActive && _chessOutgoing.Count > 0
        ? _chessOutgoing.Peek() : null;

    public bool HandleNetworkChessInput(int peer, NetChessInput input)
    {
        // Peers must be in 2..256, and the sequence must exceed the last one recorded for that
        // peer, so resent copies are dropped. The ack is recorded before applying, so rejected
        // inputs are acknowledged too.
        if (!LanHostActive || LanClientActive || peer < 2 || peer > 256
            || input.Sequence <= 0 || input.Sequence <= _chessAcks.GetValueOrDefault(peer)) return false;
        _chessAcks[peer] = input.Sequence;
        var id = MiniGameParticipantId(peer, 1);
        return TryMiniGamePose(id, out var feet, out _, out _) && ChessApplyInput(id, input.Kind, input.Cell, feet);
    }

    public void CaptureChess(NetSnapshot snapshot)
    {
        // Nothing is written on a client, or before any round has run (no game and round id 0).
        if (snapshot == null || LanClientActive || _chess == null && ChessRoundId == 0) return;
        var state = new NetChessState
        {
            RoundId = ChessRoundId, Active = LifeSizeChessActive, Fen = _chess?.ToFen() ?? "", WhiteId = ChessWhiteId,
            BlackId = ChessBlackId, HeldFrom = ChessHeldFrom, HeldBy = ChessHeldBy,
            PromotionFrom = _chessPromotionFrom, PromotionTo = _chessPromotionTo, PromotionIndex = _chessPromotionIndex,
            Winner = _chess?.Winner ?? 0, Ending = _chess?.Ending ?? ChessEnding.None,
            LastMoveFrom = _chess?.LastMove?.From ?? -1, LastMoveTo = _chess?.LastMove?.To ?? -1,
            LastPromotion = _chess?.LastMove?.Promotion ?? 0,
        };
        state.Captured.AddRange(_chessCaptured);
        // The per-peer acks travel in the snapshot so that each client can drop its own confirmed
        // inputs.
        foreach (var (peer, sequence) in _chessAcks) state.Acks.Add(new(peer, sequence));
        snapshot.Chess = state;
    }

    public bool ApplyNetworkChessState(NetChessState state)
    {
        // States from an older round are ignored. Acks for this client's slot remove every queued
        // input up to that sequence.
        if (!LanClientActive || state == null || !state.IsValid() || state.RoundId < _chessAppliedRound) return false;
        foreach (var (peer, sequence) in state.Acks)
            if (peer == LanLocalSlot) while (_chessOutgoing.Count > 0 && _chessOutgoing.Peek().Sequence <= sequence) _chessOutgoing.Dequeue();
        var newRound = state.RoundId != _chessAppliedRound;
        // A new round, or an active state while the local game is idle, clears the local leftovers
        // and announces the players.
        if (state.Active && (newRound || !LifeSizeChessActive))
        {
            EndActiveMiniGames();
            ClearChessPosition();
            LastCraft = "Levensgroot schaken! " + MiniGamePlayerName(state.WhiteId) + " is wit, "
                + (state.BlackId == 0 ? "de computer" : MiniGamePlayerName(state.BlackId)) + " is zwart.";
        }
        // Computed before the flags are overwritten: true when a round was already running locally
        // and this state belongs to the same round.
        var ended = LifeSizeChessActive && !newRound;
        _chessAppliedRound = ChessRoundId = state.RoundId;
        ChessWhiteId = state.WhiteId; ChessBlackId = state.BlackId; LifeSizeChessActive = state.Active;
        if (state.Fen != _chessAppliedFen)
        {
            // The piece that moved is read from the old board at the last move's from cell, so it
            // must be taken before _chess is replaced. The glide is marked as castling when that
            // piece has code 6 and moved two cells. Black's moves glide over 1.3 when the computer
            // plays black.
            var previousPiece = _chess == null || newRound || state.LastMoveFrom < 0 ? 0 : _chess.Cells[state.LastMoveFrom];
            _chess = state.Fen.Length > 0 ? new ChessGame(state.Fen, 0u) : null;
            _chessAppliedFen = state.Fen;
            if (previousPiece != 0 && _chess != null)
            {
                var move = new ChessMove(state.LastMoveFrom, state.LastMoveTo, (sbyte)state.LastPromotion,
                    -1, Math.Abs(previousPiece) == 6 && Math.Abs(state.LastMoveTo - state.LastMoveFrom) == 2, false);
                ChessStartMoveVisuals(previousPiece, move, ChessVenuePlan.CellWorld(move.From),
                    ChessBlackId == 0 && previousPiece < 0 ? 1.3f : 0.22f);
            }
        }
        _chessHands.SetHeld(state.HeldFrom, state.HeldBy);
        _chessPromotionFrom = state.PromotionFrom; _chessPromotionTo = state.PromotionTo; _chessPromotionIndex = state.PromotionIndex;
        _chessCaptured.Clear(); _chessCaptured.AddRange(state.Captured);
        RefreshChessTargets(); TouchChess();
        // A round seen ending here shows the result; a winner of 0 means it was stopped. Stars go
        // to the local owner of the winning id.
        if (ended && !state.Active)
        {
            var text = state.Winner == 0 ? "♟️ De partij is gestopt." : ChessResultText(state.Winner, state.Ending, state.WhiteId, state.BlackId);
            LastCraft = text;
            var winner = state.Winner == 1 ? state.WhiteId : state.Winner == 2 ? state.BlackId : 0;
            if (winner != 0 && OwnsMiniGameParticipant(winner))
            {
                Stars += 3;
                GameWinBurst(true);
            }
            RememberLegacyMiniGameResult("chess", text);
        }
        return true;
    }

    public bool TryChessHeldPiece(out int piece, out Vector3 at, out float yaw)
    {
        piece = 0;
        at = Vector3.Zero; yaw = 0f;
        // The held piece is placed from the holder's pose through BoardHands.CarriedAt. It returns
        // false with zeroed outputs when nothing is held or the holder has no pose.
        if (ChessHeldFrom < 0 || _chess == null || !TryMiniGamePose(ChessHeldBy, out var feet, out _, out var look)) return false;
        piece = _chess.Cells[ChessHeldFrom];
        at = BoardHands.CarriedAt(feet, look, out yaw);
        return true;
    }

    internal bool ChessApplyInputForTests(int id, int cell, Vector3 feet)
        => ChessApplyInput(id, ChessInputKind.Act, cell, feet);

    internal void AdvanceChessForTests(float dt) => UpdateLifeSizeChess(dt);

    internal void QueueChessInputForTests(int cell, ChessInputKind kind)
        => QueueNetworkChessInput(new NetChessInput(0, cell, kind));

    internal void SetChessPositionForTests(string fen)
    {
        // Throws unless a round is active, then swaps in the given position under the current
        // round's argument.
        if (!LifeSizeChessActive) throw new InvalidOperationException("Start eerst een partij.");
        ClearChessPosition();
        _chess = new ChessGame(fen, (uint)(ChessRoundId - 1));
        TouchChess();
    }

    internal void RecoverLivingDistrictLoadPositions()
    {
        // Only for the Parts edition with a part world. Slots are skipped when in vehicles,
        // mounted, not legacy-compatible, flying, swimming, sitting or over water. A recovered
        // player is placed with zero velocity on the ground, and the camera and view bob are
        // reset.
        if (Edition != WorldEdition.Parts || World.PartWorld == null) return;
        for (var slot = 1; slot <= 4; slot++)
        {
            if (!IsLocalPlayerActive(slot) || LegacyPlanetaryVehicle(slot)) continue;
            var actor = Planetary?.Actor(slot);
            if (actor != null && (actor.Mounted || !actor.IsLegacyCompatible)) continue;
            var player = LocalPlayer(slot);
            if (player.Flying || player.Swimming || player.Sitting || Player.TryWaterSurface(World, player.Position, out _)
                || !World.TryFindLivingDistrictLoadRecovery(player.Position, player.BodyHeight, out var at))
                continue;
            player.Position = at;
            player.Velocity = Vector3.Zero;
            player.OnGround = true; player.Gliding = false;
            var camera = LocalCamera(slot);
            camera.Eye = player.Eye;
            WriteThemeParkRideCamera(slot, camera);
            ResetViewBob(slot);
            Planetary?.AdoptCompatibilityAction(slot);
        }
    }

    // ── Huisdieren: rijden en dragen ──────────────────────────────────
    public Entity GetLocalPetMount(int slot = 1)
    {
        // Slot 1 goes through MountedIndex: a negative index means no mount, and the cache is
        // looked up again from Entities when it is empty or the index differs. A mount is returned
        // only while it is tamed and still in Entities.
        if (slot is < 1 or > 4 || !IsLocalPlayerActive(slot)) return null;
        var mount = _localPetMounts[slot];
        if (slot == 1)
        {
            if (MountedIndex < 0) return null;
            if (mount == null || MountedIndex != _primaryPetIndex)
                mount = MountedIndex < Entities.Count ? Entities[MountedIndex] : null;
        }
        return mount is { Tamed: true } && Entities.Contains(mount) ? mount : null;
    }

    public bool IsLocalPetMounted(int slot = 1) => GetLocalPetMount(slot) != null;

    // Geen twee ruiters op één dier.
    private bool PetOccupied(Entity entity, int exceptSlot = 0)
    {
        // exceptSlot lets a slot test an animal without counting itself; the default of 0 checks
        // all four slots.
        for (var slot = 1; slot <= 4; slot++)
            if (slot != exceptSlot && GetLocalPetMount(slot) == entity) return true;
        return false;
    }

    private void BindLocalPetMount(int slot, Entity entity)
    {
        // The return position is stored before binding. Slot 1 also stores the same index in
        // MountedIndex and _primaryPetIndex, so GetLocalPetMount keeps its cached entity.
        _petMountReturnPositions[slot] = PlayerByIndex(slot).Position;
        _localPetMounts[slot] = entity;
        if (slot == 1) MountedIndex = _primaryPetIndex = Entities.IndexOf(entity);
        var player = PlayerByIndex(slot);
        player.ClearSeatedPose();
        player.Flying = player.Swimming = false;
        LastCraft = $"🐾 Op je {entity.Model.Name}! Vooruit/achteruit: rijden · {SplitControls.InteractKeyFor(slot)}: afstappen";
        SparkleBurst(entity.Pos + new Vector3(0, 1.4f, 0));
    }
}
