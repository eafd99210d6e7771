/*
 * Emits three kinds of scene geometry: a Tinker Mage actor, a ring-and-crown marker for an active
 * king-of-the-hill zone, and a chess venue with its seated spectators, board sign, pieces and move
 * highlights. The Tinker path picks one of three renderings depending on edition rules, and builds
 * its box silhouette by rotating local boxes by the yaw. EmitChess checks that the venue exists
 * and is in range, then draws the decor, then the static pieces and marks, then the held piece,
 * gliding pieces and focus. Before each group of chess parts is emitted, BoardPartGroup (when set)
 * receives a label for that group.
 */
using System.Numerics;
using ValteTor.Core;
using static ValteTor.Core.Simulation;

namespace ValteTor.Render;

/// <summary>
/// Writes the non-terrain, non-world-pool geometry of a scene into a mutable mesh: own
/// actors, NPCs, pickups, particles, parkour, vehicles, death overlays, and the local view
/// weapon. Owns no GPU state — the caller supplies the [mesh] and optional material emitters.
/// </summary>
public sealed partial class SceneGeometryWriter
{
    /// <summary>
    /// Tinker Mage: Telvatec-derived wizard silhouette — robe, boots, hat brim, cape wings,
    /// staff and crystal.
    /// </summary>
    public void EmitTinker3D(Vector3 pos, float yaw, float wingFlap)
    {
        // When the edition draws actors as brick minifigures, the figure comes from
        // EmitMinifigure3D, animated from simulation time times four, and the box silhouette below
        // is never built.
        if (GameEditionRules.For(_atlas.Edition).ActorStyle == ActorVisualStyle.BrickMinifigure)
        {
            EmitMinifigure3D(pos, yaw, Tile.BrickModel19, Tile.BrickModel41, Tile.BrickModel48,
                             phase: TimeSeconds * 4f, emote: Emote.None, figure: -1, action: null,
                             extra: PlayerExtra.AviatorGoggles, extraTile: Tile.BrickModel04, locomotion: null);
            return;
        }
        using ActorGeometryScope paintScope = new(this);
        // The yaw's cosine and sine are computed once and shared by every Box call.
        float cy = MathF.Cos(yaw), sy = MathF.Sin(yaw), ox = pos.X, oy = pos.Y, oz = pos.Z;
        // Takes a centre and size in actor-local space, writes the eight rotated and translated
        // corners into _corner, then hands them to AddBoxCorners.
        void Box(float cx, float cy_, float cz_, float sx, float sy_, float sz, Tile tile)
        {
            float hx = sx * 0.5f, hy = sy_ * 0.5f, hz = sz * 0.5f;
            for (int i = 0; i < 8; i++)
            {
                // Bit 4 picks the x sign, bit 2 the y sign and bit 1 the z sign, so i=0 is the
                // (-,-,-) corner and i=7 is (+,+,+).
                float lx = cx + ((i & 4) != 0 ? hx : -hx), ly = cy_ + ((i & 2) != 0 ? hy : -hy), lz = cz_ + ((i & 1) != 0 ? hz : -hz);
                // Rotates about Y: at yaw 0 this is a plain offset; at yaw π/2, local (lx, lz)
                // lands at world (ox + lz, oz - lx).
                _corner[i] = new Vector3(ox + lz * sy + lx * cy, oy + ly, oz + lz * cy - lx * sy);
            }
            AddBoxCorners(tile);
        }
        // This check comes after the paint scope is opened, so the scope also spans the
        // brick-scene path.
        if (BrickEdition && !_ordinaryActorGeometry)
        {
            EmitBrickScene(BrickSceneKind.Person, pos, yaw, 0f, 0f, Tile.BrickModel48,
                           false, 1f, false, -1);
            return;
        }
        // Robe + boots
        Box(0f, 0.1f, 0f, 0.16f, 0.2f, 0.1f, Tile.BrickModel19);
        Box(-0.04f, -0.06f, 0f, 0.05f, 0.08f, 0.05f, Tile.BrickModel41);
        Box(0.04f, -0.06f, 0f, 0.05f, 0.08f, 0.05f, Tile.BrickModel41);
        Box(0f, 0.32f, 0f, 0.16f, 0.16f, 0.16f, Tile.BrickModel31);              // head
        Box(0f, 0.42f, 0f, 0.18f, 0.06f, 0.18f, Tile.BrickModel48);
        Box(-0.04f, 0.34f, 0.08f, 0.025f, 0.025f, 0.02f, Tile.LampAanTile);         // eyes
        Box(0.04f, 0.34f, 0.08f, 0.025f, 0.025f, 0.02f, Tile.LampAanTile);
        Box(0f, 0.28f, 0.085f, 0.03f, 0.012f, 0.015f, Tile.LampAanTile);    // frown
        // Cape depth moves linearly with wingFlap: 0 gives -0.02 and 1 gives +0.02.
        float r = -0.02f + wingFlap * 0.04f;
        Box(-0.13f, 0.2f, r, 0.1f, 0.18f, 0.02f, Tile.BrickModel41);                         // cape wings
        Box(0.13f, 0.2f, r, 0.1f, 0.18f, 0.02f, Tile.BrickModel41);
        Box(-0.1f, 0.16f, 0f, 0.04f, 0.14f, 0.06f, Tile.BrickModel19);                       // arms
        Box(0.1f, 0.16f, 0f, 0.04f, 0.14f, 0.06f, Tile.BrickModel19);
        Box(0f, 0.6f, 0f, 0.03f, 0.16f, 0.03f, Tile.MahonieSide);                      // staff
        Box(0f, 0.72f, 0f, 0.1f, 0.1f, 0.1f, Tile.Amethyst);                     // crystal
    }

    public void EmitKingHillMarker(Simulation sim, Vector3 eye, float far)
    {
        // Nothing is drawn when the zone is inactive or farther than far; the squared comparison
        // avoids a square root.
        if (!sim.KingActive || Vector3.DistanceSquared(sim.KingZone, eye) > far * far) return;
        Vector3 floor = sim.KingZone - Vector3.UnitY * 0.5f;
        // Places 32 slabs on a radius-4 circle, each turned by its own angle. The spacing is about
        // 0.785 (2π·4/32), so the 0.67-long slabs leave gaps of roughly 0.11.
        for (int i = 0; i < 32; i++)
        { float a = i * MathF.PI * 2f / 32f; ArcadeBox(floor + new Vector3(MathF.Sin(a) * 4f, 0.035f, MathF.Cos(a) * 4f), new Vector3(.67f, .06f, .12f), Tile.StoneBricks, a, 0f); }
        // The crown floats 3.4 above the floor: a base bar with three prongs at x -0.28, 0 and
        // 0.28, the middle one 0.12 taller.
        Vector3 crown = floor + Vector3.UnitY * 3.4f; ArcadeBox(crown, new Vector3(.8f, .16f, .2f), Tile.StoneBricks, 0f, 0f);
        for (int i = -1; i <= 1; i++) ArcadeBox(crown + new Vector3(i * .28f, .19f, 0f), new Vector3(.12f, .3f + (i == 0 ? .12f : 0f), .2f), Tile.StoneBricks, 0f, 0f);
    }

    public void EmitChessDecor()
    {
        Vector3 o = ChessVenuePlan.Origin;
        float floor = 41.705f;
        // Three seated spectators. Cell picks the bench entry in ChessBenchX, and x shifts the
        // figure along that bench.
        foreach ((int cell, float x, Tile body, Tile fit, Tile cloth) in new[] {
            (0, .5f, Tile.LampAanTile, Tile.BrickModel19, Tile.BrickModel00),
            (0, 1.5f, Tile.LampAanTile, Tile.Gold, Tile.BrickModel48),
            (1, 1f, Tile.Gold, Tile.BrickModel19, Tile.BrickModel04) })
        {
            // The world position adds together the town origin, the venue's local offset and the
            // bench offset; the extra .5 centres the figure on its unit cell.
            Vector3 p = new(BrickRealTownPlan.OriginX + ChessVenuePlan.LocalX + BrickPartsTerrainSource.ChessBenchX[cell] + x + .5f,
                            floor, BrickRealTownPlan.OriginZ + ChessVenuePlan.LocalZ + BrickPartsTerrainSource.ChessBenchZ + .5f);
            EmitMinifigure3D(p, MathF.PI, body, fit, cloth, seated: true);
        }
        // A sign stands at (-4, 0, 11.6) from the venue origin: a 1.4-tall post centred at 0.7, a
        // gold panel, then a 4×4 checker.
        Vector3 fin = o + new Vector3(-4, 0, 11.6f);
        BoardBox(fin + new Vector3(0, .7f, 0), new Vector3(.16f, 1.4f, .16f), Tile.BrickModel19, 0);
        BoardBox(fin + new Vector3(0, 1.75f, 0), new Vector3(1.9f, 1, .14f), Tile.Gold, 0);
        // Column is n % 4 and row is n / 4, so x offsets run -.3, -.1, .1, .3. Colour alternates
        // by (column + row) parity; for example n=5 is column 1, row 1, which is even, so it gets
        // BrickModel04.
        for (int n = 0; n < 16; n++) BoardBox(fin + new Vector3((n % 4 - 1.5f) * .2f, 1.45f + n / 4 * .2f, 0), new Vector3(.2f, .2f, .2f), (n % 4 + n / 4) % 2 == 0 ? Tile.BrickModel04 : Tile.BrickModel19, 0);
    }

    public void EmitChessPieces(Simulation sim)
    {
        // The delegate is created on first use and reused on later calls.
        _brickEmit ??= EmitBrickPart;
        for (int cell = 0; cell < 64; cell++)
        {
            // Zero marks an empty cell. The sign of the value picks the side, and positive pieces
            // are labelled 'w' below.
            int p = sim.ChessDisplayPiece(cell);
            if (p == 0) continue;
            BoardPartGroup?.Invoke("cell:" + cell);
            ChessPieceTemplates.Emit(p, ChessPiecePose(ChessVenuePlan.CellWorld(cell), p), _brickEmit);
        }
        int white = 0, black = 0;
        // Separate counters per side give each captured piece the next free place on its own side.
        // The label reads the counter before the post-increment on the next line.
        foreach (int p in sim.ChessCapturedPieces)
        {
            BoardPartGroup?.Invoke("taken:" + (p > 0 ? 'w' : 'b') + (p > 0 ? white : black));
            ChessPieceTemplates.Emit(p, ChessPiecePose(ChessVenuePlan.CapturedPlace(p > 0, p > 0 ? white++ : black++), p), _brickEmit);
        }
        // Highlights are drawn only when a board exists and either life-size chess is active or
        // the game already has a winner.
        if (sim.ChessBoard is not { } b || !sim.LifeSizeChessActive && b.Winner == 0) return;
        BoardPartGroup?.Invoke("marks");
        // The last move is shown as corner brackets on both its source and destination cells.
        if (b.LastMove is { } m) { BoardCellCorners(ChessVenuePlan.CellWorld(m.From), 2, Tile.BrickModel48); BoardCellCorners(ChessVenuePlan.CellWorld(m.To), 2, Tile.BrickModel48); }
        if (b.CheckedKing >= 0) BoardCellOutline(ChessVenuePlan.CellWorld(b.CheckedKing), 2, Tile.LampAanTile, .16f);
        if (sim.ChessHeldFrom >= 0)
        {
            BoardCellOutline(ChessVenuePlan.CellWorld(sim.ChessHeldFrom), 2, Tile.LampAanTile, .12f);
            foreach (int t in sim.ChessLegalTargets)
            {
                Vector3 at = ChessVenuePlan.CellWorld(t);
                // A legal target that already holds a piece (a capture) gets an outline; an empty
                // target gets a flat disc instead.
                if (b.Cells[t] != 0) BoardCellOutline(at, 2, Tile.LampAanTile, .12f);
                else BoardDisc(at + Vector3.UnitY * .015f, .42f, .04f, Tile.StoneBricks);
            }
        }
    }

    public void EmitChessMoving(Simulation sim, int viewerSlot)
    {
        _brickEmit ??= EmitBrickPart;
        // A held piece uses the yaw supplied by the simulation rather than the side-based facing
        // from ChessPiecePose.
        if (sim.TryChessHeldPiece(out int p, out Vector3 hp, out float yaw))
        { BoardPartGroup?.Invoke("held"); ChessPieceTemplates.Emit(p, BrickSceneTemplates.Pose(hp, yaw, 0, 0), _brickEmit); }
        for (int i = 0; i < sim.ChessGlides.Count; i++) { var g = sim.ChessGlides[i]; BoardPartGroup?.Invoke("glide:" + i); ChessPieceTemplates.Emit(g.Piece, ChessPiecePose(g.Position(ChessVenuePlan.CellWorld(g.To)), g.Piece), _brickEmit); }
        int focus = sim.ChessFocusForLocal(viewerSlot);
        // The focus outline is raised 0.02 and kept thin (0.09), and appears only during life-size
        // chess.
        if (focus >= 0 && sim.LifeSizeChessActive) { BoardPartGroup?.Invoke("focus"); BoardCellOutline(ChessVenuePlan.CellWorld(focus) + Vector3.UnitY * .02f, 2, Tile.Gold, .09f); }
    }

    /// <summary>
    /// Positive pieces face yaw π and all others face 0.
    /// </summary>
    static Matrix4x4 ChessPiecePose(Vector3 at, int piece) => BrickSceneTemplates.Pose(at, piece > 0 ? MathF.PI : 0, 0, 0);

    public void BoardCellOutline(Vector3 at, float cellSize, Tile tile, float thickness)
    {
        // With cellSize 2 and thickness .16, d = .9 and edge = 1.96, so each bar's outer face sits
        // at .98, 0.02 inside the cell edge.
        float d = cellSize * .5f - thickness * .5f - .02f, edge = cellSize - .04f;
        for (int s = -1; s <= 1; s += 2)
        { BoardBox(at + new Vector3(s * d, .03f, 0), new Vector3(thickness, .06f, edge), tile, 0); BoardBox(at + new Vector3(0, .03f, s * d), new Vector3(edge, .06f, thickness), tile, 0); }
    }

    public void BoardCellCorners(Vector3 at, float cellSize, Tile tile)
    {
        // With cellSize 2, d = .75. Each corner gets two .42-long bars forming an L, with outer
        // faces at .96 from the cell centre.
        float d = cellSize * .5f - .25f;
        for (int sx = -1; sx <= 1; sx += 2) for (int sz = -1; sz <= 1; sz += 2)
        { BoardBox(at + new Vector3(sx * d, .02f, sz * (d + .17f)), new Vector3(.42f, .04f, .08f), tile, 0); BoardBox(at + new Vector3(sx * (d + .17f), .02f, sz * d), new Vector3(.08f, .04f, .42f), tile, 0); }
    }

    public void EmitChess(Simulation sim, Vector3 eye, float far, int viewerSlot)
    {
        // The draw radius is capped at 65 even when far is larger.
        if (!sim.HasChessVenue) return; float live = MathF.Min(far, 65f);
        if (Vector3.DistanceSquared(eye, ChessVenuePlan.Origin) > live * live) return;
        EmitChessDecor(); EmitChessPieces(sim); EmitChessMoving(sim, viewerSlot);
    }

    /// <summary>
    /// Number of distinct minifigure prototypes retained as template instances.
    /// This is a stable-ish scene-quality signal: an eight-avatar visit should not retain
    /// eight equal-but-unshared meshes once all of them use the square minifigure style.
    /// </summary>
    public int MinifigurePrototypeCount => _minifigureMeshes.Count;

    /// <summary>Optional join of every retained square-minifigure part to its owning avatar.</summary>
    public Action<string, Matrix4x4>? MinifigureInstance { get; set; }
}
