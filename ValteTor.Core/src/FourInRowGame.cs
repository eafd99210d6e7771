/*
 * Plays four-in-a-row on a 7 × 6 grid between a human (piece 1) and the computer (piece 2). The
 * grid is stored row-major with row 0 at the top, and `Winner` set to 3 means a draw. `Drop`
 * places a piece for whoever's turn it is and checks for a win through the landing cell.
 * `PlayComputer` takes an immediate win first, then blocks the human's immediate win. Otherwise it
 * runs a depth-limited alpha-beta search over a cloned board, capped by a shared node budget.
 */
namespace ValteTor.Core;

public sealed class FourInRowGame
{
    public const int Columns = 7;
    public const int Rows = 6;
    public const int ComputerNodeLimit = 5_000;
    /// <summary>
    /// Centre-out order makes good moves come first, which helps pruning. It also decides ties,
    /// because only a strictly better score replaces the current best.
    /// </summary>
    private static readonly int[] PreferredColumns = [3, 2, 4, 1, 5, 0, 6];

    private readonly byte[] _cells = new byte[Rows * Columns];
    /// <summary>
    /// A read-only wrapper over `_cells`, so callers see each move without being able to edit the
    /// board.
    /// </summary>
    private readonly IReadOnlyList<byte> _view;
    private int _filled;
    public IReadOnlyList<byte> Cells => _view;
    public bool HumanTurn { get; private set; } = true;
    public int Winner { get; private set; }
    public int LastComputerNodes { get; private set; }

    public FourInRowGame() => _view = Array.AsReadOnly(_cells);

    /// <summary>
    /// Returns false once the game is over, or for an invalid or full column. The turn flips even
    /// on the winning move.
    /// </summary>
    public bool Drop(int column)
    {
        if (Winner != 0) return false;
        int landing = Landing(_cells, column);
        if (landing < 0) return false;
        byte piece = HumanTurn ? (byte)1 : (byte)2;
        _cells[landing] = piece;
        _filled++;
        HumanTurn = !HumanTurn;
        if (Four(_cells, landing, piece)) Winner = piece;
        else if (_filled == _cells.Length) Winner = 3;
        return true;
    }

    /// <summary>
    /// Scans from the bottom row upward and returns the cell index, not the row; -1 means the
    /// column is off the board or full.
    /// </summary>
    private static int Landing(byte[] board, int column)
    {
        if (column is < 0 or >= Columns) return -1;
        for (int row = Rows - 1; row >= 0; row--)
            if (board[row * Columns + column] == 0)
                return row * Columns + column;
        return -1;
    }

    /// <summary>
    /// Directions 0 through 3 are horizontal, vertical and the two diagonals (dr, dc) = (1, 1) and
    /// (1, -1). The count starts at 1 for the new piece and extends both ways from it.
    /// </summary>
    private static bool Four(byte[] board, int cell, byte piece)
    {
        int row = cell / Columns, column = cell % Columns;
        for (int direction = 0; direction < 4; direction++)
        {
            int dr = direction != 0 ? 1 : 0;
            int dc = direction switch { 1 => 0, 3 => -1, _ => 1 };
            int count = 1;
            for (int sign = -1; sign <= 1; sign += 2)
            {
                int r = row + dr * sign, c = column + dc * sign;
                while (r is >= 0 and < Rows && c is >= 0 and < Columns
                    && board[r * Columns + c] == piece)
                { count++; r += dr * sign; c += dc * sign; }
            }
            if (count >= 4) return true;
        }
        return false;
    }

    public bool PlayComputer()
    {
        LastComputerNodes = 0;
        if (Winner != 0 || HumanTurn) return false;
        // The clone lets trial moves be placed and undone without touching the live board.
        var board = (byte[])_cells.Clone();
        int winning = Immediate(board, 2);
        if (winning >= 0) return Drop(winning);
        int block = Immediate(board, 1);
        if (block >= 0) return Drop(block);
        int best = -1, bestScore = int.MinValue;
        foreach (int column in PreferredColumns)
        {
            int cell = Landing(board, column);
            if (cell < 0) continue;
            board[cell] = 2;
            // The computer's trial piece is already placed, so the human moves next with one more
            // cell filled, searching 4 plies beyond this move.
            int score = Search(board, 4, false, int.MinValue + 1, int.MaxValue - 1, _filled + 1);
            board[cell] = 0;
            if (score > bestScore) { bestScore = score; best = column; }
        }
        return best >= 0 && Drop(best);
    }

    private static int Immediate(byte[] board, byte piece)
    {
        foreach (int column in PreferredColumns)
        {
            int cell = Landing(board, column);
            if (cell < 0) continue;
            board[cell] = piece;
            bool winner = Four(board, cell, piece);
            board[cell] = 0;
            if (winner) return column;
        }
        return -1;
    }

    /// <summary>
    /// `LastComputerNodes` is shared by every root column. Once the limit is reached, the remaining
    /// positions get only a static evaluation, so columns later in the order may be scored more
    /// shallowly.
    /// </summary>
    private int Search(byte[] board, int depth, bool computer, int alpha, int beta, int filled)
    {
        if (LastComputerNodes >= ComputerNodeLimit) return Evaluate(board);
        LastComputerNodes++;
        // A full board scores 0 (a draw) before any evaluation.
        if (depth == 0 || filled == board.Length) return filled == board.Length ? 0 : Evaluate(board);
        int value = computer ? int.MinValue + 1 : int.MaxValue - 1;
        byte piece = computer ? (byte)2 : (byte)1;
        foreach (int column in PreferredColumns)
        {
            int cell = Landing(board, column);
            if (cell < 0) continue;
            board[cell] = piece;
            // Adding `depth` makes an earlier win worth more, and an earlier loss worse, than a
            // later one.
            int result = Four(board, cell, piece)
                ? (computer ? 100_000 + depth : -100_000 - depth)
                : Search(board, depth - 1, !computer, alpha, beta, filled + 1);
            board[cell] = 0;
            value = computer ? Math.Max(value, result) : Math.Min(value, result);
            if (computer) alpha = Math.Max(alpha, value);
            else beta = Math.Min(beta, value);
            if (alpha >= beta || LastComputerNodes >= ComputerNodeLimit) break;
        }
        return value;
    }

    /// <summary>
    /// Each centre-column piece is worth ±3. Each window of four holding only one player's pieces
    /// scores by how full it is, and a human three-in-a-window weighs 50 against the computer's 40.
    /// </summary>
    private static int Evaluate(byte[] board)
    {
        int score = 0;
        for (int row = 0; row < Rows; row++)
            if (board[row * Columns + 3] != 0)
                score += board[row * Columns + 3] == 2 ? 3 : -3;
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
                for (int direction = 0; direction < 4; direction++)
                {
                    int dr = direction != 0 ? 1 : 0;
                    int dc = direction switch { 1 => 0, 3 => -1, _ => 1 };
                    // Skips windows whose fourth cell would fall off the board; for direction 3
                    // this means column + dc × 3 below 0.
                    if (row + dr * 3 >= Rows || column + dc * 3 is < 0 or >= Columns) continue;
                    int aiCount = 0, humanCount = 0;
                    for (int step = 0; step < 4; step++)
                    {
                        byte value = board[(row + dr * step) * Columns + column + dc * step];
                        if (value == 1) humanCount++;
                        else if (value == 2) aiCount++;
                    }
                    if (humanCount == 0) score += aiCount == 3 ? 40 : aiCount == 2 ? 8 : aiCount;
                    else if (aiCount == 0) score -= humanCount == 3 ? 50 : humanCount == 2 ? 8 : humanCount;
                }
        return score;
    }
}
