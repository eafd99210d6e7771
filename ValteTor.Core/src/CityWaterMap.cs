using System.Diagnostics;

namespace ValteTor.Core;

// One bounded bitmap of the water around the player, so mesh vertices and shore foam
// don't each need their own terrain sample. Built at most a few rows per call.
public sealed class CityWaterMap
{
    public const int Side = 256;
    public const int BytesPerCell = 2;
    public const int MaximumLevels = 4;
    // How finely one depth step resolves.
    public const float DepthUnit = 0.125f;

    public CityWaterMap(int cellMetres)
    {
        // An even size of at least 2 keeps the half-cell offset in FillRow a whole number.
        if (cellMetres < 2 || (cellMetres & 1) != 0)
        {
            throw new ArgumentOutOfRangeException(nameof(cellMetres));
        }

        CellMetres = cellMetres;
    }

    public int CellMetres { get; }
    public int X { get; private set; }
    public int Z { get; private set; }
    // (level index + 1) per cell, zero when dry; a second byte carries depth as whole
    // steps of DepthUnit, clamped to 255.
    public byte[] Cells { get; private set; }
    // The levels the byte indexes -- at most four; anything past four takes the last one.
    public float[] Levels { get; private set; } = [];
    // Goes up by one whenever Cells is worth uploading again.
    public int Id { get; private set; }

    private byte[] _next;
    private int _row = -1;
    private int _nextX;
    private int _nextZ;
    private long _nextRevision;
    /// <summary>
    /// Starts at long.MinValue so no real revision can match before the first finished build.
    /// </summary>
    private long _revision = long.MinValue;
    private readonly List<float> _nextLevels = new(MaximumLevels);

    // The map's corner, snapped to a quarter of its side.
    public int Snapped(float focus)
    {
        int side = Side * CellMetres;
        int step = side / 4;
        // With 4 m cells the map spans 1024 m and snaps in 256 m steps; a focus of 700 gives (700
        // - 512) / 256 = 0.73, rounded to 1, so the corner is at 256.
        return (int)MathF.Round((focus - side * 0.5f) / step) * step;
    }

    // True while a rebuild is still under way -- at most a few rows a call, so the map
    // trails a moving player by a blink rather than stalling.
    public bool Step(BrickPartsTerrainSource source, float focusX, float focusZ,
        long revision, double milliseconds)
    {
        if (_row < 0)
        {
            int nextX = Snapped(focusX), nextZ = Snapped(focusZ);
            // Id starts at zero, so the first call always builds even when the focus snaps to the
            // origin and the revision matches.
            if (Id > 0 && nextX == X && nextZ == Z && revision == _revision)
            {
                return false;
            }

            _nextX = nextX;
            _nextZ = nextZ;
            _row = 0;
            _nextRevision = revision;
            _nextLevels.Clear();
            // Allocated once and reused; Cells stays null until the first build completes.
            _next ??= new byte[Side * Side * BytesPerCell];
        }

        var watch = Stopwatch.GetTimestamp();
        while (_row < Side)
        {
            FillRow(source, _row++);
            // At least one row is filled per call, so a zero or negative budget still makes
            // progress.
            if (Stopwatch.GetElapsedTime(watch).TotalMilliseconds >= milliseconds)
            {
                if (_row < Side)
                {
                    return true;
                }
                break;
            }
        }

        (Cells, _next) = (_next, Cells);
        (X, Z) = (_nextX, _nextZ);
        _revision = _nextRevision;
        Levels = [.. _nextLevels];
        Id++;
        _row = -1;
        return false;
    }

    private void FillRow(BrickPartsTerrainSource source, int row)
    {
        int offset = CellMetres / 2;
        int cell = row * Side * BytesPerCell;
        // Samples the cell centre, rounded down to an even world coordinate; with 4 m cells, row 3
        // of a map at z = 512 samples 512 + 12 + 2 = 526.
        int worldZ = (_nextZ + row * CellMetres + offset) & ~1;
        for (int column = 0; column < Side; column++, cell += BytesPerCell)
        {
            int worldX = (_nextX + column * CellMetres + offset) & ~1;
            // Anything outside 0 to 16384 on either axis reads as dry rather than querying the
            // source.
            if (worldX < 0 || worldZ < 0 || worldX >= 16 * 1024 || worldZ >= 16 * 1024 ||
                !source.HasWater(worldX, worldZ))
            {
                _next[cell] = 0;
                _next[cell + 1] = 0;
                continue;
            }
            float level = source.WaterLayer(worldX, worldZ) + 1;
            // With four levels already seen, a fifth distinct height shares the last index, so its
            // level byte names a height it doesn't hold.
            _next[cell] = (byte)(LevelNumber(level) + 1);
            // Depth is in DepthUnit steps: water 1 m over the ground stores 8; dry-above-water
            // ground clamps to 0 and anything past 31.875 m to 255.
            _next[cell + 1] = (byte)Math.Clamp((level - source.GroundTop(worldX, worldZ)) / DepthUnit, 0, 255);
        }
    }

    private int LevelNumber(float level)
    {
        for (int index = 0; index < _nextLevels.Count; index++)
        {
            if (_nextLevels[index] == level)
            {
                return index;
            }
        }

        // Only reached for a height not seen yet.
        if (_nextLevels.Count == MaximumLevels)
        {
            return MaximumLevels - 1;
        }

        _nextLevels.Add(level);
        return _nextLevels.Count - 1;
    }
}
