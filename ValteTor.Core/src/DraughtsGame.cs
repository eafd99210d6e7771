namespace ValteTor.Core;

/// <summary>
/// Draughts on a 10 × 10 board: men step one square diagonally forward and capture both ways,
/// kings fly along the diagonals, capturing is compulsory and the longest capture goes first.
/// Who has no move left loses.
/// </summary>
public sealed class DraughtsGame
{
    public const int Size = 10;
    public const int ComputerNodeLimit = 20_000;
    /// <summary>
    /// Moves in a row made only by kings without a capture after which the game is a draw.
    /// </summary>
    public const int DrawKingMoves = 50;
    private static readonly (int Row, int Column)[] Directions = [(-1, -1), (-1, 1), (1, -1), (1, 1)];

    /// <summary>
    /// One complete move: the square the piece leaves, the square it ends on and every square
    /// whose piece it takes on the way, in order.
    /// </summary>
    public readonly record struct Move(int From, int To, IReadOnlyList<int> Captured);

    /// <summary>
    /// Row-major with row 0 at the far side of the human; 0 is empty, 1 a white man, 2 a white
    /// king, -1 and -2 the black ones. Pieces stand only on the dark squares, where row plus column
    /// is odd.
    /// </summary>
    private readonly sbyte[] _cells = new sbyte[Size * Size];
    private readonly IReadOnlyList<sbyte> _view;
    private List<Move> _legal;
    private int _quietKingMoves;
    public IReadOnlyList<sbyte> Cells => _view;
    /// <summary>
    /// White is the human and moves first, towards row 0; black is the computer.
    /// </summary>
    public bool WhiteTurn { get; private set; } = true;
    /// <summary>
    /// 0 while playing, 1 when white wins, 2 when black wins, 3 for a draw.
    /// </summary>
    public int Winner { get; private set; }
    /// <summary>
    /// The moves the side to move may make now; empty once the game is over.
    /// </summary>
    public IReadOnlyList<Move> LegalMoves => _legal;
    public int LastComputerNodes { get; private set; }

    public DraughtsGame()
    {
        _view = Array.AsReadOnly(_cells);
        for (int cell = 0; cell < _cells.Length; cell++)
        {
            int row = cell / Size;
            if ((row + cell % Size) % 2 == 0) continue;
            if (row < 4) _cells[cell] = -1;
            else if (row >= 6) _cells[cell] = 1;
        }
        _legal = Generate(_cells, 1);
    }

    /// <summary>
    /// Plays the legal move of the side to move from one square to another. When two captures
    /// share both ends, the first one found is played.
    /// </summary>
    public bool TryPlay(int from, int to)
    {
        if (Winner != 0) return false;
        foreach (Move move in _legal)
        {
            if (move.From != from || move.To != to) continue;
            Play(move);
            return true;
        }
        return false;
    }

    private void Play(Move move)
    {
        bool quietKing = Math.Abs(_cells[move.From]) == 2 && move.Captured.Count == 0;
        Apply(_cells, move);
        _quietKingMoves = quietKing ? _quietKingMoves + 1 : 0;
        WhiteTurn = !WhiteTurn;
        _legal = Generate(_cells, WhiteTurn ? 1 : -1);
        // The side to move with nothing to play has lost.
        if (_legal.Count == 0) Winner = WhiteTurn ? 2 : 1;
        else if (_quietKingMoves >= DrawKingMoves) Winner = 3;
        if (Winner != 0) _legal = new List<Move>();
    }

    private static void Apply(sbyte[] board, Move move)
    {
        sbyte piece = board[move.From];
        board[move.From] = 0;
        foreach (int cell in move.Captured) board[cell] = 0;
        // A man is crowned only when the move ends on the far row, not when a capture passes it.
        int row = move.To / Size;
        if (piece == 1 && row == 0) piece = 2;
        else if (piece == -1 && row == Size - 1) piece = -2;
        board[move.To] = piece;
    }

    private static int Step(int cell, (int Row, int Column) direction)
    {
        int row = cell / Size + direction.Row, column = cell % Size + direction.Column;
        return row is >= 0 and < Size && column is >= 0 and < Size ? row * Size + column : -1;
    }

    private static List<Move> Generate(sbyte[] board, int side)
    {
        var captures = new List<Move>();
        int longest = 0;
        var taken = new List<int>();
        for (int cell = 0; cell < board.Length; cell++)
        {
            if (Math.Sign(board[cell]) != side) continue;
            sbyte piece = board[cell];
            // The piece is lifted while its captures are searched, so it may pass its own square.
            board[cell] = 0;
            Jumps(board, cell, cell, side, Math.Abs(piece) == 2, taken, captures, ref longest);
            board[cell] = piece;
        }
        if (captures.Count > 0) return captures.FindAll(move => move.Captured.Count == longest);

        var moves = new List<Move>();
        for (int cell = 0; cell < board.Length; cell++)
        {
            if (Math.Sign(board[cell]) != side) continue;
            bool king = Math.Abs(board[cell]) == 2;
            foreach (var direction in Directions)
            {
                // Men step forward only: white towards row 0, black towards row 9.
                if (!king && direction.Row != -side) continue;
                for (int to = Step(cell, direction); to >= 0 && board[to] == 0; to = Step(to, direction))
                {
                    moves.Add(new Move(cell, to, Array.Empty<int>()));
                    if (!king) break;
                }
            }
        }
        return moves;
    }

    /// <summary>
    /// Extends a capture from at. Taken pieces stay on the board until the move ends, so they can
    /// neither be jumped twice nor be passed over.
    /// </summary>
    private static void Jumps(sbyte[] board, int from, int at, int side, bool king, List<int> taken, List<Move> captures, ref int longest)
    {
        bool extended = false;
        foreach (var direction in Directions)
        {
            int over = Step(at, direction);
            if (king)
                while (over >= 0 && board[over] == 0) over = Step(over, direction);
            if (over < 0 || Math.Sign(board[over]) != -side || taken.Contains(over)) continue;
            for (int land = Step(over, direction); land >= 0 && board[land] == 0; land = Step(land, direction))
            {
                extended = true;
                taken.Add(over);
                Jumps(board, from, land, side, king, taken, captures, ref longest);
                taken.RemoveAt(taken.Count - 1);
                if (!king) break;
            }
        }
        if (extended || taken.Count == 0 || taken.Count < longest) return;
        longest = taken.Count;
        captures.Add(new Move(from, at, taken.ToArray()));
    }

    /// <summary>
    /// Plays black's move: the best one found by a bounded search, or the only one there is.
    /// </summary>
    public bool PlayComputer()
    {
        LastComputerNodes = 0;
        if (Winner != 0 || WhiteTurn || _legal.Count == 0) return false;
        Move best = _legal[0];
        if (_legal.Count > 1)
        {
            int bestScore = int.MinValue;
            foreach (Move move in _legal)
            {
                var next = (sbyte[])_cells.Clone();
                Apply(next, move);
                int score = -Search(next, 1, 3, int.MinValue + 1, int.MaxValue - 1);
                if (score > bestScore) { bestScore = score; best = move; }
            }
        }
        Play(best);
        return true;
    }

    /// <summary>
    /// Negamax with alpha-beta for side; past the node budget the board is scored statically.
    /// </summary>
    private int Search(sbyte[] board, int side, int depth, int alpha, int beta)
    {
        LastComputerNodes++;
        List<Move> moves = Generate(board, side);
        // No move left loses; a loss found sooner scores worse than one found later.
        if (moves.Count == 0) return -100_000 - depth;
        if (depth == 0 || LastComputerNodes >= ComputerNodeLimit) return side * Evaluate(board);
        int value = int.MinValue + 1;
        foreach (Move move in moves)
        {
            var next = (sbyte[])board.Clone();
            Apply(next, move);
            value = Math.Max(value, -Search(next, -side, depth - 1, -beta, -alpha));
            alpha = Math.Max(alpha, value);
            if (alpha >= beta || LastComputerNodes >= ComputerNodeLimit) break;
        }
        return value;
    }

    /// <summary>
    /// Material from white's side: a man 100 plus a little for each row it has advanced, a king
    /// 300.
    /// </summary>
    private static int Evaluate(sbyte[] board)
    {
        int score = 0;
        for (int cell = 0; cell < board.Length; cell++)
        {
            int row = cell / Size;
            score += board[cell] switch
            {
                1 => 100 + (Size - 1 - row) * 2,
                2 => 300,
                -1 => -100 - row * 2,
                -2 => -300,
                _ => 0,
            };
        }
        return score;
    }
}
