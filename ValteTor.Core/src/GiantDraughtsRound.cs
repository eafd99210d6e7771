/*
 * Turns the draughts game into a walked one: a tap reads the square under the player's feet, first
 * to pick up one of their own stones that has a legal move and then to drop it on a target square
 * through Game.TryPlay. After every move, whether human or computer, AfterMove copies the board,
 * sets Turn and finishes the round once there is a winner. When the computer is to move, Advance
 * waits a short delay, lets it play, and compares the board before and after to find which stone
 * moved and how many were taken. Pieces then draws the board from Game.Cells, leaving out the held
 * stone and the stone in flight and drawing each of them separately.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace ValteTor.Core
{
    /// <summary>
    /// The giant draughts board, played for real.
    /// <para>
    /// The move is made by walking rather than by typing, because that is
    /// the point of a giant one. You stand on a square, <b>pick it up</b>,
    /// carry it to a gold one and put it down.
    /// </para>
    /// </summary>
    public sealed class GiantDraughtsRound : GardenRound
    {
        /// <summary>
        /// What surrounds the board: the squares, a border of tiles at either
        /// end, the lawn, a start post, parasols at the corners and a planter
        /// at each side.
        /// </summary>
        public static void Scenery(GardenPartList parts)
        {
            Board.EmitSquares(parts, 1, 0xC0);
            // The two strips run from x -11 to 11 and over z 10 to 15 and -15 to -10, matching the
            // venue's 22 by 30 floor (halfX 11, halfZ 15).
            parts.Tiles(-11, 10, 22, 5, 0xC2);
            parts.Tiles(-11, -15, 22, 5, 0xC2);
            parts.Lawn(0x1C);
            parts.StartPost(4.0f, 13f, 0xC0);
            parts.Part("60474", 1, 4.0f, 3.4f, 13.2f, 0, MathF.PI / 2, 0);
            /// Parasols sit at the board's corners.
            parts.Parasol(-10.5f, 12.5f, 1);
            parts.Parasol(10.5f, 12.5f, 1);
            parts.Parasol(-10.5f, -12.5f, 1);
            parts.Parasol(10.5f, -12.5f, 1);
            parts.Planter(-10.5f, 0, 0xDE);
            parts.Planter(10.5f, 0, 0xDE);
        }

        /// <summary>
        /// Every loop below walks cells 0 to 99, so Game.Cells must hold at least this many
        /// entries.
        /// </summary>
        const int CellCount = 100;

        public DraughtsGame Game { get; } = new();
        float _computerDelay;
        Vector2 _moveFrom;
        Vector2 _moveTo;
        sbyte _movePiece;
        /// <summary>
        /// Index of the held stone's cell, or -1 when nothing is held; the stone stays in
        /// Game.Cells until TryPlay succeeds, and Pieces only hides it.
        /// </summary>
        int _carried = -1;
        int _moveCell = -1;
        /// <summary>
        /// Runs from 0 to 1 over 0.7 seconds; starting at 1 means no stone is in flight.
        /// </summary>
        float _moveT = 1;
        /// <summary>
        /// A copy of Game.Cells that only RefreshCells updates, so BoardCells shows the board as it
        /// stood after the last move.
        /// </summary>
        int[] _cells = new int[CellCount];

        public GiantDraughtsRound(GardenVenue venue, int seed)
            : base(venue, seed)
        {
            RefreshCells();
        }

        public override GardenActionStyle Style => GardenActionStyle.Tap;
        /// <summary>
        /// While a stone is in flight, Advance lets the computer wait and BoardTargets returns
        /// nothing.
        /// </summary>
        protected override bool Busy => _moveT < 1f;
        int SideSign(int side) => side == 0 ? 1 : -1;
        /// <summary>
        /// White stones are positive for side 0 and black stones negative for side 1; an empty cell
        /// has sign 0 and matches neither side.
        /// </summary>
        bool IsOwn(int cell, int side) => Math.Sign(Game.Cells[cell]) == SideSign(side);
        void RefreshCells()
        {
            for (var cell = 0; cell < CellCount; cell++)
                _cells[cell] = Game.Cells[cell];
        }
        public override int[] BoardCells => _cells;
        public override int BoardSelected => _carried;
        public override int[] BoardTargets
        {
            get
            {
                if (Finished || Busy || ComputerThinking) return Array.Empty<int>();
                // With nothing held, the targets are every square a legal move starts from; once a
                // stone is held, they are the squares it may land on.
                if (_carried < 0)
                    return Game.LegalMoves.Select(move => move.From).Distinct().ToArray();
                return Game.LegalMoves.Where(move => move.From == _carried)
                    .Select(move => move.To).Distinct().ToArray();
            }
        }

        protected override void Tap(int side, Vector3 feet, Vector2 aim)
        {
            var cell = Board.CellAt(feet.X, feet.Z);
            if (cell < 0)
            {
                Say("Loop eerst het bord op: je speelt op de velden zelf.", 3.5f);
                return;
            }
            if (_carried < 0)
            {
                /// You may only take up your own men, and only one that has
                /// somewhere to go.
                if (Game.Cells[cell] == 0 || !IsOwn(cell, side))
                {
                    Say(side == 0 ? "Op dit veld staat geen witte steen van jou."
                                  : "Op dit veld staat geen zwarte steen van jou.", 3.5f);
                    return;
                }
                // A stone that is your own can still be refused when no legal move starts from it,
                // for example when another stone must capture.
                if (!Game.LegalMoves.Any(move => move.From == cell))
                {
                    var forced = Game.LegalMoves.Any(move => move.Captured.Count > 0);
                    Say(forced ? "Slaan is verplicht: kies een steen met een gele stip."
                               : "Deze steen kan nu niet zetten: kies een steen met een gele stip.", 3.5f);
                    return;
                }
                _carried = cell;
                Touch();
                return;
            }
            /// Back onto the square it came from cancels the pick-up.
            if (cell == _carried)
            {
                _carried = -1;
                Say("Steen teruggezet. Kies opnieuw.", 3.5f);
                return;
            }
            // When TryPlay refuses, _carried is left as it was, so the player keeps holding the
            // stone and can try another square.
            if (!Game.TryPlay(_carried, cell))
            {
                Say("Daar mag deze steen niet heen. Zet hem op een geel veld, of op zijn eigen veld om te wisselen.", 3.5f);
                return;
            }
            _carried = -1;
            AfterMove();
        }

        void AfterMove()
        {
            RefreshCells();
            Touch();
            // Turn is read back from the game, not toggled, so a move the game treats as not
            // passing the turn keeps the same side.
            Turn = Game.WhiteTurn ? 0 : 1;
            if (Game.Winner != 0)
            {
                Finish(Game.Winner);
                return;
            }
            if (ComputerThinking)
                _computerDelay = 0.7f;
        }

        protected override void Advance(float dt)
        {
            // For example, a dt of 0.35 moves _moveT from 0 to 0.5, the top of the arc.
            _moveT = MathF.Min(1f, _moveT + dt / 0.7f);
            if (Busy || Finished)
                return;
            if (!ComputerThinking)
                return;
            _computerDelay -= dt;
            if (_computerDelay > 0f)
                return;
            // Snapshot the board so the computer's move can be worked out afterwards from what
            // changed.
            var before = new sbyte[CellCount];
            for (var cell = 0; cell < CellCount; cell++)
                before[cell] = Game.Cells[cell];
            if (!Game.PlayComputer())
                return;
            int from = -1, to = -1, captured = 0;
            // The computer plays black: a black cell that empties is the start, an empty cell that
            // turns black is the landing, and every white cell that empties is a capture. If
            // either end is not found, no arc is shown, but AfterMove still runs.
            for (var cell = 0; cell < CellCount; cell++)
            {
                int was = before[cell];
                int now = Game.Cells[cell];
                if (was == now)
                    continue;
                if (was < 0 && now == 0)
                    from = cell;
                else if (was == 0 && now < 0)
                    to = cell;
                else if (was > 0 && now == 0)
                    captured++;
            }
            if (from >= 0 && to >= 0)
            {
                _moveFrom = Board.Centre(from);
                _moveTo = Board.Centre(to);
                _moveCell = to;
                _moveT = 0f;
                // Read after the move, so a stone crowned on landing flies as a king.
                _movePiece = Game.Cells[to];
            }
            if (captured > 0)
                Say(captured == 1 ? "De computer slaat een steen van je!" : $"De computer slaat {captured} stenen!", 3.5f);
            AfterMove();
        }

        public override string Score
        {
            get
            {
                int white = 0, black = 0;
                for (int i = 0; i < CellCount; i++)
                {
                    if (Game.Cells[i] > 0) white++;
                    else if (Game.Cells[i] < 0) black++;
                }
                // Counts stones of each colour still on the board, kings and men alike.
                return $"{SideName(0)} {white} wit · {SideName(1).ToLowerInvariant()} {black} zwart";
            }
        }

        public override string Hint(int side, bool touch)
        {
            if (Finished)
                return ResultText;
            if (side != Turn)
            {
                return SecondHuman ? "Je medespeler is aan zet."
                                   : "De computer denkt na…";
            }
            var press = touch ? "de knop Oppakken" : "Spatie of de muisknop";
            if (_carried >= 0)
                return $"Loop met de steen naar een geel veld en druk {press} om hem neer te zetten.";
            var forced = Game.LegalMoves.Any(move => move.Captured.Count > 0);
            return $"Ga op een steen met een gele stip staan en druk {press} om hem op te tillen."
                + (forced ? " Slaan is verplicht!" : "");
        }

        public override string ActionLabel(int side) => _carried < 0 ? "Pak op" : "Zet neer";

        /// <summary>
        /// Winner 1 is white, 2 is black and 3 is a draw.
        /// </summary>
        public override string ResultText => Winner switch
        {
            1 => SecondHuman ? "Speler 1 wint met wit!" : "Gewonnen! Je hebt de computer verslagen.",
            2 => SecondHuman ? "Speler 2 wint met zwart!" : "De computer wint deze partij.",
            3 => "Remise: niemand kan nog winnen.",
            _ => "",
        };

        /// A man is two plates and a round top; a king gets one plate more
        /// and a gold top.
        void Stone(GardenPartList parts, float x, float y, float z, int piece)
        {
            int colour = piece > 0 ? 1 : 26;
            // Each layer sits 0.2 higher than the last, so a man's round top is at 0.4 and a
            // king's at 0.8.
            parts.Part("60474", colour, x, y, z, 0, 0, 0);
            parts.Part("60474", colour, x, y + 0.2f, z, 0, 0, 0);
            parts.Part("4032a", colour, x, y + 0.4f, z, 0, 0, 0);
            if (Math.Abs(piece) == 2)
            {
                parts.Part("60474", colour, x, y + 0.6f, z, 0, 0, 0);
                parts.Part("4032a", 24, x, y + 0.8f, z, 0, 0, 0);
            }
        }

        public override void Pieces(GardenPartList parts)
        {
            // Idle hides the markers; otherwise they are the same squares BoardTargets reports.
            var targets = Idle ? Array.Empty<int>() : BoardTargets;
            for (int cell = 0; cell < CellCount; cell++)
            {
                var piece = Game.Cells[cell];
                var at = Board.Centre(cell);
                // The held stone and the landing square of a move still in flight are drawn
                // separately below, so they are skipped here.
                bool moving = cell == _carried || (cell == _moveCell && _moveT < 1f);
                if (!moving && piece != 0)
                    Stone(parts, at.X, 0f, at.Y, piece);
                if (Array.IndexOf(targets, cell) >= 0)
                {
                    // Landing markers lie flat on the ground; pick-up markers sit at 0.6, just
                    // above the top of a man.
                    parts.Part("4032a", 24, at.X, _carried >= 0 ? 0 : 0.6f, at.Y, 0, 0, 0);
                }
            }
            if (_moveT < 1f && _moveCell >= 0)
            {
                /// Carried across in an arc rather than slid.
                var spot = Vector2.Lerp(_moveFrom, _moveTo, _moveT);
                // The height follows a sine curve, 0 at both ends and 1.2 halfway.
                Stone(parts, spot.X, MathF.Sin(_moveT * MathF.PI) * 1.2f,
                    spot.Y, _movePiece);
            }
            if (_carried >= 0 && !Finished)
            {
                /// The carried stone is held a little way ahead of him, not
                /// under him.
                var ahead = new Vector2(FeetLocal.X, FeetLocal.Z) + AimDirection * 1.15f;
                // The stone is drawn from its old square, since Game.Cells has not changed until
                // it is put down.
                Stone(parts, ahead.X, 0.75f, ahead.Y, Game.Cells[_carried]);
            }
            if (ShowAim)
                Board.EmitCellCorners(parts, Board.CellAt(FeetLocal.X, FeetLocal.Z), 24, 0f);
        }

        public override void Spots(List<Vector3> spots)
        {
            // Only the player's feet count as a spot, turned from local floor coordinates into
            // world space.
            spots.Add(Venue.ToWorld(new Vector3(FeetLocal.X, 0, FeetLocal.Z)));
        }

        /// <summary>
        /// All conversions between squares and local floor positions here go through this board's
        /// CellAt and Centre.
        /// </summary>
        public static readonly GroundBoard Board = new(10, 10, 2f, 0, 0);
    }
}
