/*
 * Runs a board game against the computer (draughts or four in a row) at one of two fixed tables.
 * StartBoardGame checks where the player stands and whether they are on foot. It then stores a
 * return spot and camera, creates a fresh game and pins the player beside the table.
 * HandleBoardGameFrame runs each frame while a game is active: it moves a cursor, turns confirm
 * presses into SelectBoardGameCell calls and counts down the computer's reply. StopBoardGame puts
 * the player and camera back. Most changes then call TouchBoardGame, which bumps a revision number
 * and sets the dirty flags.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Empty when no game runs. Once a winner is set it shows the restart and leave keys; otherwise
    /// it shows the controls for the active kind.
    /// </summary>
    public string BoardGameInstruction => BoardGameActive
        ? BoardGameWinner != 0
            ? "Spatie: opnieuw · X: van tafel · F1/Tab: menu"
            : _boardGameKind == BoardGameKind.Draughts
                ? "WASD/pijlen: veld kiezen · Spatie of klik: steen, dan gemarkeerd eindveld · slaan is verplicht · X: stoppen"
                : "A/D of ←/→: kolom kiezen · Spatie of klik: schijf laten vallen · vier op een rij wint · X: stoppen"
        : "";

    public Vector3 BoardGameOrigin(BoardGameKind kind)
        => BoardGameVenuePlan.Origin(kind);

    public Vector3 BoardGameStation(BoardGameKind kind)
        => BoardGameVenuePlan.Station(kind);

    public bool AtBoardGameTable(BoardGameKind kind, Vector3 feet)
    {
        // The feet must be within 0.65 of height 41.3 and within BoardGameTableReach of the table
        // origin on the ground plane. Squared lengths are compared, so no square root is needed.
        // The negated <= test also rejects a NaN height.
        if (!ValidBoardKind(kind) || !(MathF.Abs(feet.Y - 41.3f) <= 0.65f)) return false;
        Vector3 d = feet - BoardGameOrigin(kind);
        return d.X * d.X + d.Z * d.Z <= BoardGameTableReach * BoardGameTableReach;
    }

    /// <summary>
    /// Only these two kinds are playable. BoardId and BoardName treat every kind other than
    /// Draughts as four in a row, so callers check ValidBoardKind first.
    /// </summary>
    static bool ValidBoardKind(BoardGameKind kind) =>
        kind is BoardGameKind.Draughts or BoardGameKind.FourInRow;

    static string BoardId(BoardGameKind kind) =>
        kind == BoardGameKind.Draughts ? "draughts" : "four-in-row";

    static string BoardName(BoardGameKind kind) =>
        kind == BoardGameKind.Draughts ? "Dammen" : "Vier op een rij";

    /// <summary>
    /// Puts a guidance arrow on the table's station instead of moving the player. It returns false
    /// when play is not allowed, when another mini game runs, or when ChoosePointOfInterest
    /// refuses.
    /// </summary>
    public bool FollowBoardGameVenue(BoardGameKind kind)
    {
        if (!ValidBoardKind(kind) || !CanStartBoardGame)
        {
            LastCraft = BoardGameSoloReason;
            return false;
        }

        // The sticky arrow moves as one thing: first to the terrace, then to
        // the real table.  We never teleport to the station, so anyone still
        // in a ride/vehicle must step out exactly as at every other game venue.
        if (AnyMiniGameActive)
        {
            LastCraft = "Stop eerst je huidige spel. Loop daarna naar de speeltafel.";             return false;
        }
        // If the point of interest cannot be chosen, this returns false and leaves LastCraft as it
        // was.
        if (!ChoosePointOfInterest(new PointOfInterest(
            BoardName(kind) + " · speeltafel", BoardGameStation(kind), PoiKind.Nature)))
        {
            return false;
        }
        LastCraft = "Volg de pijl naar " + BoardName(kind) + ". " +
                    "Druk bij de echte speeltafel op X om tegen de computer te spelen.";         GamesDirty = true;
        return true;
    }

    /// <summary>
    /// Also serves as restart: HandleBoardGameFrame calls it with the active kind once a game has
    /// ended. In that case the vehicle checks are skipped and the stored return spot is reused.
    /// </summary>
    public bool StartBoardGame(BoardGameKind kind)
    {
        if (!ValidBoardKind(kind) || !CanStartBoardGame)
        {
            LastCraft = BoardGameSoloReason;
            return false;
        }

        var planetary = Planetary;
        // Planetary actor 1 must be legacy compatible and not mounted. Otherwise the player has to
        // step off first.
        if (planetary is not null && (!planetary.Actor(1).IsLegacyCompatible ||
            planetary.Actor(1).Mounted))
        {
            LastCraft = "Stap eerst uit en ga bij de speeltafel op de grond staan.";
            return false;
        }
        // These checks apply only before a game starts. A restart goes ahead even though the
        // player is held at the table.
        if (!BoardGameActive && (InAnyVehicle || InTownVehicle || OnTownRide ||
            IsThemeParkRider(1) || IsBrickSkiing(1) ||
            IsLocalPetMounted(1) ||
            IsLocalPlayerSeated(1) ||
            Player.Flying || Player.Swimming))
        {
            LastCraft = "Stap eerst uit en ga bij de speeltafel op de grond staan.";
            return false;
        }

        // On restart, the spot and camera saved at the first start are kept. This stops the fixed
        // board camera from becoming the camera restored on leaving.
        Vector3 returnPos = BoardGameActive ? _boardReturn : Player.Position;
        Camera returnView = BoardGameActive ? _boardReturnCamera : Camera;
        // True ownership must be between the human and the seats, not a sign
        // by the terrace: starting far away would both steal the table and
        // warp the body toward it.
        if (!AtBoardGameTable(kind, returnPos))
        {
            LastCraft = "Loop naar de speeltafel en druk daar op X. Het spelmenu wijst je de weg.";
            return false;
        }
        // The free floor found here is both where the player stands during the game and where
        // StopBoardGame first tries to return them.
        if (!TryMiniGameFloorNear(returnPos.X, returnPos.Z, returnPos.Y, out Vector3 start))
        {
            LastCraft = "Ga op een vrije vloer naast de tafel staan en probeer opnieuw.";
            return false;
        }

        // Other mini games end before the board state is overwritten, so two games never share the
        // player.
        EndActiveMiniGames();
        _boardReturn = start;
        _boardReturnCamera = returnView;
        _boardGameKind = kind;
        // Only the chosen kind gets a new game object; the other kind's game object is left
        // untouched.
        if (kind == BoardGameKind.Draughts) _draughts = new DraughtsGame();
        else _fourInRow = new FourInRowGame();
        BoardGameSelection = -1;
        // For four in a row the cursor starts on column 3, the middle of the columns 0 to 6 that
        // SelectBoardGameCell accepts. For draughts it starts on the start cell of the new game's
        // first legal move.
        BoardGameCursor = kind == BoardGameKind.FourInRow
            ? 3
            : Draughts.LegalMoves[0].From;
        // Clears the timers and look offsets. Resetting _boardRewarded lets the new game pay its
        // stars again.
        _boardComputerDelay = _boardRepeat = _boardYaw = _boardPitch = 0;
        _boardMoveX = _boardMoveY = 0;
        _boardConfirmHeld = _boardRewarded = false;
        Player.Position = start;
        Player.Velocity = Vector3.Zero;
        Player.Flying = Player.Swimming = Player.Crouching = false;
        Player.ClearSeatedPose();
        Player.OnGround = true;
        // Targets are computed before the revision bump so readers see them. PoseBoardGameCamera
        // also pins the player at _boardReturn.
        RefreshBoardTargets();
        TouchBoardGame();
        PoseBoardGameCamera();
        LastCraft = BoardGameProgress + " · " + BoardGameInstruction;
        return true;
    }

    public void StopBoardGame()
    {
        // The station is read before _boardGameKind is cleared, because BoardGameStation needs the
        // kind.
        if (!BoardGameActive) return;
        Vector3 table = BoardGameStation(_boardGameKind);
        _boardGameKind = BoardGameKind.None;
        _boardComputerDelay = 0;
        BoardGameSelection = -1;
        _boardTargets = Array.Empty<int>();
        // Fallback order: a free floor near the return spot, then near the table station. If both
        // fail, the station itself is used, raised 0.003.
        if (!TryMiniGameFloorNear(
                _boardReturn.X, _boardReturn.Z, _boardReturn.Y, out Vector3 restored) &&
            !TryMiniGameFloorNear(table.X, table.Z, table.Y, out restored))
        {
            restored = table + Vector3.UnitY * 0.003f;
        }
        Player.ClearSeatedPose();
        Player.Air.Reset();
        Player.Position = restored;
        Player.Velocity = Vector3.Zero;
        Player.Swimming = Player.Crouching = Player.Flying = false;
        Player.OnGround = true;
        // Restores the camera saved at start and moves its eye to the player's current eye.
        Camera = _boardReturnCamera;
        Camera.Eye = Player.Eye;
        Target = default;
        Planetary?.AdoptCompatibilityPose(1, true);
        TouchBoardGame();
        LastCraft = "Je bent van tafel. Je kunt weer door de LEGO-stad lopen.";
    }

    public bool SelectBoardGameCell(int index)
    {
        // Ignored unless it is the human's turn and no overlay is open.
        if (!BoardGameActive || !BoardGameHumanTurn || AnyOverlayOpen) return false;
        // In four in a row the index is a column from 0 to 6. Drop returns false when the column
        // is full, and the turn stays with the human.
        if (_boardGameKind == BoardGameKind.FourInRow)
        {
            if (index is < 0 or > 6) return false;
            BoardGameCursor = index;
            if (!FourInRow.Drop(index))
            {
                LastCraft = "Deze kolom is vol. Kies een andere kolom.";
                TouchBoardGame(); return false;
            }
        }
        else
        {
            // In draughts, -1 clears the selection, and 0 to 99 addresses a board cell.
            if (index == -1) { BoardGameSelection = -1; RefreshBoardTargets(); TouchBoardGame(); return true; }
            if (index is < 0 or > 99) return false;
            BoardGameCursor = index;
            // Example: with cell 31 selected, clicking 42 tries the move from 31 to 42. If there
            // is no selection or the move fails, 42 becomes the new selection when its value is
            // positive and some legal move starts there. Otherwise an error message is shown.
            if (BoardGameSelection < 0 || !Draughts.TryPlay(BoardGameSelection, index))
            {
                if (Draughts.Cells[index] > 0 &&
                    Draughts.LegalMoves.Any(m => m.From == index))
                {
                    BoardGameSelection = index;
                    RefreshBoardTargets();
                    TouchBoardGame();
                    return true;
                }
                LastCraft = "Kies een speelbare witte steen en daarna een gemarkeerd eindveld. " +
                            "Een verplichte slag gaat voor.";
                TouchBoardGame(); return false;
            }
        }
        // After a successful move the computer waits 0.55 s before replying. HandleBoardGameFrame
        // counts this delay down.
        BoardGameSelection = -1;
        _boardComputerDelay = 0.55f;
        RefreshBoardTargets();
        FinishBoardTurn();
        return true;
    }

    /// <summary>
    /// Pays 3 stars and a fanfare only once per game when player 1 has won. _boardRewarded blocks
    /// repeat payouts on later calls.
    /// </summary>
    void FinishBoardTurn()
    {
        if (BoardGameWinner == 1 && !_boardRewarded)
        {
            _boardRewarded = true;
            Stars += 3;
            FanfareEvents++;
        }
        TouchBoardGame();
        LastCraft = BoardGameProgress;
    }

    void RefreshBoardTargets()
    {
        // Empty when it is not the human's turn. In draughts with no selection it holds the
        // distinct start cells of legal moves; with a selection it holds that piece's end cells.
        // In four in a row it holds the columns whose cell at index c is still 0.
        _boardTargets = !BoardGameHumanTurn
            ? Array.Empty<int>()
            : _boardGameKind == BoardGameKind.Draughts
                ? Draughts.LegalMoves
                    .Where(m => BoardGameSelection < 0 || m.From == BoardGameSelection)
                    .Select(m => BoardGameSelection < 0 ? m.From : m.To)
                    .Distinct().ToArray()
                : Enumerable.Range(0, FourInRowGame.Columns)
                    .Where(c => FourInRow.Cells[c] == 0).ToArray();
    }

    void TouchBoardGame()
    {
        // Wraps from int.MaxValue to 1 instead of overflowing, so the revision stays positive.
        BoardGameRevision = BoardGameRevision == int.MaxValue
            ? 1 : BoardGameRevision + 1;
        GamesDirty = PauseDirty = true;
    }

    bool HandleBoardGameFrame(FrameInput input, float dt)
    {
        // Returns true whenever a game was active, so the caller's normal frame handling is
        // skipped.
        if (!BoardGameActive) return false;
        if (!CanStartBoardGame)
        {
            StopBoardGame();
            LastCraft = BoardGameSoloReason;
            return true;
        }
        if (input.ToggleGames) ToggleGames();
        if (input.TogglePause) { PauseOpen = !PauseOpen; PauseDirty = true; }
        if (input.ToggleMusic) MusicEnabled = !MusicEnabled;
        // Mount or warp-home input leaves the table instead of acting normally.
        if (input.MountToggle || input.WarpHome)
        {
            StopBoardGame();
            return true;
        }

        bool confirm = input.Jump || input.Break;
        // While an overlay is open or dt is unusable, only the confirm state is recorded. A key
        // held through the overlay then does not count as a fresh press.
        if (AnyOverlayOpen || !float.IsFinite(dt) || dt <= 0)
        {
            _boardConfirmHeld = confirm;
            return true;
        }
        // dt is capped at 0.1 s, so one long frame takes at most 0.1 from the computer delay and
        // the repeat timer.
        dt = MathF.Min(dt, 0.1f);
        // Look input only nudges the fixed board view, within ±0.5 yaw and ±0.35 pitch.
        _boardYaw = Math.Clamp(_boardYaw + input.LookYaw, -0.5f, 0.5f);
        _boardPitch = Math.Clamp(_boardPitch + input.LookPitch, -0.35f, 0.35f);
        PoseBoardGameCamera();

        if (BoardGameThinking)
        {
            _boardComputerDelay -= dt;
            if (_boardComputerDelay <= 0)
            {
                if (_boardGameKind == BoardGameKind.Draughts) Draughts.PlayComputer();
                else FourInRow.PlayComputer();
                RefreshBoardTargets();
                FinishBoardTurn();
            }
        }
        else if (BoardGameHumanTurn)
        {
            // Stick input counts past 0.3. Forward gives a negative row step, and only in
            // draughts, because four in a row has one cursor row.
            int sideways = MathF.Abs(input.MoveS) > 0.3f ? Math.Sign(input.MoveS) : 0;
            int depth = _boardGameKind == BoardGameKind.Draughts &&
                        MathF.Abs(input.MoveF) > 0.3f
                ? -Math.Sign(input.MoveF) : 0;
            _boardRepeat -= dt;
            // A new direction moves at once; a held direction repeats every 0.15 s. Example:
            // holding right from column 3 moves to 4 at once, then to 5 after 0.15 s.
            if ((sideways != 0 || depth != 0) &&
                (sideways != _boardMoveX || depth != _boardMoveY || _boardRepeat <= 0))
            {
                int width = _boardGameKind == BoardGameKind.Draughts
                    ? DraughtsGame.Size : FourInRowGame.Columns;
                int row = BoardGameCursor / width;
                int col = BoardGameCursor % width;
                // The row is clamped to 0 to 9 for draughts and to 0 for four in a row, and the
                // column to the board width. Example on draughts: cursor 47 (row 4, col 7) moved
                // right becomes 48; at col 9 it stays at 49.
                BoardGameCursor = Math.Clamp(row + depth,
                    0, _boardGameKind == BoardGameKind.Draughts ? 9 : 0) *
                    width + Math.Clamp(col + sideways, 0, width - 1);
                _boardRepeat = 0.15f;
                TouchBoardGame();
            }
            _boardMoveX = sideways; _boardMoveY = depth;

            // Confirm acts only on the press edge. Break picks the cell under the aim ray; Jump
            // uses the cursor.
            if (confirm && !_boardConfirmHeld)
            {
                int cell = input.Break ? BoardCellAtAim() : BoardGameCursor;
                if (cell >= 0) SelectBoardGameCell(cell);
            }
        }
        else if (confirm && !_boardConfirmHeld)
        {
            StartBoardGame(_boardGameKind);
        }

        _boardConfirmHeld = confirm;
        InteractHint = BoardGameProgress + "\n" + BoardGameInstruction;
        ControlsHint = BoardGameInstruction;
        UpdateArcadeStreetScene(dt);
        return true;
    }


    /// <summary>
    /// The eye sits at a fixed offset from the table origin and the pitch aims at a target above
    /// it. Example for draughts: eye at origin+(0,4.3,3.4) and target at origin+(0,1.05,0) give
    /// toward=(0,-3.25,-3.4) and a pitch of atan2(-3.25,3.4) ≈ -0.763 rad. For four in a row the
    /// pitch is atan2(-1.4,3.4) ≈ -0.391 before the player's offset is added.
    /// </summary>
    void PoseBoardGameCamera()
    {
        if (!BoardGameActive) return;
        Vector3 origin = BoardGameOrigin(_boardGameKind);
        Vector3 view = origin + new Vector3(
            0, _boardGameKind == BoardGameKind.Draughts ? 4.3f : 3.4f,
            3.4f);
        Vector3 target = origin + Vector3.UnitY *
            (1.05f + (_boardGameKind == BoardGameKind.Draughts ? 0 : 0.95f));
        Camera.Eye = view;
        Vector3 toward = target - view;
        Camera.UseExplicitBasis = false;
        Camera.Roll = 0;
        Camera.Yaw = MathF.PI + _boardYaw;
        Camera.Pitch = MathF.Atan2(toward.Y, MathF.Sqrt(
            toward.X * toward.X + toward.Z * toward.Z)) + _boardPitch;
        // A player actor has a small physical body.  Pose this local actor
        // lower than the camera, while retaining the same supported stand.
        Player.Position = _boardReturn;
        Player.Velocity = Vector3.Zero;
        Target = default;
        Planetary?.AdoptCompatibilityPose(1, true);
    }

    /// <summary>
    /// Intersects the camera ray with the board plane: for draughts, the horizontal plane y=42.35;
    /// for four in a row, the vertical plane z=origin.Z-0.25. It returns -1 when there is no hit
    /// within 12 units.
    /// </summary>
    int BoardCellAtAim()
    {
        Vector3 origin = BoardGameOrigin(_boardGameKind);
        Vector3 eye = Camera.Eye;
        Vector3 dir = Camera.Forward;
        float distance = _boardGameKind == BoardGameKind.Draughts
            ? 42.35f - eye.Y
            : origin.Z - 0.25f - eye.Z;
        float alongNormal = _boardGameKind == BoardGameKind.Draughts ? dir.Y : dir.Z;
        // A ray almost parallel to the plane has no usable hit.
        if (MathF.Abs(alongNormal) < 0.0001f) return -1;
        float hit = distance / alongNormal;
        if (hit < 0 || hit > 12) return -1;
        Vector3 point = eye + dir * hit;
        int width = _boardGameKind == BoardGameKind.Draughts ? DraughtsGame.Size : FourInRowGame.Columns;
        // Cells are 0.32 wide. Columns count toward -X from the board's centre line, offset by
        // half the width.
        int x = (int)MathF.Floor((origin.X - point.X) / 0.32f + width * 0.5f);
        if (x < 0 || x >= width) return -1;
        // Four in a row uses only the column. The hit must lie between 1.05 and 2.97 above the
        // origin.
        if (_boardGameKind == BoardGameKind.FourInRow)
            return point.Y >= origin.Y + 1.05f &&
                   point.Y <= origin.Y + 1.05f + 1.92f
                ? x : -1;
        // Example: a hit 0.4 beyond origin.Z gives floor(1.25+5)=6, so row 6.
        int z = (int)MathF.Floor((point.Z - origin.Z) / 0.32f + 5);
        return z < 0 || z >= DraughtsGame.Size ? -1 : z * DraughtsGame.Size + x;
    }

    /// <summary>Use the real table: near it, X starts a game against the computer.</summary>
    bool TryStartBoardGameStation(FrameInput input)
    {
        // A press of the mount key (X) near a table starts that table's game. It returns true even
        // if StartBoardGame refuses, which then leaves its reason in LastCraft. With a vehicle in
        // reach it returns false and leaves the press unhandled.
        if (!input.MountToggle || !HasBoardGameVenues || AnyMiniGameActive ||
            AnyOverlayOpen || GameVenueActorBusy(CurrentLocalUiSlot)) return false;
        foreach (BoardGameKind kind in BoardKinds)
        {
            if (!AtBoardGameTable(kind, Player.Position)) continue;
            if (VehicleInGameVenueReach()) return false;
            StartBoardGame(kind);
            return true;
        }
        return false;
    }

    void RefreshBoardGameHint()
    {
        // Shows the hint for the first table in reach only, and never while a vehicle is within
        // venue reach.
        if (!HasBoardGameVenues || AnyMiniGameActive || AnyOverlayOpen ||
            GameVenueActorBusy(CurrentLocalUiSlot)) return;
        if (VehicleInGameVenueReach()) return;
        foreach (BoardGameKind kind in BoardKinds)
        {
            if (!AtBoardGameTable(kind, Player.Position)) continue;
            InteractHint = BoardName(kind) +
                           " · [X] Tegen de computer spelen · F1: regels";
            return;
        }
    }

    void AppendBoardGamePointsOfInterest(List<PointOfInterest> list)
    {
        // Adds both table stations as mini-game points of interest when the venues exist.
        if (!HasBoardGameVenues) return;
        list.Add(new PointOfInterest("Dammen · speeltafel",
            BoardGameStation(BoardGameKind.Draughts), PoiKind.MiniGame));
        list.Add(new PointOfInterest("Vier op een rij · speeltafel",
            BoardGameStation(BoardGameKind.FourInRow), PoiKind.MiniGame));
    }


}
