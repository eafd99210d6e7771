using System;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Delivers every loose plane/heli/rocket/balloon next to the player.
    /// Returns how many parked vehicles were actually moved.
    /// </summary>
    public int RecallVehicles()
    {
        if (World == null) return 0;
        var p = Player.Position;
        // The player's column is floored so negative coordinates round toward the block they are
        // in, not toward zero.
        int cx = (int)MathF.Floor(p.X), cz = (int)MathF.Floor(p.Z);
        if (!World.InBounds(cx, 0, cz)) return 0;
        float gy = World.GroundHeight(cx, cz) + 0.6f;
        // If the ground under the player is more than 3 below them (on a roof, bridge or in the
        // air), vehicles are set at the player's height instead of falling far below.
        if (gy < p.Y - 3f) gy = p.Y;
        int recalled = 0;

        // Airplane: don't steal the player's own flying plane from under them.
        if (AirplaneAlive && !InAirplane && PlaneSplitDriver == 0 && !VehicleIsRemotelyOccupied(5))
        {
            // The airplane is set directly rather than through PlaceFlyingVehicleNear, so it is
            // counted as recalled every time it qualifies.
            AirplanePos      = new Vector3(p.X + 6f, gy, p.Z);
            AirplaneVelocity = Vector3.Zero;
            ResetAircraftControls(5);
            AirplanePitch = 0f;
            AirplaneRoll  = 0f;
            AirplaneYaw   = MathF.PI; // face away from player
            recalled++;
        }

        // Helicopter: hover just to its left so you can run up and mount it.
        if (HelicopterAlive && !InHelicopter && HeliSplitDriver == 0 && !VehicleIsRemotelyOccupied(0))
        {
            // A vehicle is counted only when the placement reports success. A refused spot leaves
            // it where it was.
            if (PlaceFlyingVehicleNear(0, new Vector3(p.X - 6f, gy, p.Z), p))
                recalled++;
        }
        // Rocket: to the right of the player. A remotely possessed body
        // belongs only to the LAN controller while it lasts.
        if (RocketAlive && !InRocket && RocketSplitDriver == 0 && !VehicleIsRemotelyOccupied(1))
        {
            if (PlaceFlyingVehicleNear(1, new Vector3(p.X, gy, p.Z + 6f), p))
                recalled++;
        }
        // Balloon: a little in front of the player.
        if (BalloonAlive && !InBalloon && BalloonSplitDriver == 0 && !VehicleIsRemotelyOccupied(2))
        {
            if (PlaceFlyingVehicleNear(2, new Vector3(p.X, gy, p.Z - 6f), p))
                recalled++;
        }

        LastCraft = recalled > 0
            ? $"🛬 {recalled} voertuig(en) naast je neergezet!"
            : "Geen los vliegtuig/heli/raket/ballon om te halen.";
        return recalled;
    }

    /// <summary>
    /// Index of the vehicle nearest the player within boarding range:
    /// 0 = helicopter, 1 = rocket, 2 = balloon, 3 = ambient/playable boat,
    /// 4 = smoke train, 5 = plane (loose airplane or loaded cargo plane),
    /// -1 = none. Writes the squared distance to <paramref name="bestD2"/>.
    /// </summary>
    public int NearestBoardableVehicle(out float bestD2)
        => NearestBoardableVehicle(Player.Position, out bestD2);

    /// <summary>
    /// The vehicle nearest <paramref name="from"/> within boarding range.
    /// </summary>
    public int NearestBoardableVehicle(Vector3 from, out float bestD2)
    {
        const float range = 9f;
        // Distances are compared squared throughout. A 9 m range gives a threshold of 81, and any
        // candidate must beat the current best, so the first of two equal distances wins.
        float bd2 = range * range;
        int best = -1;
        void Chk(int idx, bool alive, Vector3 pos)
        {
            if (!alive) return;
            float dx = pos.X - from.X, dz = pos.Z - from.Z;
            // Height gate so standing in a valley right under a floating
            // vehicle doesn't trigger boarding and fling you forward.
            float dy = pos.Y - from.Y;
            // Only vertical gaps above 12 m are rejected. Smaller gaps still count fully toward
            // the 3D distance.
            if (MathF.Abs(dy) > 12f) return;
            float d2 = dx * dx + dz * dz + dy * dy;
            if (d2 < bd2) { bd2 = d2; best = idx; }
        }
        void ChkBoat(bool alive, Vector3 pos, float yaw, int kind)
        {
            if (!alive) return;
            // Boats use their own distance measure, which depends on the boat's yaw and kind, and
            // any winning boat reports index 3.
            float d2 = BoatBoardingDistanceSquared(from, pos, yaw, kind);
            if (d2 < bd2) { bd2 = d2; best = 3; }
        }
        Chk(0, HelicopterAlive && !InHelicopter && HeliSplitDriver == 0 && !VehicleIsRemotelyOccupied(0), HelicopterPos);
        Chk(1, RocketAlive && !InRocket && RocketSplitDriver == 0 && !VehicleIsRemotelyOccupied(1), RocketPos);
        Chk(2, BalloonAlive && !InBalloon && BalloonSplitDriver == 0 && !VehicleIsRemotelyOccupied(2), BalloonPos);
        ChkBoat(BoatAlive && !InBoat && BoatSplitDriver == 0 && !VehicleIsRemotelyOccupied(3), BoatPos, BoatYaw, BoatKind);
        // Docked and ambient boats share index 3 and the same occupancy check as the player's own
        // boat, so they are skipped whenever that boat slot is in use.
        if (!InBoat && BoatSplitDriver == 0 && !VehicleIsRemotelyOccupied(3))
        {
            foreach (var docked in DockedBoats)
                ChkBoat(true, docked.Pos, docked.Yaw, docked.Kind);
            if (TryFindNearestAmbientBoat(from, range, out var amb,
                out _))
                ChkBoat(true, amb.Pos, amb.Yaw, amb.Kind);
        }
        Chk(4, TrainCartAlive && !InTrain && TrainSplitDriver == 0 && !VehicleIsRemotelyOccupied(4), TrainCartPos);
        // Both the loose airplane and the tier-2 plane report index 5, and whichever is closer
        // sets bestD2.
        Chk(5, AirplaneAlive && !InAirplane && PlaneSplitDriver == 0 && !VehicleIsRemotelyOccupied(5), AirplanePos);
        Chk(5, AirplaneTier2Alive && !InAirplane && PlaneSplitDriver == 0 && !VehicleIsRemotelyOccupied(5), AirplaneTier2Pos);
        // When nothing is in range, bestD2 stays at 81 (range squared) and -1 is returned.
        bestD2 = bd2;
        return best;
    }

    /// <summary>
    /// The index is clamped so an out-of-range stored value still picks a valid radius instead of
    /// throwing.
    /// </summary>
    public float SelectedAnimalShooRadius => AnimalShooRadii[Math.Clamp(AnimalShooRadiusIndex, 0, AnimalShooRadii.Length - 1)];

    public void CycleAnimalShooRadius()
    {
        // This wraps back to the first radius after the last one.
        AnimalShooRadiusIndex = (AnimalShooRadiusIndex + 1) % AnimalShooRadii.Length;
        LastCraft = $"Dierenstraal: {SelectedAnimalShooRadius:0}m";
    }

    /// <summary>
    /// This is a one-byte code for sending or saving the radius, and it is lossy. Anything up to 9
    /// m becomes code 1 and decodes to 6 m. Unmatched codes decode to 12 m.
    /// </summary>
    public static byte EncodeAnimalShooRadius(float radius) =>
        radius <= 9f ? (byte)1 :
        radius <= 18f ? (byte)0 :
        radius <= 32f ? (byte)2 : (byte)3;

    public static float DecodeAnimalShooRadius(byte code) => code switch
    {
        1 => 6f,
        2 => 24f,
        3 => 40f,
        _ => 12f
    };

    public int CountShooableAnimals(float radius) => CountShooableAnimals(Player.Position, radius);

    public int CountShooableAnimals(Vector3 center, float radius)
    {
        // Non-finite input counts nothing instead of comparing against NaN.
        if (!float.IsFinite(center.X) || !float.IsFinite(center.Z) || !float.IsFinite(radius)) return 0;
        // The same 4 to 48 m clamp as ShooAnimalsInRadius keeps the count matching what a shoo
        // would move.
        radius = Math.Clamp(radius, 4f, 48f);
        float r2 = radius * radius;
        int count = 0;
        foreach (var entity in Entities)
        {
            if (!IsShooableAnimal(entity)) continue;
            float dx = entity.Pos.X - center.X, dz = entity.Pos.Z - center.Z;
            // The test is horizontal only, so animals far above or below still count.
            if (dx * dx + dz * dz <= r2) count++;
        }
        return count;
    }

    /// <summary>
    /// Physically gathers every ordinary animal inside the horizontal bowl and
    /// places it on a clear supported site OUTSIDE that bowl. This deliberately
    /// keeps vertical differences (fish swim, flyers fly, mobs stand) rather
    /// than projecting them onto a flat ring beneath the player.
    /// </summary>
    public int ShooAnimalsInRadius(float radius = 12f) => ShooAnimalsInRadius(Player.Position, radius);

    public int ShooAnimalsInRadius(Vector3 center, float radius)
    {
        if (World == null || !float.IsFinite(center.X) || !float.IsFinite(center.Y)
            || !float.IsFinite(center.Z) || !float.IsFinite(radius)) return 0;
        radius = Math.Clamp(radius, 4f, 48f);
        float r2 = radius * radius;
        int moved = 0;
        int found = 0;
        bool movedTame = false;
        foreach (var entity in Entities)
        {
            if (!IsShooableAnimal(entity)) continue;
            float dx = entity.Pos.X - center.X, dz = entity.Pos.Z - center.Z;
            // Only the horizontal distance decides membership, matching CountShooableAnimals.
            if (dx * dx + dz * dz > r2) continue;
            found++;
            // The moved count is passed as the sequence number, so each successive animal starts
            // its search at a new angle.
            if (!TryFindAnimalEvacuationSpot(entity, center, radius, moved,
                out var destination)) continue;
            SparkleBurst(entity.Pos + new Vector3(0f, 0.6f * entity.Scale, 0f));
            entity.Pos = destination;
            // FollowTarget and LeashCenter are moved together with Pos so the animal does not
            // wander straight back to its old spot.
            entity.FollowTarget = destination;
            entity.LeashCenter = destination;
            if (entity.Model.Behavior != Behavior.Swim)
                entity.Yaw = MathF.Atan2(destination.X - center.X, destination.Z - center.Z);
            entity.Moving = false;
            movedTame |= entity.Tamed;
            moved++;
        }
        // Tamed pets are held back for at least this long so they do not follow right back into
        // the circle. A longer wait that is already running is kept.
        if (movedTame) PetWaitTimer = MathF.Max(PetWaitTimer, 18f);
        // This counts every attempt, including ones that moved nothing.
        AnimalShoos++;
        string shooResult;
        if (moved <= 0)
        {
            shooResult = found <= 0
                ? $"Geen dieren binnen {radius:0}m gevonden."
                : "Geen veilige vrije plek buiten de cirkel gevonden.";
        }
        else
        {
            shooResult = $"{moved} dier{(moved == 1 ? "" : "en")} buiten de cirkel van {radius:0}m gezet.";
        }
        LastCraft = shooResult;
        return moved;
    }

    /// <summary>
    /// Workers, the "Kind" model, vehicles, world figures and stationary entities are never moved
    /// by a shoo.
    /// </summary>
    private static bool IsShooableAnimal(Entity? entity) => entity != null
        && entity.Model != null
        && entity.Model.Animated
        && !entity.Stationary
        && !entity.Model.Worker
        && entity.Model.Name != "Kind"
        && !IsVehicle(entity.Model)
        && !Models.IsWorldFigure(entity.Model);

    private bool TryFindAnimalEvacuationSpot(Entity entity, Vector3 center,
        float radius, int sequence, out Vector3 destination)
    {
        // On failure, destination stays at the animal's current position.
        destination = entity.Pos;
        for (int attempt = 0; attempt < 64; attempt++)
        {
            // 2.3999631 rad is the golden angle, so each moved animal (sequence) starts on a
            // different bearing; attempt * 0.61 then sweeps further around the ring for retries.
            float angle = sequence * 2.3999631f + attempt * 0.61f;
            // Candidates sit 4 to 10 m beyond the radius, cycling through five rings 1.5 m apart.
            // For example, radius 12 tries 16, 17.5, 19, 20.5 and 22 m.
            float distance = radius + 4f + (attempt % 5) * 1.5f;
            int cx = (int)MathF.Floor(center.X + MathF.Cos(angle) * distance);
            int cz = (int)MathF.Floor(center.Z + MathF.Sin(angle) * distance);
            // The InBounds check uses y=1, so only the column is tested. Heights are handled per
            // behavior below.
            if (!World!.InBounds(cx, 1, cz)) continue;
            if (entity.Model.Behavior == Behavior.Fly)
            {
                int ground = World.GroundHeight(cx, cz);
                // Flyers take the first in-bounds column, at least 6 above its ground and 4 above
                // the center, so they never need a floor check.
                destination = new Vector3(cx + 0.5f, MathF.Max(ground + 6f, center.Y + 4f), cz + 0.5f);
                return true;
            }
            if (entity.Model.Behavior == Behavior.Swim)
            {
                // The water search runs downward from 5 blocks above the swimmer's feet to at most
                // 14 blocks below that, clamped to the world's inner rows.
                int near = Math.Clamp((int)MathF.Floor(entity.Pos.Y) + 5, 1, World.Height - 2);
                int lowest = Math.Max(1, near - 14);
                for (int yy = near; yy >= lowest; yy--)
                {
                    if (World.Get(cx, yy, cz) != BlockType.Water) continue;
                    int topY = yy;
                    while (topY + 1 < World.Height && World.Get(cx, topY + 1, cz) == BlockType.Water) topY++;
                    destination = new Vector3(cx + 0.5f, entity.SwimYForSurface(World, cx, cz, topY), cz + 0.5f);
                    if (SwimmingAnimalSiteIsClear(entity, destination, topY)) return true;
                    // Only the highest water column found under the search start is tried. If that
                    // site is blocked, this angle is given up rather than searching deeper.
                    break;
                }
                continue;
            }
            int floor = Entity.SupportSurfaceNear(World, cx, cz, entity.Pos.Y + 1.5f);
            // Ground animals need a solid, non-leaf, non-cloud block under the floor and two free,
            // dry cells of headroom. A failure here moves on to the next angle.
            if (floor < 1 || floor + 1 >= World.Height
                || World.Get(cx, floor - 1, cz) is BlockType.Air or BlockType.Water
                    or BlockType.Leaves or BlockType.Cloud
                || World.IsSolid(cx, floor, cz) || World.IsSolid(cx, floor + 1, cz)
                || World.Get(cx, floor, cz) == BlockType.Water) continue;
            // Even after the column checks pass, the final position comes from TryFindAnimalFloor
            // and must also pass a ground-pose check facing away from the center.
            if (!TryFindAnimalFloor(entity.Model, cx + 0.5f, cz + 0.5f, 0, out destination,
                null, null, 8f, 3f, false, 5f, entity.Pos.Y, null, 0f))
                continue;
            if (entity.IsGroundPoseSafe(World, destination,
                MathF.Atan2(destination.X - center.X, destination.Z - center.Z), 4f))
                return true;
        }

        return false;
    }

    // ---------- dierenvriendjes op afstand houden ----------
    /// <summary>
    /// Sends every tamed animal friend off a few metres away from the player so
    /// the path is clear, and makes them wait a little while before they follow
    /// again. Each one picks a random spot around the player and only goes
    /// there if it has a patch to stand on; anyone without one simply stays
    /// put where it is. Returns how many friends actually moved.
    /// </summary>
    public int ShooFriendsAway()
    {
        // Any mounted pet is dismounted first, so it can be moved like the others.
        if (MountedIndex >= 0) MountedIndex = -1;
        var center = Player.Position;
        int shooed = 0;
        foreach (var e in Entities)
        {
            if (e == null || !e.Tamed) continue;
            float angle = Rnd() * MathF.PI * 2f;
            // The target lies 9 to 12 m from the player at a random bearing.
            float dist = 9f + Rnd() * 3f;
            var target = new Vector3(center.X + MathF.Cos(angle) * dist, center.Y,
                                     center.Z + MathF.Sin(angle) * dist);
            if (e.Model.Behavior == Behavior.Swim)
            {
                // Swimmers stay where they are.
                e.FollowTarget = e.Pos;
                continue;
            }
            if (e.Model.Behavior == Behavior.Fly)
            {
                // Flyers out of bounds are skipped without moving. They keep their own height, so
                // only the horizontal target is used.
                if (!World!.InBounds((int)MathF.Floor(target.X), (int)target.Y, (int)MathF.Floor(target.Z))) continue;
                target.Y = e.Pos.Y;
            }
            else
            {
                // Ground friends try eight directions around the player for a
                // spot to stand on before they give up.
                bool found = false;
                // Eight tries spread 45° apart start from the random angle, so every direction
                // around the player is covered once.
                for (int attempt = 0; attempt < 8 && !found; attempt++)
                {
                    float tryAngle = angle + attempt * MathF.PI * 2f / 8f;
                    found = TryFindAnimalFloor(e.Model,
                        center.X + MathF.Cos(tryAngle) * dist,
                        center.Z + MathF.Sin(tryAngle) * dist,
                        4, out target,
                        e.Pos, null,
                        8f, 3f,
                        false, 4f,
                        e.Pos.Y, center,
                        8f);
                }
                if (!found) {
                    e.FollowTarget = e.Pos; // nowhere to go; let go anyway
                    continue;
                }
            }
            SparkleBurst(e.Pos + new Vector3(0f, 0.6f, 0f));
            e.Pos = target; e.FollowTarget = target; e.LeashCenter = target;
            shooed++;
        }
        // This is set unconditionally, even when nothing moved, so pets always pause for 12 s.
        PetWaitTimer = 12f;
        PetShoos++;
        LastCraft = shooed <= 0 ? "🐾 Geen vriendjes om weg te sturen"
            : $"🐾➡️ {shooed} vriendje{(shooed == 1 ? "" : "s")} even opzij — stap snel in! (ze komen zo terug)";
        return shooed;
    }

    public Vector3 BalloonPilotPosition => BalloonPos + Vector3.UnitY * (ExpandedCityTransportEnabled ? 0.3f : 0f);

    public bool InAnyVehicle => InAirplane || InBoat || InTrain
        || InHelicopter || InRocket || InBalloon || InFigureCar
        || IsThemeParkRider(1) || InTownVehicle || OnTownRide;

    // ---------- vliegtuigupgrade ----------
    /// <summary>Tier van het eigen vliegtuig: 1 vanaf 5 vluchten, 2 vanaf 15.</summary>
    public int AirplaneTier => AirplaneFlights >= 15 ? 2 : AirplaneFlights >= 5 ? 1 : 0;
    /// <summary>Snelheidsfactor per tier.</summary>
    public float AirplaneSpeedBoost => AirplaneTier == 2 ? 1.6f : (AirplaneTier == 1 ? 1.25f : 1f);

    // ── Camera blend helper ─────────────────────────────────────────────────
    /// <summary>True during the chase-cam boarding slide-in.</summary>
    public bool CameraBoarding => _camBlendT > 0f;

    // ── Pause-nudge guard ────────────────────────────────────────────────────

    /// <summary>
    /// Forces all vehicle prev-frame positions to their current body coords.
    /// Called after a frozen simulation step (pause) to eliminate the single-frame
    /// position nudge of the vehicles.
    /// </summary>
    public void SyncVehiclePrevPositions()
    {
        // Only these five vehicles are synced. The train and the other vehicles are not touched
        // here.
        _airplanePrevPos = AirplanePos;
        _boatPrevPos     = BoatPos;
        _helicopterPrevPos = HelicopterPos;
        _rocketPrevPos   = RocketPos;
        _balloonPrevPos  = BalloonPos;
    }

    /// <summary>Geeft de fallback terug als de vector niet eindig is.</summary>
    private static Vector3 SanitizeVec(Vector3 v, Vector3 fallback = default) =>
        (float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z)) ? v : fallback;

    // ---------- bloemenbouquet ----------
    /// <summary>Bloemen plaatsen naast een net geplaatst exemplaar — een compact bouquet van hoogstens vier extra bloemen.</summary>
    private void SpreadFlowersAround(int cx, int cy, int cz, BlockType flower)
    {
        int extra = 0;
        // The && extra < 4 in both loop conditions stops the 3×3 ring once four flowers have been
        // placed.
        for (int dx = -1; dx <= 1 && extra < 4; dx++)
        for (int dz = -1; dz <= 1 && extra < 4; dz++)
        {
            if (dx == 0 && dz == 0) continue;
            int nx = cx + dx, nz = cz + dz;
            if (!World!.InBounds(nx, cy, nz)) continue;
            if (World.Get(nx, cy, nz) != BlockType.Air) continue;
            if (!World.InBounds(nx, cy - 1, nz)) continue;
            var below = World.Get(nx, cy - 1, nz);
            // A flower needs a non-air, non-water block beneath it.
            if (below == BlockType.Air || below == BlockType.Water) continue;
            World.Set(nx, cy, nz, flower);
            extra++;
            Spawn(new Vector3(nx + 0.5f, cy + 0.3f, nz + 0.5f), new Vector3(0, 0.5f, 0), 0.8f, 0.1f, Tile.WoolPink);
        }
        if (extra > 0) LastCraft = $"🌸 Bouquet! {extra} extra bloemen gegroeid";
    }

    // ---------- schatkaart ----------
    public bool TreasureMapActive => TreasureMapTarget.HasValue;

    // ── Seasons (one per in-game day, cycling every 4 days) ─────────────────
    public int CurrentSeason => (DayNumber - 1) % 4;
    public string CurrentSeasonName => CurrentSeason switch
    {
        0 => "Lente",
        1 => "Zomer",
        2 => "Herfst",
        _ => "Winter",
    };
    /// <summary>
    /// Ambient sparkle tint for the current season.
    /// </summary>
    public Tile SeasonalAmbientTile() => Time.SeasonNow switch
    {
        Season.Spring => Tile.WoolPink,
        Season.Summer => Tile.Gold,
        Season.Autumn  => Tile.WoolOrange,
        _              => Tile.WoolWhite,
    };

    // ---------- bloktimer: slaan ----------
    /// <summary>Aantal slagen op het huidige blok — voor de barst-animatie.</summary>
    public int MiningHits => _miningHits;

    /// <summary>Hardheid van het geslagen blok (1..5) — voor de barst-animatie.</summary>
    public int MiningNeed { get; private set; }

    /// <summary>Is er net een blok geslagen — voor de barst-animatie.</summary>
    public bool MiningActive { get; private set; }

    /// <summary>Blokpositie van het actieve mijnen — voor de barst-animatie.</summary>
    public int MiningX { get; private set; }
    public int MiningY { get; private set; }
    public int MiningZ { get; private set; }

    /// <summary>Voortgang voor de barst-animatie voor de lokale actor, 0..1 — voor de barst-animatie.</summary>
    public float MiningProgress
    {
        get
        {
            // One-hit blocks never show cracks.
            if (!MiningActive || MiningNeed <= 1) return 0f; // geen barst-animatie nodig
            return MathF.Min(1f, (float)_miningHits / MiningNeed);
        }
    }

    /// <summary>Voortgang voor de barst-animatie voor een specifieke controller, 0..1 — voor de barst-animatie.</summary>
    public float MiningProgressFor(int player)
    {
        long key; int hits; RayHit target;
        switch (player)
        {
            case 2: key = _miningKey2; hits = _miningHits2; target = Target2; break;
            case 3: key = _miningKey3; hits = _miningHits3; target = Target3; break;
            case 4: key = _miningKey4; hits = _miningHits4; target = Target4; break;
            default: return MiningProgress;
        }
        // A key of -1 means no block is being mined. Progress is recomputed from the block the
        // controller currently targets.
        if (key == -1 || hits <= 0 || !target.Hit) return 0f;
        int need = BlockHardness(target.Block);
        if (need <= 1) return 0f;
        return MathF.Min(1f, (float)hits / need);
    }

    /// <summary>Vier barst-stadia (0..3) voor de blokkenwereld.</summary>
    public static int CrackStage(float prog)
        => prog <= 1e-3f ? -1 : Math.Min(3, (int)MathF.Ceiling(prog * 4f) - 1);

    /// <summary>Hardheid per blok — hoeveel slagen tot het barst.</summary>
    public static int BlockHardness(BlockType b) => b switch
    {
        BlockType.Gold or BlockType.Diamond or BlockType.Emerald
            or BlockType.Ruby or BlockType.Amethyst
            or BlockType.Saffier or BlockType.Gouderts
            => 5,
        BlockType.Stone or BlockType.Cobblestone
            or BlockType.StoneBricks or BlockType.Marble or BlockType.Leisteen
            or BlockType.Graniet
            => 4,
        BlockType.Ice or BlockType.Bricks or BlockType.Terracotta
            or BlockType.Koper or BlockType.Klei or BlockType.Zandsteen
            => 3,
        BlockType.OakLog or BlockType.OakPlanks or BlockType.Bookshelf
            or BlockType.Bamboe or BlockType.Berken or BlockType.Spar
            or BlockType.Mahonie or BlockType.Wilg
            => 2,
        _ => 1,
    };

    private void ResetMining() { _miningKey = -1; _miningHits = 0; MiningNeed = 0; MiningActive = false; }
    private bool MineGate(ref long key, ref int hits, int x, int y, int z, BlockType b)
    {
        int need = BlockHardness(b);
        // One-hit blocks break at once and clear any partial progress.
        if (need <= 1) { key = -1; hits = 0; return true; }
        long k = PackPos(x, y, z);
        // Hitting a different block restarts the count, so progress never carries over between
        // blocks.
        if (key != k) { key = k; hits = 0; }
        hits++;
        MiningTaps++;
        CrackBurst(x, y, z, b, hits, need);
        // The key and hit count are cleared on the breaking hit, so the next block starts fresh.
        if (hits >= need) { key = -1; hits = 0; return true; }
        return false;
    }

    /// <summary>Eén slag op een blokje; true als het nu breekt (genoeg slagen) — voor de barst-animatie.</summary>
    public bool TryMineHit(int x, int y, int z, BlockType b)
    {
        int need = BlockHardness(b);
        bool broke = MineGate(ref _miningKey, ref _miningHits, x, y, z, b);
        if (broke)
        {
            MiningActive = false; MiningNeed = 0;
            return broke;
        }

        MiningActive = true; MiningNeed = need;
        MiningX = x; MiningY = y; MiningZ = z;
        HandSwing = 1f;
        LastCraft = $"⛏️ {BlockRegistry.Get(b).Name} barst… ({_miningHits}/{need})";
        return broke;
    }

    // Per-slag barst-fragmenten, uit het geraakte blok — en steeds meer
    // naarmate het bijna breekt.
    private void CrackBurst(int x, int y, int z, BlockType b, int stage, int need)
    {
        var def = BlockRegistry.Get(b);
        // More fragments appear with each hit: hit 1 gives 5, and hit 4 gives 11.
        int n = 3 + stage * 2;
        for (int i = 0; i < n; i++)
        {
            float h = (Rnd() - 0.5f) * 3f, v = (Rnd() - 0.5f) * 3f;
            float up = 1.4f + Rnd() * 2f;
            var o = new Vector3(x + 0.15f + Rnd() * 0.7f, y + 0.2f + Rnd() * 0.6f, z + 0.15f + Rnd() * 0.7f);
            Spawn(o, new Vector3(h, up, v), 0.4f, 0.09f, def.Side);
        }
        // Shake only ever grows here. An existing stronger shake is kept.
        CamShake = MathF.Max(CamShake, 0.08f + 0.03f * stage);
    }

    /// <summary>
    /// Requests a fresh, randomly generated island world. This is deliberately
    /// not applied the instant the player clicks the button: starting a new game
    /// must not leave a mistaken confirmation one click away. A second click of
    /// the same button applies it.
    /// Multiplayer shares one host-selected world, so the local solo-creation
    /// path is refused while either role is active rather than creating a new
    /// world for one participant under a pending/active LAN session.
    /// </summary>
    public void RequestNewWorld()
    {
        // In a LAN session, any pending confirmation is cancelled, so a later click cannot apply
        // it.
        if (LanHostActive || LanClientActive)
        {
            NewWorldConfirmTimer = 0f;
            ResetConfirmTimer = 0f;
            LastCraft = "Stop samen spelen eerst om een nieuwe wereld te starten";
            // Keep the pause screen and the settings menu in sync (both read
            // this status line live, but will not repaint until dirty).
            PauseDirty = true;
            SettingsDirty = true;
            return;
        }
        // The second click only counts while the 5 s window from the first is still open.
        if (NewWorldConfirmTimer > 0f)
        {
            NewWorldConfirmTimer = 0f;
            ResetConfirmTimer = 0f;
            // This only raises a request counter. The world is rebuilt by whatever watches it.
            WorldReseedRequest++;
            // Starting over also closes the settings menu, so the player sees the
            // fresh islands straight away.
            PauseOpen = false; SettingsOpen = false;
            LastCraft = "🎲 Nieuwe willekeurige wereld wordt gemaakt...";
        }
        else
        {
            NewWorldConfirmTimer = 5f; ResetConfirmTimer = 0f;
            LastCraft = "🎲 Klik nog eens binnen 5 seconden voor een nieuwe wereld";
        }
        // Repaint the pause and settings screens so the new status shows immediately.
        PauseDirty = true; SettingsDirty = true;
    }

    /// <summary>
    /// Counts down the pending new-world and reset confirmations; when one of
    /// them runs out, the pause and settings screens are marked for repaint.
    /// </summary>
    public void AdvanceWorldActionConfirmationTimers(float dt)
    {
        // Zero or negative steps (such as a pause) leave the timers untouched.
        if (dt <= 0f) return;
        bool newWorldPending = NewWorldConfirmTimer > 0f;
        bool resetPending = ResetConfirmTimer > 0f;
        NewWorldConfirmTimer = MathF.Max(0f, NewWorldConfirmTimer - dt);
        ResetConfirmTimer = MathF.Max(0f, ResetConfirmTimer - dt);
        // Repaint happens only on the step where a pending timer reaches zero, not on every tick.
        if ((newWorldPending && NewWorldConfirmTimer == 0f) || (resetPending && ResetConfirmTimer == 0f))
        {
            PauseDirty = true;
            SettingsDirty = true;
        }
    }

    /// <summary>
    /// Number of growing tree saplings.
    /// </summary>
    public int GrowingSaplingsCount => _saplings.Count;

    /// <summary>
    /// Serialises saplings as <c>x,y,z,age</c> entries. Age is stored with up
    /// to three decimals.
    /// </summary>
    public string SerializeGrowingSaplings()
    {
        // An empty string means none, and loading it clears the list.
        if (_saplings.Count == 0) return "";
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        foreach (var (pos, age) in _saplings)
        {
            if (sb.Length > 0) sb.Append(';');
            // Positions are truncated to int, so fractional positions are not kept across a save.
            sb.Append((int)pos.X).Append(',')
              .Append((int)pos.Y).Append(',')
              .Append((int)pos.Z).Append(',')
              .Append(age.ToString("0.###", culture));
        }
        return sb.ToString();
    }

    public void DeserializeGrowingSaplings(string blob)
    {
        // Loading always replaces the list. Malformed entries are skipped silently, not rejected.
        _saplings.Clear();
        if (string.IsNullOrEmpty(blob)) return;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var item in blob.Split(';'))
        {
            var part = item.Split(',');
            if (part.Length != 4) continue;
            if (!float.TryParse(part[0], System.Globalization.NumberStyles.Float, culture, out float x)) continue;
            if (!float.TryParse(part[1], System.Globalization.NumberStyles.Float, culture, out float y)) continue;
            if (!float.TryParse(part[2], System.Globalization.NumberStyles.Float, culture, out float z)) continue;
            if (!float.TryParse(part[3], System.Globalization.NumberStyles.Float, culture, out float age)) continue;
            // Entries with zero or negative age are dropped.
            if (age <= 0f) continue;
            _saplings.Add((new Vector3(x, y, z), age));
        }
    }

    /// <summary>Number of growing crops.</summary>
    public int GrowingCropsCount => _crops.Count;

    /// <summary>Serialise growing crops as <c>x,y,z,age,type</c> entries. Age is stored with up to three decimals.</summary>
    public string SerializeGrowingCrops()
    {
        if (_crops.Count == 0) return "";
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        foreach (var (pos, age, type) in _crops)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append((int)pos.X).Append(',')
              .Append((int)pos.Y).Append(',')
              .Append((int)pos.Z).Append(',')
              .Append(age.ToString("0.###", culture)).Append(',').Append(type);
        }
        return sb.ToString();
    }

    public void DeserializeGrowingCrops(string blob)
    {
        _crops.Clear();
        if (string.IsNullOrEmpty(blob)) return;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var item in blob.Split(';'))
        {
            var part = item.Split(',');
            if (part.Length != 5) continue;
            if (!float.TryParse(part[0], System.Globalization.NumberStyles.Float, culture, out float x)) continue;
            if (!float.TryParse(part[1], System.Globalization.NumberStyles.Float, culture, out float y)) continue;
            if (!float.TryParse(part[2], System.Globalization.NumberStyles.Float, culture, out float z)) continue;
            if (!float.TryParse(part[3], System.Globalization.NumberStyles.Float, culture, out float age)) continue;
            // Type is parsed with the current culture, unlike the floats. Only 0..3 is accepted.
            if (!int.TryParse(part[4], out int type)) continue;
            if (age <= 0f || type < 0 || type > 3) continue;
            _crops.Add((new Vector3(x, y, z), age, type));
        }
    }

    /// <summary>Number of TNT bombs currently burning. Save/load serialises them
    /// with the fuse each still had, so resuming does not refill or restart it.</summary>
    public int ArmedBombCount => Bombs.Count;

    /// <summary>Serialises active bombs as <c>x,y,z,fuse</c> entries. Fuse is in
    /// seconds.</summary>
    public string SerializeArmedBombs()
    {
        if (Bombs.Count == 0) return "";
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        var sb = new System.Text.StringBuilder();
        foreach (var bomb in Bombs)
        {
            if (sb.Length > 0) sb.Append(';');
            sb.Append((int)bomb.Pos.X).Append(',')
              .Append((int)bomb.Pos.Y).Append(',')
              .Append((int)bomb.Pos.Z).Append(',')
              .Append(bomb.Fuse.ToString("0.###", culture));
        }
        return sb.ToString();
    }

    public void DeserializeArmedBombs(string blob)
    {
        Bombs.Clear();
        if (string.IsNullOrEmpty(blob)) return;
        var culture = System.Globalization.CultureInfo.InvariantCulture;
        foreach (var item in blob.Split(';'))
        {
            var part = item.Split(',');
            if (part.Length != 4) continue;
            if (!float.TryParse(part[0], System.Globalization.NumberStyles.Float, culture, out float x)) continue;
            if (!float.TryParse(part[1], System.Globalization.NumberStyles.Float, culture, out float y)) continue;
            if (!float.TryParse(part[2], System.Globalization.NumberStyles.Float, culture, out float z)) continue;
            if (!float.TryParse(part[3], System.Globalization.NumberStyles.Float, culture, out float fuse)) continue;
            // Bombs whose fuse had run out are not restored.
            if (fuse <= 0f) continue;
            Bombs.Add(new BombFuse(new Vector3(x, y, z), fuse));
        }
    }

    /// <summary>Current view distance in chunk rings.</summary>
    public int ViewDistanceChunks => _viewChunks;

    /// <summary>Number of live movement-track entries (schildpad + pinguïn). Validation/diagnostics.</summary>
    public int EntityTrackEntries => _schildpadLastPos.Count + _pinguinLastPos.Count;

    /// <summary>
    /// HotbarIndex must be a valid index into PlaceableRegistry.All.
    /// </summary>
    public Placeable Selected => PlaceableRegistry.All[HotbarIndex];

    /// <summary>Creates fresh per-category item memory (-1 = nothing remembered).</summary>
    private static int[] CreateHotbarCategoryMemory()
    {
        var memory = new int[PlaceableRegistry.HotbarCategoryNames.Length];
        Array.Fill(memory, -1);
        return memory;
    }

    public int SelectedHotbarCategory => PlaceableRegistry.HotbarCategoryOf(HotbarIndex);

    /// <summary>
    /// Item position inside its category's list of available items, or 0 when
    /// it is not in that list; <see cref="HotbarSlotIndex"/> returns the item
    /// occupying a rendered 9-slot page slot.
    /// </summary>
    public int HotbarItemPosition(int placeableIndex)
    {
        var items = AvailableHotbarItems(PlaceableRegistry.HotbarCategoryOf(placeableIndex));
        // An item missing from its category list reports position 0, which puts it on the first
        // page.
        for (int i = 0; i < items.Count; i++) if (items[i] == placeableIndex) return i;
        return 0;
    }

    public int HotbarSlotIndex(int placeableIndex, int slot)
    {
        if (slot < 0 || slot >= 9) return -1;
        var items = AvailableHotbarItems(PlaceableRegistry.HotbarCategoryOf(placeableIndex));
        // This is the first index of the 9-slot page holding the item. For example, position 13
        // gives start 9.
        int start = HotbarItemPosition(placeableIndex) / 9 * 9;
        // Slots past the end of the last page are padding and return -1.
        return start + slot >= items.Count ? -1 : items[start + slot];
    }

    /// <summary>
    /// Selects an actual rendered item without changing the visible page.
    /// Empty padding cannot be chosen accidentally, and the chosen item
    /// becomes its category's remembered item.
    /// </summary>
    public bool SelectHotbarSlot(int slot)
    {
        int selected = HotbarSlotIndex(HotbarIndex, slot);
        // A padding or out-of-range slot changes nothing.
        if (selected < 0) return false;
        ResumeBuilding(CurrentLocalUiSlot);
        HotbarIndex = selected;
        // The choice is remembered for its category, so switching back to the category restores
        // it.
        _lastHotbarCategoryItems[SelectedHotbarCategory] = selected;
        LastCraft = $"{PlaceableRegistry.HotbarCategoryNames[SelectedHotbarCategory]}: {Selected.Name}";
        ClearCraftedHand();
        return true;
    }
}
