/*
 * Keeps a full chess position on a 64-cell board and plays it forward. A FEN string is parsed and
 * checked. Legal moves are generated by making each candidate and testing the mover's king. A
 * committed move updates the clocks, the repetition counts and the result. Make and Unmake are a
 * reversible pair that the legality test, Perft and the search all rely on, so every change Make
 * writes must be undone exactly by Unmake. The computer chooses a move with a node-budgeted
 * alpha-beta search plus a capture-only extension, scored by material and piece placement with a
 * small per-seed variation.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace ValteTor.Core;

public sealed class ChessGame
{
    /// <summary>Stukcodes: positief wit, negatief zwart, nul leeg.</summary>
    public const int Pawn = 1, Knight = 2, Bishop = 3, Rook = 4, Queen = 5, King = 6;

    /// <summary>
    /// Default node budget for one computer move; StepComputer spreads it over the root moves.
    /// </summary>
    public const int ComputerNodeLimit = 3600;

    public const string StartFen = "rnbqkbnr/pppppppp/8/8/8/8/PPPPPPPP/RNBQKBNR w KQkq - 0 1";

    /// <summary>
    /// Castling rights as bit flags combined in _castling, so 0 means none and 15 means all four.
    /// </summary>
    private const int WhiteKingside = 1, WhiteQueenside = 2, BlackKingside = 4, BlackQueenside = 8;
    /// <summary>
    /// Base for mate scores: Search returns -MateScore + ply for the side that is mated, so a mate
    /// found in fewer plies has a larger magnitude.
    /// </summary>
    private const int MateScore = 30000;
    /// <summary>
    /// Values stored in Winner; zero means the game is still running.
    /// </summary>
    private const int WhitePlayer = 1, BlackPlayer = 2, Draw = 3;

    /// <summary>
    /// Back-rank pieces from file a to file h, read by StartPiece.
    /// </summary>
    private static readonly sbyte[] Back = { Rook, Knight, Bishop, Queen, King, Bishop, Knight, Rook };

    private static readonly (int dRank, int dFile)[] KnightSteps =
        { (1, 2), (2, 1), (-1, 2), (-2, 1), (1, -2), (2, -1), (-1, -2), (-2, -1) };
    private static readonly (int dRank, int dFile)[] Diagonals = { (1, 1), (1, -1), (-1, 1), (-1, -1) };
    private static readonly (int dRank, int dFile)[] Lines = { (1, 0), (-1, 0), (0, 1), (0, -1) };
    private static readonly (int dRank, int dFile)[] KingSteps =
        { (1, 1), (1, -1), (-1, 1), (-1, -1), (1, 0), (-1, 0), (0, 1), (0, -1) };
    /// <summary>
    /// Promotion pieces in the order they are generated for one pawn move.
    /// </summary>
    private static readonly sbyte[] PromotionOrder = { Queen, Knight, Rook, Bishop };
    /// <summary>
    /// Piece values indexed by absolute code. Index 0 is an empty cell, and the king counts 0, so
    /// it adds nothing to material or to capture ordering.
    /// </summary>
    private static readonly int[] Worth = { 0, 100, 320, 330, 500, 900, 0 };

    private readonly IReadOnlyList<sbyte> _view;
    /// <summary>
    /// The cell index is rank * 8 + file, with rank 0 as white's back rank, so e2 is 12 and e8 is
    /// 60. _view is a read-only wrapper over this same array, so callers see each move as it
    /// happens.
    /// </summary>
    private readonly sbyte[] _cells = new sbyte[64];
    /// <summary>
    /// Occurrence count per position key from RememberPosition; cleared whenever an irreversible
    /// move makes earlier positions unreachable.
    /// </summary>
    private readonly Dictionary<string, int> _repetitions = new(StringComparer.Ordinal);
    /// <summary>
    /// One reusable move list per search ply, so deeper recursion never overwrites a list still
    /// being iterated. Its length also caps search and capture depth at ply 11.
    /// </summary>
    private readonly List<ChessMove>[] _plyMoves = new List<ChessMove>[12];
    /// <summary>
    /// Replaced, never mutated, by RefreshMoves, and emptied by Finish, so an ended game reports no
    /// moves.
    /// </summary>
    private IReadOnlyList<ChessMove> _legal = Array.Empty<ChessMove>();
    private int _castling;
    /// <summary>
    /// Cell a pawn skipped on the last double push, or -1.
    /// </summary>
    private int _enPassant = -1;
    private int _halfMoves;
    private int _fullMoves = 1;
    /// <summary>
    /// Cells of both kings, kept current by ReadFen, Make and Unmake so that check tests need no
    /// board scan.
    /// </summary>
    private int _whiteKing, _blackKing;
    /// <summary>
    /// Only feeds Variety, where it changes which of several nearly equal moves the computer
    /// prefers.
    /// </summary>
    private uint _seed;

    /// <summary>Het bord onderaan de witte kant, velden van links naar rechts.</summary>
    public IReadOnlyList<sbyte> Cells => _view;

    public IReadOnlyList<ChessMove> LegalMoves => _legal;

    public bool WhiteTurn { get; private set; } = true;

    /// <summary>Winnaar zodra het spel is afgelopen: WhitePlayer, BlackPlayer of Draw.</summary>
    public int Winner { get; private set; }

    public ChessEnding Ending { get; private set; }

    public bool InCheck { get; private set; }

    /// <summary>Het schaakstaande koningsveld, of -1.</summary>
    public int CheckedKing => InCheck ? (WhiteTurn ? _whiteKing : _blackKing) : -1;

    public ChessMove? LastMove { get; private set; }

    /// <summary>
    /// Signed code of the piece taken by the last committed move, or 0 when nothing was captured;
    /// for en passant it is the pawn taken from behind the destination.
    /// </summary>
    public int LastCaptured { get; private set; }

    /// <summary>
    /// Nodes spent so far on the current computer move; reset by BeginComputer and raised by each
    /// StepComputer call.
    /// </summary>
    public int LastComputerNodes { get; private set; }

    public int HalfMoves => _halfMoves;
    public int FullMoves => _fullMoves;

    /// <summary>
    /// Example: cell 60 is rank 7, file 4, so Back[4] gives King, and rank 7 &gt;= 4 negates it to
    /// -6, the black king. Cell 20 on rank 2 gives 0.
    /// </summary>
    public static sbyte StartPiece(int cell)
    {
        if (cell is < 0 or >= 64) return 0;
        int rank = cell >> 3, file = cell & 7;
        sbyte code = rank is 1 or 6 ? (sbyte)Pawn : rank is 0 or 7 ? Back[file] : (sbyte)0;
        return rank >= 4 ? (sbyte)-code : code;
    }

    public ChessGame(uint seed = 0) : this(StartFen, seed) { }

    /// <summary>
    /// Parsing must come first. RefreshMoves then sets check and the result, and RememberPosition
    /// runs last because its key reads the fresh legal list for an en passant capture.
    /// </summary>
    public ChessGame(string fen, uint seed = 0)
    {
        _view = Array.AsReadOnly(_cells);
        _seed = seed;
        ReadFen(fen);
        RefreshMoves();
        RememberPosition();
    }

    private void ReadFen(string fen)
    {
        // Empty pieces from repeated spaces are dropped. The halfmove and move counters are
        // optional and keep 0 and 1 when absent.
        string[] fields = (fen ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (fields.Length is < 4 or > 6)
            throw new ArgumentException("Een FEN-stand heeft vier tot zes velden.", nameof(fen));

        string[] ranks = fields[0].Split('/');
        if (ranks.Length != 8)
            throw new ArgumentException("Een schaakbord heeft acht rijen.", nameof(fen));

        int whiteKings = 0, blackKings = 0;
        // FEN lists rank 8 first, so band 0, white's back rank, reads ranks[7].
        for (int band = 0; band < 8; band++)
        {
            int file = 0;
            string rank = ranks[7 - band];
            foreach (char c in rank)
            {
                // Digits skip empty cells. A rank that runs too long through digits alone is
                // caught by the file != 8 check below.
                if (c is >= '1' and <= '8')
                {
                    file += c - '0';
                    continue;
                }
                int kind = char.ToLowerInvariant(c) switch
                {
                    'p' => Pawn,
                    'n' => Knight,
                    'b' => Bishop,
                    'r' => Rook,
                    'q' => Queen,
                    'k' => King,
                    _ => 0
                };
                // file > 7 rejects a ninth piece before it could spill into the next rank. A pawn
                // may not stand on either back rank.
                if (kind == 0 || file > 7 || kind == Pawn && band is 0 or 7)
                    throw new ArgumentException("Ongeldig schaakstuk in de stand.", nameof(fen));
                int cell = band * 8 + file++;
                _cells[cell] = (sbyte)(char.IsUpper(c) ? kind : -kind);
                if (kind == King)
                {
                    if (char.IsUpper(c)) { whiteKings++; _whiteKing = cell; }
                    else { blackKings++; _blackKing = cell; }
                }
            }
            if (file != 8)
                throw new ArgumentException("Een rij heeft acht velden.", nameof(fen));
        }
        if (whiteKings != 1 || blackKings != 1)
            throw new ArgumentException("Elke kleur heeft precies één koning.", nameof(fen));

        WhiteTurn = fields[1] switch
        {
            "w" => true,
            "b" => false,
            _ => throw new ArgumentException("Beurt moet w of b zijn.", nameof(fen))
        };

        // Letters are OR-ed in, so order does not matter and a repeated letter changes nothing.
        if (fields[2] != "-")
            foreach (char c in fields[2])
                _castling |= c switch
                {
                    'K' => WhiteKingside,
                    'Q' => WhiteQueenside,
                    'k' => BlackKingside,
                    'q' => BlackQueenside,
                    _ => throw new ArgumentException("Ongeldig rokaderecht.", nameof(fen))
                };
        // Each right needs the king and the matching rook on their start cells. Castle relies on
        // this, and Make keeps it true by clearing rights through RightsLost.
        if ((_castling & (WhiteKingside | WhiteQueenside)) != 0 && _cells[4] != King
            || (_castling & (BlackKingside | BlackQueenside)) != 0 && _cells[60] != -King
            || (_castling & WhiteKingside) != 0 && _cells[7] != Rook
            || (_castling & WhiteQueenside) != 0 && _cells[0] != Rook
            || (_castling & BlackKingside) != 0 && _cells[63] != -Rook
            || (_castling & BlackQueenside) != 0 && _cells[56] != -Rook)
            throw new ArgumentException("Rokaderecht zonder koning en toren op hun beginveld.", nameof(fen));

        if (fields[3] != "-")
        {
            string s = fields[3];
            // The target lies behind a pawn the opponent just pushed: on rank 6 when white moves,
            // on rank 3 when black moves.
            if (s.Length != 2 || s[0] is < 'a' or > 'h' || s[1] != (WhiteTurn ? '6' : '3'))
                throw new ArgumentException("Ongeldig en-passantveld.", nameof(fen));
            _enPassant = (s[1] - '1') * 8 + s[0] - 'a';
            // pushed is the cell the pawn reached. With white to move and target e6 (44), it is
            // 36, e5, which must hold a black pawn while e6 is empty.
            int pushed = _enPassant + (WhiteTurn ? -8 : 8);
            if (_cells[pushed] != (WhiteTurn ? -Pawn : Pawn) || _cells[_enPassant] != 0)
                throw new ArgumentException("En passant zonder de pion die net twee velden ging.", nameof(fen));
        }

        // TryParse writes the field directly; a failed or negative value throws.
        if (fields.Length > 4 && (!int.TryParse(fields[4], out _halfMoves) || _halfMoves < 0))
            throw new ArgumentException("Ongeldige zettenteller.", nameof(fen));
        if (fields.Length > 5 && (!int.TryParse(fields[5], out _fullMoves) || _fullMoves < 1))
            throw new ArgumentException("Ongeldig zetnummer.", nameof(fen));
        // The side not to move may not be in check, or it could be captured on this turn.
        if (Attacked(WhiteTurn ? _blackKing : _whiteKing, WhiteTurn))
            throw new ArgumentException("De speler die net zette staat nog schaak.", nameof(fen));
    }

    public string ToFen()
    {
        // Writes the fields in FEN order and collapses runs of empty cells into digits.
        var builder = new StringBuilder(90);
        for (int band = 7; band >= 0; band--)
        {
            int empty = 0;
            for (int file = 0; file < 8; file++)
            {
                sbyte code = _cells[band * 8 + file];
                if (code == 0) { empty++; continue; }
                if (empty > 0) { builder.Append(empty); empty = 0; }
                // Indexed by absolute code, so 1 gives 'p' and 6 gives 'k'; white pieces are
                // upper-cased.
                char letter = " pnbrqk"[Math.Abs(code)];
                builder.Append(code > 0 ? char.ToUpperInvariant(letter) : letter);
            }
            if (empty > 0) builder.Append(empty);
            if (band > 0) builder.Append('/');
        }
        builder.Append(WhiteTurn ? " w " : " b ");
        if (_castling == 0) builder.Append('-');
        else
        {
            if ((_castling & WhiteKingside) != 0) builder.Append('K');
            if ((_castling & WhiteQueenside) != 0) builder.Append('Q');
            if ((_castling & BlackKingside) != 0) builder.Append('k');
            if ((_castling & BlackQueenside) != 0) builder.Append('q');
        }
        builder.Append(' ');
        // The en passant cell 20 becomes 'a' + 4 and '1' + 2, that is e3.
        if (_enPassant < 0) builder.Append('-');
        else builder.Append((char)('a' + (_enPassant & 7))).Append((char)('1' + (_enPassant >> 3)));
        return builder.Append(' ').Append(_halfMoves).Append(' ').Append(_fullMoves).ToString();
    }

    /// <summary>
    /// Example: 12 gives e2; a cell off the board gives an empty string.
    /// </summary>
    public static string SquareName(int cell) =>
        cell is < 0 or >= 64 ? "" : new string(new[] { (char)('a' + (cell & 7)), (char)('1' + (cell >> 3)) });

    /// <summary>
    /// The sign is ignored, so both colours map to the same name; an unknown code gives an empty
    /// string.
    /// </summary>
    public static string PieceName(int kind) => Math.Abs(kind) switch
    {
        Pawn => "Pion",
        Knight => "Paard",
        Bishop => "Loper",
        Rook => "Toren",
        Queen => "Dame",
        King => "Koning",
        _ => ""
    };

    /// <summary>
    /// These lookups scan the current legal list, which is empty once the game has ended.
    /// </summary>
    public bool CanMoveFrom(int from)
    {
        foreach (ChessMove m in _legal)
            if (m.From == from) return true;
        return false;
    }

    public bool IsLegal(int from, int to)
    {
        foreach (ChessMove m in _legal)
            if (m.From == from && m.To == to) return true;
        return false;
    }

    /// <summary>
    /// True when some legal move between these cells promotes; such a pair has four entries, one
    /// per piece.
    /// </summary>
    public bool IsPromotion(int from, int to)
    {
        foreach (ChessMove m in _legal)
            if (m.From == from && m.To == to && m.Promotion != 0) return true;
        return false;
    }

    /// <summary>
    /// A non-promotion move matches whatever promotion is passed. A promotion matches only the
    /// requested piece, so any other kind yields false.
    /// </summary>
    public bool TryPlay(int from, int to, int promotion = Queen)
    {
        if (Winner != 0) return false;
        foreach (ChessMove m in _legal)
            if (m.From == from && m.To == to && (m.Promotion == 0 || m.Promotion == promotion))
            {
                Commit(m);
                return true;
            }
        return false;
    }

    private void Commit(ChessMove move)
    {
        // The pawn flag, the castling rights and the captured piece are read before Make changes
        // them.
        bool pawn = Math.Abs(_cells[move.From]) == Pawn;
        int castling = _castling;
        bool capture = move.CapturedSquare >= 0;
        LastCaptured = capture ? _cells[move.CapturedSquare] : 0;
        Make(move, out _);
        LastMove = move;
        // Pawn moves, captures and lost castling rights are irreversible, so earlier positions
        // cannot repeat and the history is cleared. Only pawn moves and captures reset the
        // fifty-move clock.
        if (pawn || capture || _castling != castling)
        {
            _halfMoves = pawn || capture ? 0 : _halfMoves + 1;
            _repetitions.Clear();
        }
        else _halfMoves++;
        // Make has already flipped the turn, so WhiteTurn here means black just moved and the move
        // number advances.
        if (WhiteTurn) _fullMoves++;

        // Mate or stalemate found by RefreshMoves takes priority over the draw rules checked
        // below.
        RefreshMoves();
        if (Winner != 0) return;
        if (InsufficientMaterial()) { Finish(Draw, ChessEnding.InsufficientMaterial); return; }
        // The count includes this occurrence, so 3 means the position has now stood three times.
        if (RememberPosition() >= 3) { Finish(Draw, ChessEnding.Repetition); return; }
        // 100 half-moves are fifty moves by each side with no pawn move or capture.
        if (_halfMoves >= 100) Finish(Draw, ChessEnding.FiftyMoves);
    }

    private void Finish(int winner, ChessEnding ending)
    {
        Winner = winner;
        Ending = ending;
        // With the legal list empty, the query methods and BeginComputer see no moves.
        _legal = Array.Empty<ChessMove>();
    }

    private void RefreshMoves()
    {
        // A new list each time, so a LegalMoves reference taken earlier keeps wrapping the old
        // moves instead of changing under the caller.
        var moves = new List<ChessMove>(48);
        Generate(moves, false);
        _legal = moves.AsReadOnly();
        InCheck = Attacked(WhiteTurn ? _whiteKing : _blackKing, !WhiteTurn);
        // With no legal moves, a side in check loses: white to move and mated gives BlackPlayer.
        // Otherwise the result is stalemate.
        if (moves.Count == 0)
            Finish(InCheck ? WhiteTurn ? BlackPlayer : WhitePlayer : Draw,
                   InCheck ? ChessEnding.Checkmate : ChessEnding.Stalemate);
    }

    private int RememberPosition()
    {
        // Each cell adds 'g' + code, so codes -6 to 6 become 'a' to 'm'; the turn and the rights
        // as 'a' + bits follow.
        var key = new StringBuilder(72);
        foreach (sbyte code in _cells) key.Append((char)('g' + code));
        key.Append(WhiteTurn ? 'w' : 'b').Append((char)('a' + _castling));
        // The en passant cell enters the key only when a legal en passant capture exists, so a
        // bare double push does not make a position distinct.
        foreach (ChessMove m in _legal)
            if (m.EnPassant) { key.Append((char)('0' + _enPassant)); break; }
        string position = key.ToString();
        int count = _repetitions.GetValueOrDefault(position) + 1;
        _repetitions[position] = count;
        return count;
    }

    private bool InsufficientMaterial()
    {
        // colors records the square colours of all bishops as bits 0 and 1, from the parity of
        // rank + file.
        int bishops = 0, knights = 0, colors = 0;
        for (int cell = 0; cell < 64; cell++)
        {
            int kind = Math.Abs(_cells[cell]);
            if (kind is Pawn or Rook or Queen) return false;
            if (kind == Knight) knights++;
            else if (kind == Bishop) { bishops++; colors |= 1 << (((cell >> 3) + (cell & 7)) & 1); }
        }
        // A draw with at most one minor piece on the board, or with only bishops all on one square
        // colour. For example, two bishops both on dark squares leave a single bit in colors.
        return knights + bishops <= 1 || knights == 0 && colors != 0b11;
    }

    /// <summary>
    /// Applies a move without touching clocks or history. The Undo snapshot is taken first so
    /// Unmake can restore it exactly.
    /// </summary>
    private void Make(ChessMove move, out Undo undo)
    {
        sbyte moved = _cells[move.From];
        int kind = Math.Abs(moved);
        // CapturedSquare differs from To for en passant, where the taken pawn stands behind the
        // destination.
        sbyte captured = move.CapturedSquare >= 0 ? _cells[move.CapturedSquare] : (sbyte)0;
        undo = new Undo(moved, captured, _castling, _enPassant, _halfMoves);

        if (move.CapturedSquare >= 0) _cells[move.CapturedSquare] = 0;
        _cells[move.From] = 0;
        // Promotion codes are unsigned and take the mover's sign here.
        _cells[move.To] = move.Promotion != 0
            ? (sbyte)(moved > 0 ? move.Promotion : -move.Promotion)
            : moved;

        if (move.Castle)
        {
            // The king has already moved two cells. e1 (4) to g1 (6) moves the rook from 7 to 5;
            // e1 to c1 (2) moves it from 0 to 3.
            bool kingside = move.To > move.From;
            int rookFrom = kingside ? move.To + 1 : move.To - 2;
            int rookTo = kingside ? move.To - 1 : move.To + 1;
            _cells[rookTo] = _cells[rookFrom];
            _cells[rookFrom] = 0;
        }

        if (kind == King)
        {
            if (moved > 0) _whiteKing = move.To;
            else _blackKing = move.To;
        }
        // Leaving or landing on a king or rook start cell drops the matching rights, which also
        // covers a rook captured at home.
        _castling &= ~(RightsLost(move.From) | RightsLost(move.To));
        // After a double push the target is the midpoint: e2 (12) to e4 (28) gives 20, e3. Every
        // other move clears it.
        _enPassant = kind == Pawn && Math.Abs(move.To - move.From) == 16 ? (move.From + move.To) / 2 : -1;
        WhiteTurn = !WhiteTurn;
    }

    /// <summary>
    /// Reverses Make in the opposite order. It restores undo.Moved, so a promoted piece turns back
    /// into the pawn.
    /// </summary>
    private void Unmake(ChessMove move, in Undo undo)
    {
        WhiteTurn = !WhiteTurn;
        _cells[move.From] = undo.Moved;
        // To is cleared before the captured piece returns, because for a normal capture
        // CapturedSquare equals To.
        _cells[move.To] = 0;
        if (move.CapturedSquare >= 0) _cells[move.CapturedSquare] = undo.Captured;
        if (move.Castle)
        {
            bool kingside = move.To > move.From;
            int rookFrom = kingside ? move.To + 1 : move.To - 2;
            int rookTo = kingside ? move.To - 1 : move.To + 1;
            _cells[rookFrom] = _cells[rookTo];
            _cells[rookTo] = 0;
        }
        if (Math.Abs(undo.Moved) == King)
        {
            if (undo.Moved > 0) _whiteKing = move.From;
            else _blackKing = move.From;
        }
        _castling = undo.Castling;
        _enPassant = undo.EnPassant;
        _halfMoves = undo.HalfMoves;
    }

    /// <summary>
    /// Snapshot of what Make overwrites and cannot rebuild from the move itself.
    /// </summary>
    private readonly struct Undo
    {
        public readonly sbyte Moved, Captured;
        public readonly int Castling, EnPassant, HalfMoves;
        public Undo(sbyte moved, sbyte captured, int castling, int enPassant, int halfMoves) =>
            (Moved, Captured, Castling, EnPassant, HalfMoves) = (moved, captured, castling, enPassant, halfMoves);
    }

    /// <summary>
    /// Castling rights that vanish when a move starts or ends on the given cell.
    /// </summary>
    private static int RightsLost(int cell) => cell switch
    {
        4 => WhiteKingside | WhiteQueenside,
        7 => WhiteKingside,
        0 => WhiteQueenside,
        60 => BlackKingside | BlackQueenside,
        63 => BlackKingside,
        56 => BlackQueenside,
        _ => 0
    };

    private static bool Inside(int rank, int file) => rank is >= 0 and < 8 && file is >= 0 and < 8;

    /// <summary>
    /// Whether any piece of the given colour attacks the cell, looking outward from it. The cell's
    /// own content is ignored, so empty castling cells can be tested.
    /// </summary>
    private bool Attacked(int cell, bool byWhite)
    {
        int rank = cell >> 3, file = cell & 7;
        sbyte sign = (sbyte)(byWhite ? 1 : -1);

        // A pawn attacks forward, so it stands one rank behind the target from its own side; e4
        // attacked by white checks d3 and f3 for a white pawn.
        int pawnRank = rank - sign;
        if (pawnRank is >= 0 and < 8)
        {
            if (file > 0 && _cells[pawnRank * 8 + file - 1] == sign) return true;
            if (file < 7 && _cells[pawnRank * 8 + file + 1] == sign) return true;
        }
        foreach ((int dRank, int dFile) in KnightSteps)
            if (Inside(rank + dRank, file + dFile) && _cells[(rank + dRank) * 8 + file + dFile] == Knight * sign)
                return true;
        foreach ((int dRank, int dFile) in KingSteps)
            if (Inside(rank + dRank, file + dFile) && _cells[(rank + dRank) * 8 + file + dFile] == King * sign)
                return true;
        // Sliding attacks: bishop or queen on diagonals, rook or queen on lines.
        return Rays(Diagonals, Bishop) || Rays(Lines, Rook);

        // Each ray ends at the first occupied cell, so any piece blocks it.
        bool Rays((int dRank, int dFile)[] directions, int piece)
        {
            foreach ((int dRank, int dFile) in directions)
            {
                int r = rank + dRank, f = file + dFile;
                while (Inside(r, f))
                {
                    sbyte code = _cells[r * 8 + f];
                    if (code != 0)
                    {
                        if (code == piece * sign || code == Queen * sign) return true;
                        break;
                    }
                    r += dRank;
                    f += dFile;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// Fills the cleared list with fully legal moves for the side to move. capturesOnly drops quiet
    /// moves and castling but keeps quiet promotions and en passant.
    /// </summary>
    private void Generate(List<ChessMove> moves, bool capturesOnly)
    {
        moves.Clear();
        bool white = WhiteTurn;
        int sign = white ? 1 : -1;
        for (int from = 0; from < 64; from++)
        {
            // own is positive only for the mover's pieces, whichever colour moves.
            int own = _cells[from] * sign;
            if (own <= 0) continue;
            int rank = from >> 3, file = from & 7;
            // The king has no case and falls through to the steps and castling below.
            switch (own)
            {
                case Pawn:
                    PawnMoves(from, rank, file);
                    continue;
                case Knight:
                    foreach ((int dRank, int dFile) in KnightSteps)
                        Step(from, rank + dRank, file + dFile);
                    continue;
                case Bishop:
                    Slide(from, rank, file, Diagonals);
                    continue;
                case Rook:
                    Slide(from, rank, file, Lines);
                    continue;
                case Queen:
                    Slide(from, rank, file, Diagonals);
                    Slide(from, rank, file, Lines);
                    continue;
            }
            foreach ((int dRank, int dFile) in KingSteps)
                Step(from, rank + dRank, file + dFile);
            if (!capturesOnly) Castle(from);
        }

        void PawnMoves(int from, int rank, int file)
        {
            // sign turns a rank step into a forward step for either colour.
            int ahead = rank + sign;
            int promote = white ? 7 : 0;
            int start = white ? 1 : 6;
            if (ahead is >= 0 and < 8)
            {
                int to = ahead * 8 + file;
                if (_cells[to] == 0)
                {
                    // A push onto the last rank always becomes four promotion moves, even in
                    // capturesOnly mode.
                    if (ahead == promote) Promotions(from, to, -1);
                    else if (!capturesOnly)
                    {
                        Try(new ChessMove(from, to));
                        int doublePush = to + 8 * sign;
                        // The double push needs the start rank and an empty second cell; the first
                        // cell was checked above.
                        if (rank == start && _cells[doublePush] == 0) Try(new ChessMove(from, doublePush));
                    }
                }
                foreach (int df in new[] { file - 1, file + 1 })
                {
                    if (df is < 0 or > 7) continue;
                    int capture = ahead * 8 + df;
                    // A diagonal move needs an enemy piece, or else the empty en passant cell with
                    // the taken pawn one rank back. A white pawn on e5 with target d6 (43) removes
                    // the pawn on d5 (35).
                    if (_cells[capture] * sign < 0)
                    {
                        if (ahead == promote) Promotions(from, capture, capture);
                        else Try(new ChessMove(from, capture, CapturedSquare: capture));
                    }
                    else if (capture == _enPassant)
                        Try(new ChessMove(from, capture, CapturedSquare: capture - 8 * sign, EnPassant: true));
                }
            }
        }

        void Promotions(int from, int to, int captured)
        {
            foreach (sbyte kind in PromotionOrder)
                Try(new ChessMove(from, to, kind, captured));
        }

        // One-cell move for knight and king. An own piece blocks it, and in capturesOnly mode
        // empty cells are skipped.
        void Step(int from, int rank, int file)
        {
            if (!Inside(rank, file)) return;
            int to = rank * 8 + file;
            int code = _cells[to] * sign;
            if (code > 0 || capturesOnly && code == 0) return;
            Try(new ChessMove(from, to, CapturedSquare: code < 0 ? to : -1));
        }

        // Walks each ray until it meets a piece: an own piece stops it before that cell, and an
        // enemy piece ends it with a capture.
        void Slide(int from, int rank, int file, (int dRank, int dFile)[] directions)
        {
            foreach ((int dRank, int dFile) in directions)
            {
                int r = rank + dRank, f = file + dFile;
                while (Inside(r, f))
                {
                    int to = r * 8 + f;
                    int code = _cells[to] * sign;
                    if (code > 0) break;
                    if (code < 0 || !capturesOnly) Try(new ChessMove(from, to, CapturedSquare: code < 0 ? to : -1));
                    if (code < 0) break;
                    r += dRank;
                    f += dFile;
                }
            }
        }

        // Castling needs four things. The king must be on its start cell with the right still set,
        // and not in check. The cells between king and rook must be empty. The two cells the king
        // crosses and lands on must not be attacked. On the long side the b-file cell must be
        // empty but may be attacked.
        void Castle(int from)
        {
            int home = white ? 4 : 60;
            if (from != home) return;
            int shortBit = white ? WhiteKingside : BlackKingside;
            int longBit = white ? WhiteQueenside : BlackQueenside;
            if ((_castling & (shortBit | longBit)) == 0 || Attacked(home, !white)) return;

            // Added without Try, since the landing cell was already tested for attack here.
            if ((_castling & shortBit) != 0
                && _cells[home + 1] == 0 && _cells[home + 2] == 0
                && !Attacked(home + 1, !white) && !Attacked(home + 2, !white))
                moves.Add(new ChessMove(home, home + 2, Castle: true));

            if ((_castling & longBit) != 0
                && _cells[home - 1] == 0 && _cells[home - 2] == 0 && _cells[home - 3] == 0
                && !Attacked(home - 1, !white) && !Attacked(home - 2, !white))
                moves.Add(new ChessMove(home, home - 2, Castle: true));
        }

        // Keeps a candidate only if the mover's king is not attacked after it. white is read
        // before the loop because Make flips WhiteTurn.
        void Try(ChessMove move)
        {
            Make(move, out Undo undo);
            bool stands = !Attacked(white ? _whiteKing : _blackKing, !white);
            Unmake(move, in undo);
            if (stands) moves.Add(move);
        }
    }

    /// <summary>Het aantal zettenreeksen van precies deze diepte.</summary>
    internal long Perft(int depth)
    {
        // A fresh list per call, since deeper calls would otherwise overwrite the list being
        // iterated; from StartFen, depth 1 gives 20.
        var moves = new List<ChessMove>(48);
        Generate(moves, false);
        // Depth 0 counts the position itself as one sequence.
        if (depth <= 1) return depth == 1 ? moves.Count : 1;
        long total = 0;
        foreach (ChessMove move in moves)
        {
            Make(move, out Undo undo);
            total += Perft(depth - 1);
            Unmake(move, in undo);
        }
        return total;
    }

    /// <summary>
    /// Search depth after the root move and the node budget; PlayStrong changes them for one call
    /// only.
    /// </summary>
    private int _computerDepth = 2;
    private int _computerNodes = ComputerNodeLimit;

    public bool PlayComputer()
    {
        if (!BeginComputer()) return false;
        // Runs the stepwise search to completion in one call.
        do { } while (!StepComputer());
        return true;
    }

    internal bool PlayStrong(int depth, int nodes)
    {
        _computerDepth = depth;
        _computerNodes = nodes;
        // finally restores the defaults even if the search throws.
        try { return PlayComputer(); }
        finally { _computerDepth = 2; _computerNodes = ComputerNodeLimit; }
    }

    /// <summary>
    /// Root search state carried between BeginComputer and the StepComputer calls.
    /// </summary>
    private List<ChessMove> _rootMoves;
    private int _rootIndex, _rootBest, _searchNodes, _searchLimit;
    private ChessMove _rootChoice;

    public bool BeginComputer()
    {
        LastComputerNodes = 0;
        _rootMoves = null;
        if (Winner != 0 || _legal.Count == 0) return false;

        // A copy, so ordering never touches the list exposed as LegalMoves. The first ordered move
        // is the fallback choice.
        _rootMoves = new List<ChessMove>(_legal);
        OrderMoves(_rootMoves);
        _rootIndex = 0;
        _rootBest = int.MinValue;
        _rootChoice = _rootMoves[0];
        return true;
    }

    /// <summary>
    /// Searches one root move per call and returns false while more remain; the final call commits
    /// the best move and returns true. Without a pending BeginComputer it plays nothing and returns
    /// true.
    /// </summary>
    public bool StepComputer()
    {
        if (_rootMoves is null) return true;

        if (_rootIndex < _rootMoves.Count)
        {
            ChessMove move = _rootMoves[_rootIndex];
            // Each root move gets an even share of the unspent nodes, at least one, and unused
            // nodes carry over. With 3600 nodes and 20 moves the first may reach 180; if it used
            // 150, the second may reach 150 + 3450 / 19 = 331.
            _searchLimit = LastComputerNodes + Math.Max(1, (_computerNodes - LastComputerNodes) / (_rootMoves.Count - _rootIndex));
            _searchNodes = LastComputerNodes;
            Make(move, out Undo undo);
            // The reply's beta is -_rootBest - Variety(move): a reply at least that strong means
            // -score - variety cannot beat the best so far, so that line may be cut off. The first
            // move gets a full window.
            int score = -Search(_computerDepth, 1, -MateScore - 1, _rootBest == int.MinValue ? MateScore + 1 : -_rootBest - Variety(move));
            Unmake(move, in undo);
            LastComputerNodes = _searchNodes;
            // The variety penalty of 0 to 8 comes off after the search. Only a strictly higher
            // score replaces the choice, so ties keep the earlier, better-ordered move.
            score -= Variety(move);
            if (score > _rootBest) { _rootBest = score; _rootChoice = move; }
            if (++_rootIndex < _rootMoves.Count) return false;
        }

        _rootMoves = null;
        Commit(_rootChoice);
        return true;
    }

    /// <summary>Kleine vaste afwijking per zet, zodat dezelfde stand niet steeds dezelfde zet kiest.</summary>
    private int Variety(ChessMove move)
    {
        // Hashes from, to and the seed with multiplications, xors and shifts; the same move and
        // seed always give the same value.
        int key = (move.From * 64 + move.To + 1) * unchecked((int)0x9E3779B1) ^ (int)_seed * unchecked((int)0x85EBCA77);
        key = (key ^ (int)((uint)key >> 15)) * unchecked((int)0x85EBCA77);
        key = key ^ (int)((uint)key >> 13);
        // The unsigned remainder keeps the result in 0 to 8, under a tenth of a pawn on the Worth
        // scale.
        return (int)((uint)key % 9);
    }

    /// <summary>
    /// Negamax alpha-beta with fail-hard bounds: scores are from the side to move, and results stay
    /// within alpha and beta.
    /// </summary>
    private int Search(int depth, int ply, int alpha, int beta)
    {
        _searchNodes++;
        // An exhausted budget or reaching ply 11 ends the line with a static score.
        if (_searchNodes >= _searchLimit || ply >= _plyMoves.Length - 1) return Evaluate();
        if (depth <= 0) return Quiet(ply, alpha, beta);

        // This ply's list is reused across calls; deeper plies use their own slots.
        List<ChessMove> moves = _plyMoves[ply] ??= new List<ChessMove>(48);
        Generate(moves, false);
        // With no moves, a mated side scores -MateScore + ply, so shorter mates weigh more;
        // stalemate scores 0.
        if (moves.Count == 0)
            return Attacked(WhiteTurn ? _whiteKing : _blackKing, !WhiteTurn) ? -MateScore + ply : 0;

        OrderMoves(moves);
        foreach (ChessMove move in moves)
        {
            Make(move, out Undo undo);
            int score = -Search(depth - 1, ply + 1, -beta, -alpha);
            Unmake(move, in undo);
            if (score >= beta) return beta;
            if (score > alpha) alpha = score;
            // Once the budget is spent, the best score found so far is returned without searching
            // the remaining moves.
            if (_searchNodes >= _searchLimit) break;
        }
        return alpha;
    }

    /// <summary>
    /// Capture extension: the static score is a floor the side to move can keep by standing still,
    /// and only captures and promotions are tried beyond it.
    /// </summary>
    private int Quiet(int ply, int alpha, int beta)
    {
        int score = Evaluate();
        // When the static score already refutes, or the search must stop, it returns that score
        // clamped between alpha and beta.
        if (score >= beta || ply >= _plyMoves.Length - 1 || _searchNodes >= _searchLimit)
            return score < beta ? Math.Max(alpha, score) : beta;
        if (score > alpha) alpha = score;

        List<ChessMove> moves = _plyMoves[ply] ??= new List<ChessMove>(16);
        Generate(moves, true);
        OrderMoves(moves);
        foreach (ChessMove move in moves)
        {
            // Each capture tried counts against the same budget as Search.
            _searchNodes++;
            Make(move, out Undo undo);
            int value = -Quiet(ply + 1, -beta, -alpha);
            Unmake(move, in undo);
            if (value >= beta) return beta;
            if (value > alpha) alpha = value;
            if (_searchNodes >= _searchLimit) break;
        }
        return alpha;
    }

    /// <summary>
    /// Insertion sort by OrderKey, highest first; the &gt;= break keeps equal keys in generation
    /// order.
    /// </summary>
    private void OrderMoves(List<ChessMove> moves)
    {
        for (int i = 1; i < moves.Count; i++)
        {
            ChessMove move = moves[i];
            int key = OrderKey(in move);
            int pos = i - 1;
            while (pos >= 0)
            {
                ChessMove above = moves[pos];
                if (OrderKey(in above) >= key) break;
                moves[pos + 1] = above;
                pos--;
            }
            moves[pos + 1] = move;
        }
    }

    /// <summary>
    /// Reads the board, so it must run before the move is made. Pawn takes queen gives 9000 - 10 +
    /// 1000 = 9990, queen takes pawn 1000 - 90 + 1000 = 1910, and a quiet queen promotion 500, so
    /// every capture comes before every quiet move.
    /// </summary>
    private int OrderKey(in ChessMove move)
    {
        int key = move.Promotion * 100;
        if (move.CapturedSquare >= 0)
            key += Worth[Math.Abs(_cells[move.CapturedSquare])] * 10
                 - Worth[Math.Abs(_cells[move.From])] / 10 + 1000;
        return key;
    }

    /// <summary>
    /// Scores white minus black, then negates the result when black is to move, as Search expects.
    /// </summary>
    private int Evaluate()
    {
        int score = 0, material = 0;
        for (int cell = 0; cell < 64; cell++)
        {
            int code = _cells[cell];
            if (code == 0) continue;
            int kind = Math.Abs(code);
            // advance counts ranks from the piece's own back rank, from 0 to 7.
            int advance = code > 0 ? cell >> 3 : 7 - (cell >> 3);
            int file = cell & 7;
            // material sums both sides' pieces without kings and decides the king's phase in
            // KingPlace.
            material += Worth[kind];
            // center is 3 on the four middle cells and 0 on the edge. e4 gives max(|6-7|, |8-7|) /
            // 2 = 0, so 3; a1 gives 7 / 2 = 3, so 0.
            int center = 3 - Math.Max(Math.Abs(2 * (cell >> 3) - 7), Math.Abs(2 * file - 7)) / 2;
            // Pawns grow with advance squared plus extra on files d and e, so a white pawn on e4
            // gets 9 + 9. Minor pieces gain toward the centre and lose 10 on their back rank. A
            // rook gains 10 on the seventh rank. A queen beyond its second rank before move 8
            // loses 8.
            int placed = Worth[kind] + kind switch
            {
                Pawn => advance * advance + (file is 3 or 4 ? advance * 3 : 0),
                Knight => center * 8 - (advance == 0 ? 10 : 0),
                Bishop => center * 4 - (advance == 0 ? 10 : 0),
                Rook => advance == 6 ? 10 : 0,
                Queen => center * 2 - (advance > 1 && _fullMoves < 8 ? 8 : 0),
                _ => 0
            };
            score += code > 0 ? placed : -placed;
        }
        score += KingPlace(_whiteKing, true, material) - KingPlace(_blackKing, false, material);
        return WhiteTurn ? score : -score;
    }

    /// <summary>
    /// Below 2600 combined material the king is drawn to the centre. Otherwise it is kept on its
    /// back rank and rewarded on files b, c or g. The start position holds 8000.
    /// </summary>
    private static int KingPlace(int cell, bool white, int material)
    {
        int advance = white ? cell >> 3 : 7 - (cell >> 3);
        int file = cell & 7;
        int center = 3 - Math.Max(Math.Abs(2 * (cell >> 3) - 7), Math.Abs(2 * file - 7)) / 2;
        return material < 2600
            ? center * 10
            : -advance * 15 + (file is 1 or 2 or 6 ? 18 : 0);
    }
}
