/*
 * Places the hidden figures of the hunt, moves each one around its home, and saves, checks and
 * shares the hunt layout. It also lifts the first-person camera out of geometry and works out
 * flying-vehicle hulls and their footprints on the grid. Placement and roaming share
 * `_figureHomes`, and `_figureHuntPlacedMask` keeps one bit per placed figure, so figure indices
 * must stay below 64. A layout comes from a host, a save string or fresh placement. It always goes
 * through `ValidateFigureHuntLayout` before `SetFigureHuntLayout` stores it. The vehicle helpers
 * first build a `FlyingHull` in vehicle space, then test the grid cells its yaw-rotated footprint
 * covers.
 */
using System.Numerics;
using System.Data.Common;
using System.Globalization;
using static ValteTor.Core.Models;
using static ValteTor.Core.Mathx;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Searches square rings around `FigureIdealHome`, from ring 0 (one cell) out to ring 64, with
    /// each ring step 12 blocks apart, so the farthest ring is 768 blocks out. A cell is a
    /// candidate only if it is in bounds, dry (parts terrain) or has ground above 35 (generated
    /// terrain), and lies at least 260 blocks horizontally from every other placed home. The
    /// spacing is checked again on the floor position that `TryFindFigureFloor` returns, because
    /// that can differ from the grid point.
    /// </summary>
    bool TryPlaceFigureInSearchArea(int index, Entity figure, out Vector3 position)
    {
        Vector3 target = FigureIdealHome(index);
        int candidates = 0;
        for (int ring = 0; ring <= 64; ring++)
        {
            for (int dx = -ring; dx <= ring; dx++)
            {
                for (int dz = -ring; dz <= ring; dz++)
                {
                    // Ring r > 0 keeps only its perimeter. For example, ring 2 loops over 25
                    // offsets but visits 16, skipping the inner 3×3 that rings 0 and 1 already
                    // covered.
                    if (ring > 0 && Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
                    int x = (int)MathF.Floor(target.X) + dx * 12;
                    int z = (int)MathF.Floor(target.Z) + dz * 12;
                    if (!World.InBounds(x, 3, z)) continue;
                    Vector3 ground;
                    if (World.PartsTerrainSource is BrickPartsTerrainSource parts)
                    {
                        if (parts.HasWater(x, z)) continue;
                        ground = new(x + 0.5f, parts.GroundTop(x, z), z + 0.5f);
                    }
                    else
                    {
                        int y = Gen.GroundAt(x, z);
                        if (y <= 35) continue;
                        ground = new(x + 0.5f, y, z + 0.5f);
                    }
                    bool separated = true;
                    for (int other = 0; other < FiguresTotal; other++)
                    {
                        // A home counts only if its mask bit is set and its slot holds a value, so
                        // the figure being placed and unplaced figures are ignored.
                        if (other == index || (_figureHuntPlacedMask & (1uL << other)) == 0 || _figureHomes[other] is not Vector3 home) continue;
                        if (HorizontalDistanceSquared(home, ground) < 260f * 260f) { separated = false; break; }
                    }
                    if (!separated) continue;
                    // The count goes up before the floor search, so candidates whose floor search
                    // fails still use up the budget. The ninth well-spaced candidate ends the
                    // search with false instead of trying the remaining rings.
                    if (++candidates > 8) { position = default; return false; }
                    // Terrain must be loaded before the floor search can read blocks there.
                    EnsureFigureTerrain(ground);
                    if (!TryFindFigureFloor(figure, x, z, 2, _figureHuntOrigin, out position, preferredFeetY: ground.Y))
                        continue;
                    bool clear = true;
                    for (int other = 0; other < FiguresTotal; other++)
                    {
                        if (other == index || (_figureHuntPlacedMask & (1uL << other)) == 0 || _figureHomes[other] is not Vector3 home) continue;
                        if (HorizontalDistanceSquared(home, position) < 260f * 260f)
                        {
                            clear = false;
                            break;
                        }
                    }
                    if (clear) return true;
                }
            }
        }
        position = default;
        return false;
    }

    /// <summary>
    /// Loads an 11×11 block of columns centred on the floored position, five each way.
    /// </summary>
    void EnsureFigureTerrain(Vector3 position)
    {
        int cx = (int)MathF.Floor(position.X), cz = (int)MathF.Floor(position.Z);
        World.EnsureArea(cx - 5, cz - 5, cx + 5, cz + 5);
    }
    /// <summary>
    /// Accepts only finite coordinates inside the horizontal world bounds, with Y from -32 up to
    /// 256 above the world height, so seekers slightly below ground or flying high still count.
    /// </summary>
    bool ValidFigureSeeker(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z)
        && World.InBounds((int)MathF.Floor(p.X), 0, (int)MathF.Floor(p.Z)) && p.Y >= -32 && p.Y <= World.Height + 256f;

    /// <summary>
    /// Returns the squared horizontal distance to the nearest seeker, or positive infinity when
    /// there is none. Local slots run from 1 to `LocalPlayers`, clamped to 1..4. A LAN host uses
    /// the validated input batch when it has one, and otherwise the remote players with a slot
    /// above zero.
    /// </summary>
    float FigureNearestSeekerDistanceSquared(Entity figure)
    {
        float best = float.PositiveInfinity;
        for (int slot = 1; slot <= Math.Clamp(LocalPlayers, 1, 4); slot++)
        {
            if (!IsLocalPlayerActive(slot)) continue;
            Vector3 p = PlayerByIndex(slot).Position;
            if (ValidFigureSeeker(p)) best = Math.Min(best, HorizontalDistanceSquared(p, figure.Pos));
        }
        if (LanHostActive)
        {
            if (_hasFigureInputBatch)
            {
                foreach (var seeker in _validatedFigureSeekers)
                    best = Math.Min(best, HorizontalDistanceSquared(seeker.Pos, figure.Pos));
            }
            else foreach (var remote in RemotePlayers)
                if (remote.Slot > 0 && ValidFigureSeeker(remote.Pos)) best = Math.Min(best, HorizontalDistanceSquared(remote.Pos, figure.Pos));
        }
        return best;
    }
    /// <summary>
    /// Checks for a null figure first, then compares squared distances with `DespawnDist` squared,
    /// so no square root is needed.
    /// </summary>
    public bool IsFigureActiveNearSeekers(Entity figure) => figure?.Model is not null
        && Models.IsWorldFigure(figure.Model) && FigureNearestSeekerDistanceSquared(figure) <= DespawnDist * DespawnDist;

    /// <summary>
    /// Writes at most `positions.Length` XZ points and returns how many it wrote. It returns 0 on a
    /// LAN client or when network code controls entities.
    /// </summary>
    int CaptureActiveFigureKeepPositions(Span<Vector2> positions)
    {
        int count = 0;
        if (!LanClientActive && !NetworkEntitiesControlled)
            foreach (Entity figure in Entities)
                if (count < positions.Length && IsFigureActiveNearSeekers(figure))
                    positions[count++] = new(figure.Pos.X, figure.Pos.Z);
        return count;
    }

    /// <summary>
    /// Moves a figure towards a random target near its home and picks a new target when the timer
    /// runs out, the target is missing, the figure reaches the leash, or it gets blocked.
    /// </summary>
    void UpdateFigureRoaming(Entity figure, float dt)
    {
        int index = Array.IndexOf(Models.WorldFigureNames, figure.Model.Name);
        // Uses a per-figure seed, so each figure's roaming sequence is repeatable. It is declared
        // before the index check, but it only runs after an index below zero has been rejected.
        float random()
        {
            // This is a linear congruential step that wraps without an overflow check. Bits 16–30
            // give 0..32767, which is scaled to [0, 1].
            _figureRoamRandom[index] = unchecked(_figureRoamRandom[index] * 1103515245 + 12345);
            return ((_figureRoamRandom[index] >> 16) & 0x7fff) / 32767f;
        }
        // An unknown model, a figure in a car or activity, or a non-finite or non-positive dt
        // stops the figure without touching its roaming state.
        if (index < 0 || IsFigureCarOccupied(index) || IsBrickActivityCar(index) || !float.IsFinite(dt) || dt <= 0f)
        {
            figure.Moving = false;
            return;
        }
        EnsureFigureTerrain(figure.Pos);
        Vector3 home = FigureHomePosition(index);
        _figureHomes[index] = home;
        _figureRoamTimers[index] -= dt;
        if (_figureRoamTimers[index] <= 0f || _figureRoamTargets[index] is null)
        {
            // A zero seed means the figure has no seed yet; the new one comes from the world seed
            // and the index.
            if (_figureRoamRandom[index] == 0) _figureRoamRandom[index] = WorldSeed + 51109 + index * 2017;
            float angle = random() * MathF.PI * 2f;
            // Targets lie 3 to 10 blocks from home, and each one is kept for 5 to 9 seconds.
            float distance = 3f + random() * 7f;
            _figureRoamTargets[index] = home + new Vector3(MathF.Cos(angle) * distance, 0, MathF.Sin(angle) * distance);
            _figureRoamTimers[index] = 5f + random() * 4f;
        }
        Vector3 target = _figureRoamTargets[index]!.Value;
        var delta = target - figure.Pos; delta.Y = 0;
        // Within 0.35 blocks of the target, the figure counts as arrived and stands still until
        // the timer runs out.
        if (delta.LengthSquared() < 0.35f * 0.35f)
        {
            figure.Moving = false;
            return;
        }
        // The speed is 0.95 blocks per second, capped at the remaining distance so the figure
        // never overshoots the target.
        var desired = Vector3.Normalize(delta) * Math.Min(0.95f * dt, delta.Length());
        // The figure is kept on a 12-block leash. A step past it stops the figure and zeroes the
        // timer, so it picks a new target on the next update.
        if (HorizontalDistanceSquared(figure.Pos + desired, home) > 12f * 12f)
        {
            figure.Moving = false;
            _figureRoamTimers[index] = 0f;
            return;
        }
        Vector3 start = figure.Pos;
        float phaseBefore = figure.Phase;
        figure.Moving = figure.TryMoveOnDryGround(World, desired, 1f, 4f);
        if (figure.Moving)
            figure.Phase += dt * 9f * figure.PhaseSpeed;
        else
            _figureRoamTimers[index] = Math.Min(_figureRoamTimers[index], 0.8f);
        figure.AdvanceGroundWalkingPhase(World, start, phaseBefore, dt);
    }

    /// <summary>
    /// If no hunt has started yet and this is not a LAN client, the hunt is set up first, around
    /// the player. Only slots with a stored home are listed.
    /// </summary>
    public FigureHuntLayoutState CaptureFigureHuntLayout()
    {
        if (_figureHuntVersion == 0 && !LanClientActive) InitialiseFigureHunt(Player.Position);
        var homes = new List<FigureHuntHome>(FiguresTotal);
        for (int i = 0; i < FiguresTotal; i++)
            if (_figureHomes[i] is not null) homes.Add(new(i, FigureHomePosition(i)));
        return new(_figureHuntVersion, _figureHuntOrigin, _figureHuntPlacedMask, homes);
    }
    /// <summary>
    /// Version 1 allows indices and counts below 16; version 2 uses the catalog size. The origin
    /// and every home must pass the seeker check and have Y inside [0, Height). Duplicate indices
    /// are caught by a bitmask. The placed mask may only name indices that have homes: homes 0 and
    /// 3 give 0b1001, so mask 0b0011 fails.
    /// </summary>
    bool ValidateFigureHuntLayout(FigureHuntLayoutState state)
    {
        if (state is null || state.Version is < 1 or > 2 || state.Homes is null ||
            state.Homes.Count > (state.Version == 1 ? 16 : FigureCatalog.TotalCount) || !ValidFigureSeeker(state.Origin) || state.Origin.Y < 0 || state.Origin.Y >= World.Height) return false;
        ulong acceptedLayout = 0;
        foreach (var home in state.Homes)
        {
            if (home.FigureIndex < 0 || home.FigureIndex >= (state.Version == 1 ? 16 : FiguresTotal) ||
                (acceptedLayout & (1uL << home.FigureIndex)) != 0 || !ValidFigureSeeker(home.Position) ||
                home.Position.Y < 0 || home.Position.Y >= World.Height) return false;
            acceptedLayout |= 1uL << home.FigureIndex;
        }
        return (state.PlacedMask & ~acceptedLayout) == 0;
    }
    /// <summary>
    /// Clears the roaming state along with the homes, so the figures pick fresh targets around the
    /// new layout. The stored version is set to 2 whatever the incoming version is, and the
    /// collections are marked dirty so they get rebuilt.
    /// </summary>
    void SetFigureHuntLayout(FigureHuntLayoutState state)
    {
        Array.Clear(_figureHomes);
        Array.Clear(_figureRoamTargets);
        Array.Clear(_figureRoamTimers);
        _figureHuntVersion = 2;
        _figureHuntOrigin = state.Origin;
        _figureHuntPlacedMask = state.PlacedMask;
        foreach (var home in state.Homes) _figureHomes[home.FigureIndex] = home.Position;
        CollectionDirty = FigureCollectionDirty = true;
    }
    /// <summary>Whether a host's complete hidden hunt is compatible with this exact client session.</summary>
    internal bool CanApplyNetworkFigureHuntLayout(FigureHuntLayoutState state)
        => LanClientActive && ValidateFigureHuntLayout(state);
    /// <summary>
    /// Returns true for any valid layout. The layout is stored again only if the version, origin,
    /// mask, number of homes or any home position differs, so an identical resend keeps the current
    /// roaming targets.
    /// </summary>
    public bool ApplyNetworkFigureHuntLayout(FigureHuntLayoutState state)
    {
        if (!CanApplyNetworkFigureHuntLayout(state)) return false;
        bool alreadyAccepted = _figureHuntVersion == state.Version && _figureHuntOrigin == state.Origin &&
            _figureHuntPlacedMask == state.PlacedMask;
        int placed = 0;
        foreach (var home in _figureHomes) if (home is not null) placed++;
        alreadyAccepted &= placed == state.Homes.Count;
        foreach (var home in state.Homes)
            alreadyAccepted &= _figureHomes[home.FigureIndex] == home.Position;
        if (!alreadyAccepted) SetFigureHuntLayout(state);
        return true;
    }
    /// <summary>Retains the client's immutable hunt layout or returns it to no shared state.</summary>
    public void ResetFigureHuntNetworkSession(bool preserveLayout = false)
    {
        // The roaming state is always cleared. The layout is cleared unless `preserveLayout` is
        // set, and then version 0 makes the next capture set up a new hunt. The origin is left as
        // it is.
        Array.Clear(_figureRoamTargets);
        Array.Clear(_figureRoamTimers);
        if (!preserveLayout)
        {
            Array.Clear(_figureHomes);
            _figureHuntVersion = 0;
            _figureHuntPlacedMask = 0;
        }
        _figureSearchArrowCycle = _figureSearchDistanceCycle = 0f;
        _figureTargetRevealed = false;
        ResetFigureGreetingEncounters();
    }
    /// <summary>
    /// The format is `version|x,y,z|mask|index,x,y,z;index,x,y,z;…`. It uses round-trip number
    /// formatting and the invariant culture, so the values read back exactly under any locale.
    /// </summary>
    public string CaptureFigureHuntSave()
    {
        static string vec(Vector3 p) => string.Create(CultureInfo.InvariantCulture, $"{p.X:R},{p.Y:R},{p.Z:R}");
        var layout = CaptureFigureHuntLayout();
        var text = new System.Text.StringBuilder();
        text.Append(layout.Version).Append('|').Append(vec(layout.Origin)).Append('|').Append(layout.PlacedMask).Append('|');
        // The index is the text before the first comma of each home; the rest is the vector.
        foreach (var home in layout.Homes) text.Append(home.FigureIndex).Append(',').Append(vec(home.Position)).Append(';');
        return text.ToString();
    }
    /// <summary>
    /// Clears any shared layout first. Every failure (empty input, over 8192 characters, a wrong
    /// field count, a bad number or vector, or a layout that fails the checks) sets up a new hunt
    /// around the player and returns false.
    /// </summary>
    public bool RestoreFigureHuntSave(string? saved)
    {
        ResetFigureHuntNetworkSession();
        if (string.IsNullOrEmpty(saved) || saved.Length > 8192) { InitialiseFigureHunt(Player.Position); return false; }
        var parts = saved.Split('|');
        if (parts.Length != 4 || !int.TryParse(parts[0], out int version) || !TryParseVector(parts[1], out Vector3 origin) ||
            !ulong.TryParse(parts[2], out ulong placed))
        {
            InitialiseFigureHunt(Player.Position);
            return false;
        }
        var homes = new List<FigureHuntHome>();
        foreach (var token in parts[3].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int comma = token.IndexOf(',');
            // A comma at position 0 would leave an empty index, so it is rejected.
            if (comma <= 0 || !int.TryParse(token[..comma], out int index) || !TryParseVector3(token[(comma + 1)..], out Vector3 home))
            {
                InitialiseFigureHunt(Player.Position);
                return false;
            }
            homes.Add(new(index, home));
        }
        var layout = new FigureHuntLayoutState(version, origin, placed, homes);
        if (!ValidateFigureHuntLayout(layout)) { InitialiseFigureHunt(Player.Position); return false; }
        SetFigureHuntLayout(layout);
        return true;
    }
    /// <summary>
    /// The format is `index|visit|revealed`, with 0 or 1 flags. It is an empty string when nothing
    /// is targeted.
    /// </summary>
    public string CaptureFigureHuntSelection()
        => !HasFigureTarget ? "" : $"{_followFigureIndex}|{(_visitFigureTarget ? 1 : 0)}|{(_figureTargetRevealed ? 1 : 0)}";
    public bool RestoreFigureHuntSelection(string? saved)
    {
        if (string.IsNullOrEmpty(saved) || saved.Length > 24) return false;
        var parts = saved.Split('|');
        // `VisitFigure` or `FollowFigure` runs inside this check, so the target is applied before
        // the revealed flag is read. A refused target makes the method return false.
        if (parts.Length != 3 || !int.TryParse(parts[0], out int target) || target < 0 || target >= FiguresTotal ||
            parts[1] is not ("0" or "1") || parts[2] is not ("0" or "1") ||
            !(parts[1] == "1" ? VisitFigure(target) : FollowFigure(target))) return false;
        // The revealed flag can only be set here, never cleared.
        _figureTargetRevealed |= parts[2] == "1";
        UpdateFigureWaypoint();
        return true;
    }

    /// <summary>Local first-person only: slightly lift the camera until ordinary terrain or structures no longer clip through it.</summary>
    bool RaiseFirstPersonEye(int slot)
        => slot is >= 1 and <= 4 && (slot == 1 || IsLocalPlayerActive(slot)) && OnFootFor(slot) && !LocalPlayer(slot).Crouching
        && !LocalPlayer(slot).Swimming && !FootThirdPersonFor(slot) && FootCameraAmount(slot) == 0f
        && !LocalPlayer(slot).Air.Flipping && LocalPlayer(slot).Air.Stage != 2;

    /// <summary>
    /// Tests a 0.32-wide cube at eye height plus a rise. No lift happens if lifting is not allowed
    /// or the eye is already blocked. The full rise is used if it is clear. Otherwise nine halvings
    /// narrow the gap to 1/512 of the rise, and the clear height is then lowered by 0.001.
    /// </summary>
    Vector3 FirstPersonEyeOffset(int slot, Vector3 eye)
    {
        bool Blocked(float rise)
        {
            var center = eye + Vector3.UnitY * rise; var half = new Vector3(.16f);
            // In a part world only part geometry is checked. Otherwise voxels are checked first,
            // then part geometry.
            if (World.PartWorld is not null) return World.OverlapsPartStaticGeometry(center - half, center + half);
            int minY = (int)MathF.Floor(center.Y - half.Y), maxY = (int)MathF.Floor(center.Y + half.Y);
            int minZ = (int)MathF.Floor(center.Z - half.Z), maxZ = (int)MathF.Floor(center.Z + half.Z);
            int minX = (int)MathF.Floor(center.X - half.X), maxX = (int)MathF.Floor(center.X + half.X);
            for (int y = minY; y <= maxY; y++)
                for (int z = minZ; z <= maxZ; z++)
                    for (int x = minX; x <= maxX; x++)
                        if (World.IsSolid(x, y, z))
                            return true;
            return World.OverlapsPartStaticGeometry(center - half, center + half);
        }
        if (!RaiseFirstPersonEye(slot) || Blocked(0f)) return Vector3.Zero;
        if (!Blocked(FirstPersonEyeRise)) return Vector3.UnitY * FirstPersonEyeRise;
        float clear = 0f, blocked = FirstPersonEyeRise;
        for (int i = 0; i < 9; i++)
        {
            float middle = (clear + blocked) * .5f;
            if (Blocked(middle)) blocked = middle; else clear = middle;
        }
        return Vector3.UnitY * MathF.Max(0f, clear - .001f);
    }
    /// <summary>
    /// On a planet, the rise follows the walker's Up vector. A sphere of radius 0.16 is swept along
    /// it, and the hit fraction is pulled back by 0.0125: a hit at 0.5 gives 0.4875 of the rise.
    /// </summary>
    PlanetVector FirstPersonEyeOffset(PlanetaryActor actor, int slot, PlanetVector eye)
    {
        var runtime = Planetary;
        if (runtime is null || actor.Mounted || actor.CompatibilityCamera != null ||
            actor.Walker.Crouching || actor.Walker.Swimming || !RaiseFirstPersonEye(slot)) return PlanetVector.Zero;
        var rise = actor.Walker.Up * FirstPersonEyeRise;
        var sweep = runtime.Universe.SweepSphere(eye, eye + rise, .16f);
        return rise * (sweep.Hit ? Math.Clamp(sweep.Fraction - .0125f, 0, 1) : 1);
    }

    /// <summary>
    /// Makes the width symmetric by taking the larger side of the X bounds as the half-width.
    /// </summary>
    private static FlyingHull AircraftHull(int index, float pitch = 0f, float roll = 0f)
    {
        var bounds = BrickAircraftProfile.Bounds(index, pitch, roll);
        return new(MathF.Max(-bounds.Min.X, bounds.Max.X), bounds.Min.Z, bounds.Max.Z, bounds.Min.Y, bounds.Max.Y);
    }

    /// <summary>
    /// Index 0 is the helicopter, 1 the rocket, and 2 gets a larger box when expanded city
    /// transport is on. Every other case gets the default box. Arguments are given as half-width, Z
    /// range, then Y range.
    /// </summary>
    private FlyingHull FlyingVehicleHull(int index) => index switch
    {
        0 => Edition == WorldEdition.Parts
            ? AircraftHull(0, HelicopterPitch, HelicopterRoll)
            : TiltFlyingHull(new(1.25f, -1.25f - .4f, 1.25f, -.29f, 1.01f),
                HelicopterPitch, HelicopterRoll),
        1 => RocketFlyingHull(RocketPitch),
        2 when ExpandedCityTransportEnabled => new(2.1f, -2.1f, 2.1f, 0f, 6.3f),
        _ => new(.85f, -.85f, .85f, 0f, 4.06f)
    };

    /// <summary>
    /// Rotates all eight box corners (bits 0, 1 and 2 of `i` pick X, Y and Z) and returns the
    /// axis-aligned bounds of the result. Zero pitch and roll return the hull unchanged.
    /// </summary>
    private static FlyingHull TiltFlyingHull(FlyingHull hull, float pitch, float roll)
    {
        if (pitch == 0f && roll == 0f) return hull;
        var rotation = Matrix4x4.CreateRotationZ(roll) * Matrix4x4.CreateRotationX(-pitch);
        var min = new Vector3(float.PositiveInfinity);
        var max = new Vector3(float.NegativeInfinity);
        for (int i = 0; i < 8; i++)
        {
            var corner = Vector3.Transform(new((i & 1) == 0 ? -hull.HalfWidth : hull.HalfWidth,
                (i & 2) == 0 ? hull.MinY : hull.MaxY, (i & 4) == 0 ? hull.MinZ : hull.MaxZ), rotation);
            min = Vector3.Min(min, corner);
            max = Vector3.Max(max, corner);
        }
        return new(MathF.Max(-min.X, max.X), min.Z, max.Z, min.Y, max.Y);
    }

    /// <summary>
    /// At pitch 0 this gives Z ±0.49 and Y 0..2.7. At pitch π/2 it gives Z 0.01..2.7 and Y
    /// −0.49..0.49. Clamping Y to include 0 keeps the base point inside the hull at any pitch.
    /// </summary>
    private static FlyingHull RocketFlyingHull(float pitch)
    {
        // Rocket geometry is pitched in the +Z plane; its fins also add a 0.49 m half-width.
        var cos = MathF.Cos(pitch);
        var sin = MathF.Sin(pitch);
        const float finWidth = .49f;
        var lateralMargin = finWidth * MathF.Abs(cos);
        var forwardMargin = finWidth * MathF.Abs(sin);
        var minZ = MathF.Min(0.01f * sin, 2.7f * sin) - lateralMargin;
        var maxZ = MathF.Max(0.01f * sin, 2.7f * sin) + lateralMargin;
        var minY = MathF.Min(0f, MathF.Min(.01f * cos, 2.7f * cos) - forwardMargin);
        var maxY = MathF.Max(0f, MathF.Max(.01f * cos, 2.7f * cos) + forwardMargin);
        return new(.49f, minZ, maxZ, minY, maxY);
    }

    /// <summary>
    /// Every index other than 0 and 1 uses the balloon yaw.
    /// </summary>
    private float FlyingVehicleYaw(int index) => index switch
    {
        0 => HelicopterYaw,
        1 => RocketYaw,
        _ => BalloonYaw
    };

    /// <summary>
    /// Every index other than 0 and 1 uses the balloon velocity.
    /// </summary>
    private Vector3 FlyingVehicleVelocity(int index) => index switch
    {
        0 => HelicopterVelocity,
        1 => RocketVelocity,
        _ => BalloonVelocity
    };

    /// <summary>
    /// Rotates the cell centre into hull space by the yaw, then pads the hull by half the cell's
    /// width projected onto the rotated axes: 0.5 at yaw 0 and about 0.707 at 45°. The 0.001 inset
    /// means cells that only touch the hull do not count. Y is not tested here.
    /// </summary>
    private bool FlyingVehicleCellOverlaps(Vector3 position, float yaw, FlyingHull hull, int x, int z)
    {
        var cos = MathF.Cos(yaw); var sin = MathF.Sin(yaw);
        var dx = x + .5f - position.X; var dz = z + .5f - position.Z;
        var localX = dx * cos - dz * sin; var localZ = dx * sin + dz * cos;
        float f = .5f * (MathF.Abs(cos) + MathF.Abs(sin));
        return Math.Abs(localX) < hull.HalfWidth + f - .001f && localZ > hull.MinZ - f + .001f
            && localZ < hull.MaxZ + f - .001f;
    }

    /// <summary>
    /// Makes a conservative box around the rotated footprint, using the longer end of the hull both
    /// ways. At yaw 0 this is ±HalfWidth in X and ±max(−MinZ, MaxZ) in Z.
    /// </summary>
    private void FlyingVehicleGridBounds(Vector3 position, float yaw, FlyingHull hull,
        out int x0, out int x1, out int z0, out int z1)
    {
        var cos = MathF.Cos(yaw); var sin = MathF.Sin(yaw);
        var longitudinal = MathF.Max(-hull.MinZ, hull.MaxZ);
        var halfX = hull.HalfWidth * MathF.Abs(cos) + longitudinal * MathF.Abs(sin);
        var halfZ = hull.HalfWidth * MathF.Abs(sin) + longitudinal * MathF.Abs(cos);
        x0 = (int)MathF.Floor(position.X - halfX); x1 = (int)MathF.Floor(position.X + halfX);
        z0 = (int)MathF.Floor(position.Z - halfZ); z1 = (int)MathF.Floor(position.Z + halfZ);
    }

    /// <summary>
    /// Returns the highest top of a solid or water block below the hull, searching from 0.1 above
    /// the hull bottom. It returns 0 when nothing is found or there is no world. `water` is true
    /// when the highest support is water or a water top is level with it.
    /// </summary>
    private float FlyingVehicleSurfaceBelow(int index, Vector3 position, out bool water)
    {
        water = false;
        if (World is null) return 0f;
        var hull = FlyingVehicleHull(index);
        var yaw = FlyingVehicleYaw(index);
        if (World.PartWorld is not null) return PartVehicleSurface(position, yaw, hull, position.Y + hull.MinY + .1f, out water);
        FlyingVehicleGridBounds(position, yaw, hull, out int x0, out int x1, out int z0, out int z1);
        int ampY = Math.Clamp((int)MathF.Floor(position.Y + hull.MinY + .1f), 0, World.Height - 1);
        float support = 0f;
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                if (!World.InBounds(x, 0, z) || !SurfaceChartSearchCellFits(position, x, z) ||
                    !FlyingVehicleCellOverlaps(position, yaw, hull, x, z)) continue;
                else
                    for (int y = ampY; y >= 0; y--)
                    {
                        bool solid = World.IsSolid(x, y, z);
                        bool liquid = World.Get(x, y, z) == BlockType.Water;
                        if (!solid && !liquid)
                            continue;
                        float top = y + 1f;
                        if (top > support)
                        {
                            support = top;
                            water = liquid;
                        }
                        else if (top == support && liquid)
                            water = true;
                        // Only the first solid or water block found going down in each column
                        // counts.
                        break;
                    }
        return support;
    }

    /// <summary>
    /// The surface chart is checked first and can reject the hull before any block is scanned.
    /// </summary>
    private bool FlyingVehicleHullIsClear(int index, Vector3 position)
    {
        if (World is null) return true;
        var hull = FlyingVehicleHull(index);
        var yaw = FlyingVehicleYaw(index);
        if (TryVehicleSurfaceChart(position, out var chart) && !SurfaceChartVehicleFits(chart, position, yaw, hull, true))
            return false;
        if (World.PartWorld is not null) return PartVehicleHullIsClear(position, yaw, hull);
        FlyingVehicleGridBounds(position, yaw, hull, out int x0, out int x1, out int z0, out int z1);
        // The 0.001 insets let the hull sit exactly on a block top. With Y 10 and MinY 0, minY is
        // 10, so the block at 9 is not a collision.
        int minY = (int)MathF.Floor(position.Y + hull.MinY + .001f), maxY = (int)MathF.Floor(position.Y + hull.MaxY - .001f);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                if (FlyingVehicleCellOverlaps(position, yaw, hull, x, z))
                    for (int y = minY; y <= maxY; y++)
                        if (World.IsSolid(x, y, z)) return false;
        return true;
    }

    /// <summary>
    /// Other indices use the yaw-rotated hull box.
    /// </summary>
    private void FlyingVehicleParkingBounds(int index, Vector3 position, out int x0, out int x1, out int z0, out int z1)
    {
        // Index 1 parks on a fixed square of half-size 0.7. Its cells are tested against
        // a 0.7 radius instead of its hull.
        if (index != 1)
        {
            FlyingVehicleGridBounds(position, FlyingVehicleYaw(index), FlyingVehicleHull(index), out x0, out x1, out z0, out z1);
            return;
        }
        x0 = (int)MathF.Floor(position.X - 0.7f); x1 = (int)MathF.Floor(position.X + 0.7f);
        z0 = (int)MathF.Floor(position.Z - 0.7f); z1 = (int)MathF.Floor(position.Z + 0.7f);
    }

    /// <summary>
    /// Measures from the vehicle point to the nearest point of the cell square. A cell centred 1.2
    /// away in X gives 0.7, which is not below 0.7, so the cell is left out.
    /// </summary>
    private bool FlyingVehicleParkingCellOverlaps(int index, Vector3 position, int x, int z)
    {
        if (index != 1)
            return FlyingVehicleCellOverlaps(position, FlyingVehicleYaw(index), FlyingVehicleHull(index), x, z);
        float deltaX = MathF.Max(0f, Math.Abs(x + .5f - position.X) - .5f);
        float deltaZ = MathF.Max(0f, Math.Abs(z + .5f - position.Z) - .5f);
        const float radius = .7f;
        return deltaX * deltaX + deltaZ * deltaZ < radius * radius;
    }

    /// <summary>
    /// The bottom of the search goes 0.01 below the hull, so water the vehicle only touches still
    /// counts. With the hull bottom at exactly 10, layer 9 is checked.
    /// </summary>
    private bool FlyingVehicleParkingContainsWater(int index, Vector3 position)
    {
        var hull = FlyingVehicleHull(index);
        if (World.PartWorld is not null)
        {
            var bounds = PartVehicleBounds(position, FlyingVehicleYaw(index), hull);
            return PartWaterOverlaps(bounds.min - new Vector3(0, .01f, 0), bounds.max);
        }
        int minY = Math.Max(0, (int)MathF.Floor(position.Y + hull.MinY - .01f));
        int maxY = Math.Min(World.Height - 1, (int)MathF.Floor(position.Y + hull.MaxY - .001f));
        FlyingVehicleParkingBounds(index, position, out int x0, out int x1, out int z0, out int z1);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
                if (FlyingVehicleParkingCellOverlaps(index, position, x, z))
                    for (int y = minY; y <= maxY; y++)
                        if (World.Get(x, y, z) == BlockType.Water) return true;
        return false;
    }

    /// <summary>
    /// Each covered cell must be in bounds at ground height. From one layer below the ground to the
    /// top of the world it must have no water, and from the ground up no solid block. With ground
    /// 20, layer 19 is checked only for water.
    /// </summary>
    private bool FlyingVehicleHasDryLaunchColumn(int index, Vector3 position, float ground)
    {
        if (World.PartWorld is not null)
            return PartLaunchColumnIsClear(position, FlyingVehicleYaw(index), FlyingVehicleHull(index), ground);
        FlyingVehicleParkingBounds(index, position, out int x0, out int x1, out int z0, out int z1);
        for (int z = z0; z <= z1; z++)
            for (int x = x0; x <= x1; x++)
            {
                if (!FlyingVehicleParkingCellOverlaps(index, position, x, z)) continue;
                if (!World.InBounds(x, (int)ground, z)) return false;
                for (int y = Math.Max(0, (int)ground - 1); y < World.Height; y++)
                    if (World.Get(x, y, z) == BlockType.Water || (y >= ground && World.IsSolid(x, y, z))) return false;
            }
        return true;
    }
}
