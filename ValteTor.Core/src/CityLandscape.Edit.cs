using System.Buffers;

namespace ValteTor.Core;

public sealed class CityLandscapeEdit
{
    public const float MaximumBrushRadius = 64;

    private const int KeyOrigin = 3584;
    private const int KeyStride = 1024;
    private const int AreaMinimumIndex = 3583;
    private const int AreaMaximumIndex = 4608;

    private readonly CityLandscape _land;
    private readonly Dictionary<(int Rx, int Rz), CityCell[]?> _before = new(CellComparer.Instance);
    private readonly List<(int CellX, int CellZ, float Distance)> _brush = [];
    private Dictionary<int, float>? _remainders;
    private HashSet<int>? _strokeCells;
    private float[]? _beachDistance;
    private short[]? _beachLevel;
    private int _strokeLevel = int.MaxValue;
    private bool _committed;

    internal CityLandscapeEdit(CityLandscape land)
    {
        _land = land;
    }

    public bool Square { get; set; }

    /// <summary>Regions this edit has touched so far.</summary>
    public IReadOnlyCollection<(int Rx, int Rz)> DirtyRegions => _before.Keys;

    /// <summary>
    /// Only the first snapshot of a region is kept, so undo returns to the state before the whole
    /// edit rather than before the latest write. It is cloned so that later writes to the live
    /// array leave it unchanged.
    /// </summary>
    internal void Record(int rx, int rz, CityCell[]? current)
    {
        if (!_before.ContainsKey((rx, rz)))
            _before[(rx, rz)] = current == null ? null : (CityCell[])current.Clone();
    }

    /// <summary>When set, every cell the stroke changes is counted in <see cref="ChangedCells"/>.</summary>
    internal bool CountChanges { get; set; }
    internal int ChangedCells => _changedCells?.Count ?? 0;
    private HashSet<int>? _changedCells;
    /// <summary>
    /// Packs a cell into one int. Flood unpacks it with % and /, which only round-trips while cx -
    /// KeyOrigin lies in [0, KeyStride) and cz - KeyOrigin is not negative. For example, (3600,
    /// 3590) gives 6*1024 + 16 = 6160, and 6160 % 1024 + 3584 = 3600, 6160 / 1024 + 3584 = 3590.
    /// </summary>
    private static int CellKey(int cx, int cz) => (cz - KeyOrigin) * KeyStride + cx - KeyOrigin;

    private bool Write(int cx, int cz, int height, CityGround ground, int water)
    {
        var changed = _land.Write(cx, cz, height, ground, water, this);
        if (changed && CountChanges) (_changedCells ??= []).Add(CellKey(cx, cz));
        return changed;
    }

    /// <summary>Sets one cell directly, without the brush's falloff.</summary>
    internal bool Set(int cx, int cz, int height, CityGround ground, int water) => Write(cx, cz, height, ground, water);

    /// <summary>
    /// The lock callback is asked at the cell's corner in world units, which is twice the cell
    /// index. A null callback leaves every in-area cell free.
    /// </summary>
    private bool Free(int cx, int cz) => CityLandscape.CellInArea(cx, cz) && _land.IsLocked?.Invoke(cx * 2, cz * 2) != true;

    /// <summary>
    /// Smoothstep falloff: 1 at the centre and 0 at the rim. The radius is floored at 2 so that
    /// small brushes do not fade to nothing. For radius 8, distance 4 gives t = 0.5 and a weight of
    /// 0.5.
    /// </summary>
    internal static float Soft(float distance, float radius)
    {
        var t = float.Clamp(1 - distance / float.Max(radius, 2), 0, 1);
        return t * t * (3 - 2 * t);
    }

    private bool Brush(float x, float z, ref float radius)
    {
        _brush.Clear();
        if (_committed || !float.IsFinite(x) || !float.IsFinite(z) || !float.IsFinite(radius)) return false;
        // Cells are 2 units wide with centres at index*2+1, so any point lies within about 1.42 of
        // some centre. That lower clamp means a finite stroke always reaches at least one cell
        // unless it is locked or outside the area.
        radius = float.Clamp(radius, 1.42f, MaximumBrushRadius);
        // The extra cell on each side keeps centres that lie just past the rounded bounds. The
        // distance test below still trims the square to the brush shape.
        var minX = (int)float.Floor((x - radius) / 2) - 1;
        var maxX = (int)float.Floor((x + radius) / 2) + 1;
        var minZ = (int)float.Floor((z - radius) / 2) - 1;
        var maxZ = (int)float.Floor((z + radius) / 2) + 1;

        for (var cz = minZ; cz <= maxZ; ++cz)
        for (var cx = minX; cx <= maxX; ++cx)
        {
            var dx = cx * 2 + 1 - x;
            var dz = cz * 2 + 1 - z;
            var distance = Square
                ? float.Max(float.Abs(dx), float.Abs(dz)) // A square brush.
                : float.Sqrt(dx * dx + dz * dz);
            if (distance <= radius && Free(cx, cz)) _brush.Add((cx, cz, distance));
        }

        // False leaves _brush empty, and every brush operation returns without writing.
        return _brush.Count > 0;
    }

    private static readonly (int Dx, int Dz)[] Neighbours = [(-1, 0), (1, 0), (0, -1), (0, 1)];

    /// <summary>The largest height difference that raising, lowering and flattening may open up against an orthogonal
    /// neighbour.</summary>
    public const int MaximumStep = 48;

    /// <summary>Returns <paramref name="to"/>, held back towards <paramref name="from"/> just enough that it stays within
    /// <see cref="MaximumStep"/> of the orthogonal neighbours.</summary>
    private int Stepped(int cx, int cz, int from, int to)
    {
        if (to == from) return to;
        var lower = int.MaxValue;
        var upper = int.MinValue;
        foreach (var (dx, dz) in Neighbours)
        {
            var neighbour = _land.CellAt(cx + dx, cz + dz).Height;
            lower = int.Min(lower, neighbour);
            upper = int.Max(upper, neighbour);
        }

        // A move that is already past the limit keeps its start height rather than being pushed
        // back. For example, raising from 10 towards 80 with the lowest neighbour at 20 stops at
        // max(10, 68) = 68.
        return to > from
            ? int.Min(to, int.Max(from, lower + MaximumStep))
            : int.Max(to, int.Min(from, upper - MaximumStep));
    }

    public void Raise(float x, float z, float radius, float amount) => Shift(x, z, radius, amount);
    public void Lower(float x, float z, float radius, float amount) => Shift(x, z, radius, -amount);

    private void Shift(float x, float z, float radius, float amount)
    {
        if (!float.IsFinite(amount) || !Brush(x, z, ref radius)) return;
        _remainders ??= [];
        foreach (var (cx, cz, distance) in _brush)
        {
            var key = CellKey(cx, cz);
            // The fractional part is kept per cell across calls within this edit. With amount 0.3
            // at full weight, the cell is written on the fourth call (1.2), which leaves 0.2.
            // Truncate rounds towards zero, so lowering accumulates the same way.
            var desired = _remainders.GetValueOrDefault(key) + amount * Soft(distance, radius);
            var whole = (int)float.Truncate(desired);
            _remainders[key] = desired - whole;

            // Dragging slowly still accumulates, so several small steps add up to a whole one.
            if (whole == 0) continue;
            var cell = _land.CellAt(cx, cz);
            Write(cx, cz, Stepped(cx, cz, cell.Height, cell.Height + whole), cell.Ground, cell.Water);
        }
    }

    public void Flatten(float x, float z, float radius, int height)
    {
        if (!Brush(x, z, ref radius)) return;
        foreach (var (cx, cz, distance) in _brush)
        {
            var cell = _land.CellAt(cx, cz);
            // Doubling the falloff gives the inner half of the brush the full effect, and only the
            // outer half blends.
            var amount = float.Min(1, Soft(distance, radius) * 2);
            Write(cx, cz, Stepped(cx, cz, cell.Height, (int)float.Round(cell.Height + (height - cell.Height) * amount)), cell.Ground, cell.Water);
        }
    }

    public void Smooth(float x, float z, float radius)
    {
        if (!Brush(x, z, ref radius)) return;
        // All heights are computed first and written in a second pass, so each average reads the
        // heights from before this stroke rather than ones it has just written.
        var blended = new int[_brush.Count];
        for (var i = 0; i < _brush.Count; ++i)
        {
            var (cx, cz, distance) = _brush[i];
            // Averaging cell heights and nowhere else handles corners and diagonal ridges as well as plain slopes,
            // and cannot create a step because the result is always inside the range of the cells it averages.
            var sum = 0;
            for (var dz = -1; dz <= 1; ++dz)
            for (var dx = -1; dx <= 1; ++dx)
                sum += _land.CellAt(cx + dx, cz + dz).Height;

            var current = _land.CellAt(cx, cz).Height;
            blended[i] = (int)float.Round(current + (sum / 9f - current) * float.Min(1, Soft(distance, radius) * 2));
        }

        for (var i = 0; i < _brush.Count; ++i)
        {
            var (cx, cz, _) = _brush[i];
            var cell = _land.CellAt(cx, cz);
            Write(cx, cz, blended[i], cell.Ground, cell.Water);
        }
    }

    /// <summary>Paints the block standing on the ground — grass, sand, soil, stone and so on.</summary>
    public void Paint(float x, float z, float radius, CityGround ground)
    {
        if (!CityGrounds.IsValid(ground) || !Brush(x, z, ref radius)) return;
        foreach (var (cx, cz, _) in _brush)
        {
            var cell = _land.CellAt(cx, cz);
            Write(cx, cz, cell.Height, ground, cell.Water);
        }
    }

    public void RemoveWater(float x, float z, float radius)
    {
        if (!Brush(x, z, ref radius)) return;
        foreach (var (cx, cz, _) in _brush)
        {
            var cell = _land.CellAt(cx, cz);
            if (cell.Water >= 0) Write(cx, cz, cell.Height, cell.Ground, -1);
        }
    }

    // A lake or river floods the brush up to the lowest land just outside it; a wide brush keeps a dry bank at its rim.

    public void Lake(float x, float z, float radius) => Flood(x, z, radius, river: false);
    public void River(float x, float z, float radius) => Flood(x, z, radius, river: true);

    private void Flood(float x, float z, float radius, bool river)
    {
        if (!Brush(x, z, ref radius)) return;
        _strokeCells ??= [];
        var strokeLevel = int.MaxValue;

        // The level comes from the ring of cells just outside the brush, leaving out cells this stroke has already
        // flooded, so that a brush sliding along keeps one level.
        var mapBrush = (int)float.Ceiling((radius + 3) / 2) + 1;
        var mapX = (int)float.Floor(x / 2);
        var mapZ = (int)float.Floor(z / 2);
        for (var rz = mapZ - mapBrush; rz <= mapZ + mapBrush; ++rz)
        for (var rx = mapX - mapBrush; rx <= mapX + mapBrush; ++rx)
        {
            var sdx = rx * 2 + 1 - x;
            var sdz = rz * 2 + 1 - z;
            var distance = sdx * sdx + sdz * sdz;
            // Only centres in the ring outside the brush, up to 2.9 units beyond its rim, take
            // part in the level.
            if (distance <= radius * radius || distance > (radius + 2.9f) * (radius + 2.9f)) continue;
            if (!CityLandscape.CellInArea(rx, rz) || !_strokeCells.Contains(CellKey(rx, rz)))
            {
                var cell = _land.CellAt(rx, rz);
                // A wet cell offers its water surface. A dry cell offers one below its height, so
                // the water cannot rise above the lowest bank.
                strokeLevel = int.Min(strokeLevel, cell.Water > cell.Height ? cell.Water : cell.Height - 1);
            }
        }

        // _strokeLevel carries over between calls of this edit and only ever falls. A stroke with
        // no usable ring cell therefore still uses the level found earlier, and returns only if no
        // earlier level exists.
        strokeLevel = int.Min(_strokeLevel, strokeLevel);
        if (strokeLevel == int.MaxValue) return;
        // Keeps the level at least one above the landscape's minimum, so that a bed at level - 1
        // still fits.
        strokeLevel = int.Max(strokeLevel, _land.MinimumHeight + 1);
        // When a lake stroke finds a lower level, the cells it has already flooded are brought down to it.
        var relax = !river && _strokeLevel != int.MaxValue && strokeLevel < _strokeLevel;
        _strokeLevel = strokeLevel;
        var wide = radius >= 4;

        foreach (var (cx, cz, distance) in _brush)
        {
            var cell = _land.CellAt(cx, cz);
            if (wide && radius - distance < 2)
            {
                // The rim of a wide brush becomes a dry bank no higher than the level; water already there stays.
                if (cell.Water <= cell.Height)
                {
                    Write(cx, cz, int.Min(cell.Height, strokeLevel), cell.Ground, -1);
                }
            }
            else
            {
                // The bed lies below the level, up to two steps deeper towards the middle of a wide brush.
                var back = wide ? int.Clamp((int)((radius - distance - 2) / 3), 0, 2) : 0;
                Write(cx, cz, int.Min(cell.Height, strokeLevel - 1 - back), cell.Ground, strokeLevel);
            }
            _strokeCells.Add(CellKey(cx, cz));
        }

        if (!relax) return;
        // This lowers every cell the edit has flooded so far, not only the current brush, so that
        // the surface stays at one level.
        foreach (var key in _strokeCells)
        {
            var cx = key % KeyStride + KeyOrigin;
            var cz = key / KeyStride + KeyOrigin;
            var cell = _land.CellAt(cx, cz);
            if (cell.Water > cell.Height)
            {
                Write(cx, cz, int.Min(cell.Height, strokeLevel - 1), cell.Ground, strokeLevel);
            }
            else
            {
                Write(cx, cz, int.Min(cell.Height, strokeLevel), cell.Ground, -1);
            }
        }
    }

    public void Sea(float x, float z, float radius)
    {
        if (!Brush(x, z, ref radius)) return;
        // Sea floors reach SeaLevel - 6 at the centre. At depth = Shore the floor sits at SeaLevel
        // - 1, and the shore band between slopes higher ground down towards SeaLevel.
        const int SeaLevel = 34;
        const float Shore = .3f;
        foreach (var (cx, cz, distance) in _brush)
        {
            var cell = _land.CellAt(cx, cz);
            var depth = float.Clamp(1 - distance / radius, 0, 1);
            // The outer part of the brush slopes down to the sea level; inside it the floor drops up to five more steps.
            int height = cell.Height;
            if (depth >= Shore)
                height = int.Min(height, SeaLevel - 1 - (int)float.Round((depth - Shore) / .7f * 5));
            else if (height > SeaLevel)
                height = (int)float.Round(height + (SeaLevel - height) * depth / Shore);
            // Cells within one step above the sea become sand. Cells left below the sea level are
            // given water at it, and higher cells keep their water.
            Write(cx, cz, height, height <= SeaLevel + 1 ? CityGround.Sand : cell.Ground, height >= SeaLevel ? cell.Water : SeaLevel);
        }
    }
    public void Beach(float x, float z, float radius)
    {
        if (!Brush(x, z, ref radius)) return;

        // Distances to the nearest water are measured over a margin around the brush, so water just outside it still counts.
        const float Reach = 16;
        var left = (int)float.Floor((x - radius - Reach) / 2);
        var top = (int)float.Floor((z - radius - Reach) / 2);
        // Side of the square grid in cells, covering the brush plus Reach on every side with two
        // spare cells.
        var size = (int)float.Ceiling((radius + Reach) * 2 / 2) + 2;

        var capacity = size * size;
        // The buffers are reused across calls and only ever grow. Only the first size*size entries
        // are meaningful.
        if (_beachDistance is null || _beachDistance.Length < capacity)
        {
            _beachDistance = new float[capacity];
            _beachLevel = new short[capacity];
        }
        var distances = _beachDistance;
        var levels = _beachLevel!;

        // Relaxes a cell's distance through a neighbour and carries over the water level of the
        // nearest source.
        void From(int index, int other, float step)
        {
            var reached = distances[other] + step;
            if (reached >= distances[index]) return;
            distances[index] = reached;
            levels[index] = levels[other];
        }

        for (var j = 0; j < size; ++j)
        for (var i = 0; i < size; ++i)
        {
            var cell = _land.CellAt(left + i, top + j);
            var isWater = cell.Water > cell.Height;
            distances[j * size + i] = isWater ? 0 : float.PositiveInfinity;
            levels[j * size + i] = isWater ? cell.Water : (short)-1;
        }

        // Two-pass chamfer distance transform: forward from the top left, then backward from the
        // bottom right. Orthogonal steps cost one cell width (2), and diagonal steps cost 2.83,
        // about 2√2. Both passes are needed for distances to flow in every direction.
        for (var j = 0; j < size; ++j)
        for (var i = 0; i < size; ++i)
        {
            var index = j * size + i;
            if (i > 0) From(index, index - 1, 2);
            if (j > 0)
            {
                From(index, index - size, 2);
                if (i > 0) From(index, index - size - 1, 2.83f);
                if (i < size - 1) From(index, index - size + 1, 2.83f);
            }
        }

        for (var j = size - 1; j >= 0; --j)
        for (var i = size - 1; i >= 0; --i)
        {
            var index = j * size + i;
            if (i < size - 1) From(index, index + 1, 2);
            if (j < size - 1)
            {
                From(index, index + size, 2);
                if (i < size - 1) From(index, index + size + 1, 2.83f);
                if (i > 0) From(index, index + size - 1, 2.83f);
            }
        }

        foreach (var (cx, cz, distance) in _brush)
        {
            var cell = _land.CellAt(cx, cz);
            var i = cx - left;
            var j = cz - top;
            int height = cell.Height;
            // Cells that are already wet, fall outside the grid, or have no water reachable in the
            // grid keep their height, though all of them are still painted sand.
            if (cell.Water <= cell.Height && i >= 0 && j >= 0 && i < size && j < size && levels[j * size + i] >= 0)
            {
                var level = levels[j * size + i];
                // The beach rises one step for every 3 units from the water. For example, 9 units
                // from water at level 30 allows height 33. Land lower than the water is raised to
                // its level.
                var target = level + (int)(distances[j * size + i] / 3);
                if (height > target) height = (int)float.Round(height + (target - height) * float.Min(1, Soft(distance, radius) * 2));
                else if (height < level) height = level;
            }
            Write(cx, cz, height, CityGround.Sand, cell.Water);
        }
    }

    /// <summary>Sets every cell in the rectangle to one height and pulls the ring of cells around it halfway towards that
    /// height.</summary>
    public void LevelRect(float minX, float minZ, float maxX, float maxZ, int height, CityGround? ground = null)
    {
        // The 2048-unit limit bounds how many cells one call can touch.
        if (_committed
            || !float.IsFinite(minX) || !float.IsFinite(minZ) || !float.IsFinite(maxX) || !float.IsFinite(maxZ)
            || minX > maxX || minZ > maxZ || maxX - minX > 2048 || maxZ - minZ > 2048)
            return;
        var left = (int)float.Floor(minX / 2);
        // Ceiling minus one includes every cell that overlaps the rectangle, and excludes a cell
        // that only touches its far edge.
        var right = (int)float.Ceiling(maxX / 2) - 1;
        var top = (int)float.Floor(minZ / 2);
        var bottom = (int)float.Ceiling(maxZ / 2) - 1;
        for (var rz = top - 1; rz <= bottom + 1; ++rz)
        for (var rx = left - 1; rx <= right + 1; ++rx)
        {
            // The loop reaches one cell beyond the rectangle to ease the surrounding ring.
            if (!Free(rx, rz)) continue;
            var cell = _land.CellAt(rx, rz);
            if (rx >= left && rx <= right && rz >= top && rz <= bottom) Write(rx, rz, height, ground ?? cell.Ground, -1);
            else if (int.Abs(cell.Height - height) > 1) Write(rx, rz, (int)float.Round((cell.Height + height) * .5f), cell.Ground, cell.Water);
        }
    }

    /// <summary>Lays a street along the segment, sloping evenly from the ground at one end to the ground at the other, and
    /// eases the ground beside it to within one step of it.</summary>
    public void Road(float x0, float z0, float x1, float z1, float width, CityGround ground)
    {
        // Takes the water surface where it is above the ground, so that a street over water starts
        // at the surface.
        static int Top(CityLandscape land, float x, float z)
        {
            var cell = land.Cell((int)float.Floor(x), (int)float.Floor(z));
            return Math.Max(cell.Height, cell.Water);
        }
        if (_committed || !float.IsFinite(x0) || !float.IsFinite(z0) || !float.IsFinite(x1) || !float.IsFinite(z1) || !float.IsFinite(width) || !CityGrounds.IsValid(ground))
            return;
        width = float.Clamp(width, 2, MaximumBrushRadius);

        var half = width / 2;
        var dx = x1 - x0;
        var dz = z1 - z0;
        var length = dx * dx + dz * dz;
        var start = Top(_land, x0, z0);
        var end = Top(_land, x1, z1);

        var minCx = (int)float.Floor((Math.Min(x0, x1) - half) / 2) - 1;
        var maxCx = (int)float.Floor((Math.Max(x0, x1) + half) / 2) + 1;
        var minCz = (int)float.Floor((Math.Min(z0, z1) - half) / 2) - 1;
        var maxCz = (int)float.Floor((Math.Max(z0, z1) + half) / 2) + 1;
        // Keeps the loop within the cell index range of the area, so the bounds stay small even
        // for far-away inputs.
        minCx = Math.Max(minCx, AreaMinimumIndex); minCz = Math.Max(minCz, AreaMinimumIndex);
        maxCx = Math.Min(maxCx, AreaMaximumIndex); maxCz = Math.Min(maxCz, AreaMaximumIndex);

        for (var cz = minCz; cz <= maxCz; ++cz)
        for (var cx = minCx; cx <= maxCx; ++cx)
        {
            if (!Free(cx, cz)) continue;
            var px = cx * 2 + 1 - x0; // The cell's own centre, not its corner.
            var pz = cz * 2 + 1 - z0;
            // t is the projection of the cell centre onto the segment, clamped to the ends. A
            // zero-length segment uses its start, which gives a round patch.
            var t = length > 0 ? float.Clamp((px * dx + pz * dz) / length, 0, 1) : 0;
            var offx = px - t * dx;
            var offz = pz - t * dz;
            var distance = float.Sqrt(offx * offx + offz * offz);
            if (distance > half + 2.9f) continue;
            var level = (int)float.Round(start + (end - start) * t);
            var cell = _land.CellAt(cx, cz);
            // Even a width of 2 gives a half of at least 1, so a thin street always covers the
            // cells its centre line passes through.
            if (distance <= Math.Max(half, 1))
                Write(cx, cz, level, ground, -1);
            else if (int.Abs(cell.Height - level) > 1) // Beside the street the ground is brought to within one step of it.
                Write(cx, cz, level + int.Sign(cell.Height - level), cell.Ground, cell.Water);
        }
    }

    /// <summary>Gives the cells a removed street covered with asphalt their original ground back, except where another
    /// street still covers them.</summary>
    /// <param name="stillRoad">True where another street still covers the given point.</param>
    public void ClearRoadBed(float x0, float z0, float x1, float z1, float half, Func<float, float, bool> stillRoad)
    {
        if (_committed || !float.IsFinite(x0) || !float.IsFinite(z0) || !float.IsFinite(x1) || !float.IsFinite(z1) || !float.IsFinite(half))
            return;
        foreach (var (cx, cz, _, distance) in NearLine(x0, z0, x1, z1, half))
        {
            var cell = _land.CellAt(cx, cz);
            // Only cells lying wholly inside the street and made of asphalt are the street's own.
            if (distance + 1.42f > half || cell.Ground != CityGround.Asphalt) continue;
            // The point passed is the cell centre in world units.
            if (stillRoad.Invoke(cx * 2 + 1, cz * 2 + 1)) continue;
            // The baseline ground at the cell's corner is restored.
            Write(cx, cz, cell.Height, _land.Baseline(cx * 2, cz * 2).Ground, cell.Water);
        }
    }

    /// <summary>Cuts a street's bed into the land: cells within a metre of the street go to its sloping level, with asphalt
    /// under the street itself, and the ground farther out is eased to within one step of it.</summary>
    public void RoadBed(float x0, float z0, float x1, float z1, float half)
    {
        static int Top(CityLandscape land, float x, float z)
        {
            var cell = land.Cell((int)float.Floor(x), (int)float.Floor(z));
            return Math.Max(cell.Height, cell.Water);
        }
        if (_committed || !float.IsFinite(x0) || !float.IsFinite(z0) || !float.IsFinite(x1) || !float.IsFinite(z1) || !float.IsFinite(half))
            return;
        var dx = x1 - x0;
        var dz = z1 - z0;
        var start = Top(_land, x0, z0);
        var end = Top(_land, x1, z1);
        // The extra 4 units bring in the shoulder of ground that is eased towards the street.
        foreach (var (cx, cz, t, distance) in NearLine(x0, z0, x1, z1, half + 4))
        {
            var level = (int)float.Round(start + (end - start) * t);
            var cell = _land.CellAt(cx, cz);
            if (distance <= half + 1)
                // Only cells lying wholly inside the street become asphalt.
                Write(cx, cz, level, distance + 1.42f <= half ? CityGround.Asphalt : cell.Ground, -1);
            else if (int.Abs(cell.Height - level) > 1)
                Write(cx, cz, level + int.Sign(cell.Height - level), cell.Ground, cell.Water);
        }
    }

    /// <summary>Enumerates the free columns within <paramref name="reach"/> of the segment from (x0,z0) to (x1,z1).</summary>
    private IEnumerable<(int Cx, int Cz, float T, float Distance)> NearLine(float x0, float z0, float x1, float z1, float reach)
    {
        var dx = x1 - x0;
        var dz = z1 - z0;
        var length = dx * dx + dz * dz;
        var minCx = Math.Max((int)float.Floor((Math.Min(x0, x1) - reach) / 2) - 1, AreaMinimumIndex);
        var maxCx = Math.Min((int)float.Floor((Math.Max(x0, x1) + reach) / 2) + 1, AreaMaximumIndex);
        var minCz = Math.Max((int)float.Floor((Math.Min(z0, z1) - reach) / 2) - 1, AreaMinimumIndex);
        var maxCz = Math.Min((int)float.Floor((Math.Max(z0, z1) + reach) / 2) + 1, AreaMaximumIndex);
        for (var cz = minCz; cz <= maxCz; ++cz)
        for (var cx = minCx; cx <= maxCx; ++cx)
        {
            if (!Free(cx, cz)) continue;
            var px = cx * 2 + 1 - x0;
            var pz = cz * 2 + 1 - z0;
            var t = length > 0 ? float.Clamp((px * dx + pz * dz) / length, 0, 1) : 0;
            var offx = px - t * dx;
            var offz = pz - t * dz;
            var distance = float.Sqrt(offx * offx + offz * offz);
            if (distance <= reach) yield return (cx, cz, t, distance);
        }
    }

    public CityLandscapeUndo Commit()
    {
        // After this, every brush and street call returns without writing, so the recorded
        // snapshots stay complete.
        _committed = true;
        var regions = new List<(int, int)>(_before.Count);
        var before = new List<CityCell[]?>(_before.Count);
        var after = new List<CityCell[]?>(_before.Count);
        foreach (var ((rx, rz), was) in _before)
        {
            // SettleRegion gives the region's final state. Regions whose before and after agree,
            // including those that are absent in both, are left out of the undo.
            var now = _land.SettleRegion(rx, rz);
            if (was is null && now is null) continue;
            if (was is not null && now is not null && was.AsSpan().SequenceEqual(now)) continue;
            regions.Add((rx, rz));
            before.Add(was);
            after.Add(now);
        }
        return new(regions.ToArray(), before.ToArray(), after.ToArray());
    }
}

public sealed class CityLandscapeUndo
{
    private const int CellBytes = 6;
    private const int RegionBytes = 408;
    private readonly (int Rx, int Rz)[] _regions;
    internal readonly CityCell[]?[] Before;
    internal readonly CityCell[]?[] After;

    public IReadOnlyCollection<(int Rx, int Rz)> Regions => _regions;
    public long Bytes { get; }

    internal CityLandscapeUndo(
        (int Rx, int Rz)[] regions,
        CityCell[]?[] before,
        CityCell[]?[] after)
    {
        _regions = regions;
        Before = before;
        After = after;
        // An estimate of the memory held: per region the 8-byte key plus two references, and
        // RegionBytes for each snapshot present.
        var bytes = (long)regions.Length * (8 + 2 * IntPtr.Size);
        for (var i = 0; i < regions.Length; ++i)
            bytes += (before[i] is null ? 0 : RegionBytes)
                + (after[i] is null ? 0 : RegionBytes);
        Bytes = bytes;
    }
}
