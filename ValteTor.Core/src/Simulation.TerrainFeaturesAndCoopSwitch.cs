/*
 * Validates and applies a single layer of hill features to the player's starter city and records
 * it as an undo entry. Each feature's 16-unit regions are marked blocked when existing parts,
 * block edits, landscape regions, roads, town sets, scenery, works or sampled water already occupy
 * them. A climb profile, built once by simulating fixed-wing take-off runs, gives the lowest
 * height a plane corner reaches per block of forward distance; the Classic departure checks
 * compare ground and obstacles against it to decide whether a parked plane can leave or needs
 * repair. The cooperative switch minigame shares its pad list, participant list and CoopSwitch
 * properties between StartCoopSwitchChallenge, which finds three orange/blue pad pairs plus a
 * finish, and UpdateCoopSwitchChallenge, which advances one stage per frame-accumulated
 * three-second joint hold and then awards the win.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    /// <summary>
    /// Adds a layer of hills to the owner's starter city. Regions that hold existing content or water are blocked
    /// and stay untouched.
    /// </summary>
    public CityTerrainFeatureReport ApplyCityTerrainFeatures(
        CityTerrainFeatureRecipe? recipe, string? contentHash)
    {
        // Every failure uses the same report shape, with all flags false and all counts zero; only
        // the message differs.
        CityTerrainFeatureReport Fail(string message) => new(false, false, false, message, 0, 0, 0);
        // Applying requires an open city with no unavailability reason, a landscape built from the
        // Starter template, and a custom landscape.
        if (_city is not { Open: true } || CityUnavailableReason() is not null ||
            World.Landscape is not { Template: CityLandscapeTemplate.Starter } landscape || !World.CustomLandscape)
            return Fail("Open Overzicht in je eigen startstad om de bergen aan te vullen.");
        // Refused while a build action is in progress (a stroke, a moving block or a moving prop),
        // so the landscape never changes under an unfinished edit.
        if (_city.Stroking || _city.Moving is not null || _city.MovingProp is not null)
            return Fail("Rond eerst je huidige bouwactie af.");
        // The recipe key must be a known terrain id, and the hash must be exactly 64 hex digits
        // (Uri.IsHexDigit accepts either case). There must be one to eight valid features with
        // ordinally unique ids; two features both named "a" give a distinct count of 1 against a
        // length of 2 and are rejected.
        if (recipe is null || !CityLandscape.TerrainId(recipe.Key) || contentHash is not { Length: 64 } ||
            !contentHash.All(Uri.IsHexDigit) || recipe.Features is not { Length: > 0 and <= 8 } ||
            recipe.Features.Any(f => !CityLandscape.ValidTerrainFeature(f)) ||
            recipe.Features.Select(f => f.Id).Distinct(StringComparer.Ordinal).Count() != recipe.Features.Length)
            return Fail("Ongeldige bergen: maximaal acht begrensde vormen volledig buiten de beschermde stad.");
        // An identical key and hash counts as success with applied false and already-present true,
        // reporting the existing feature count; any other active layer must be undone first.
        if (landscape.TerrainFeatures is { } current)
            // Keep a second launch safe if the chooser was opened before the first one finished.
            return current.Key == recipe.Key && current.Hash == contentHash
                ? new(true, false, true, "Deze bergen zijn al toegepast.", current.Features.Length, 0, 0)
                : Fail("Er is al een berglaag actief. Maak die eerst ongedaan voordat je een andere toepast.");
        // A single player near any feature refuses the whole recipe; the helper always sets the
        // error when it returns false.
        if (!TerrainFeatureActorsOutside(recipe.Features, out var actorError))
            return Fail(actorError!);
        // The protected set is built once and reused for every region of every feature.
        var protectedRegions = TerrainFeatureProtectedRegions();
        var states = new List<CityLandscape.TerrainFeatureState>();
        int total = 0, blocked = 0;
        foreach (var terrainFeature in recipe.Features)
        {
            // Each feature starts with no blocked regions; blocks are added only as regions are
            // tested below.
            var state = new CityLandscape.TerrainFeatureState(terrainFeature, null);
            int free = 0;
            foreach (var region in state.Regions())
            {
                // total counts every region of every feature, blocked or not, and is returned in
                // the report.
                total++;
                bool occupied = protectedRegions.Contains(region);
                // Water is sampled only inside this window around CityLandscape.Centre. Outside
                // it, only the protected-region set can block a region.
                if (!occupied && Math.Abs(region.X * 16 - CityLandscape.Centre) < 1232 &&
                    Math.Abs(region.Z * 16 - CityLandscape.Centre) < 1232)
                {
                    // Every second column and row is sampled, giving 8 by 8 = 64 baseline probes
                    // per 16 by 16 region, and the loops stop at the first wet probe.
                    for (int z = 0; z < 16 && !occupied; z += 2)
                        for (int x = 0; x < 16 && !occupied; x += 2)
                        {
                            var ground = landscape.Baseline(region.X * 16 + x, region.Z * 16 + z);
                            // Water standing above the ground height makes the region occupied,
                            // except when the water level is exactly 34.
                            occupied = ground.Water > ground.Height && ground.Water != 34;
                        }
                }
                // Blocked regions are stored in the feature state so later checks such as
                // TerrainFeaturesStillFree skip them.
                if (occupied) { state.Block(region.X, region.Z); blocked++; }
                else free++;
            }
            // If any one feature has no free region, the whole recipe is abandoned before the
            // landscape is touched, so nothing is applied partially.
            if (free == 0)
                return Fail("Een berg raakt uitsluitend bestaand of beschermd terrein; niets is toegepast.");
            states.Add(state);
        }
        // contentHash cannot be null here because the 64-character check above already passed.
        var layer = new CityLandscape.TerrainFeatureLayer(recipe.Key, contentHash!, states.ToArray());
        // If setting the layer, the world notification or the undo push throws, the layer is
        // cleared and the world notified again before rethrowing, so no half-registered layer
        // remains.
        try
        {
            landscape.SetTerrainFeatures(layer);
            World.TerrainFeaturesApplied();
            CityPush(new CityTerrainFeatureAction(World, null, layer) { Label = "bergen aangevuld" });
            _city!.Message = "De bergen zijn aangevuld.";
            // Report counts are the number of features, the total regions examined and how many of
            // them were blocked.
            return new(true, true, false, _city.Message, states.Count, total, blocked);
        }
        catch
        {
            landscape.SetTerrainFeatures(null);
            World.TerrainFeaturesApplied();
            throw;
        }
    }

    /// <summary>The regions owned by existing content.</summary>
    private HashSet<(int X, int Z)> TerrainFeatureProtectedRegions()
    {
        // Entries are region cells, each one 16 world units wide.
        var regions = new HashSet<(int X, int Z)>();
        // AddBox clamps cells to 212..812. Boxes lying entirely below 3392 (212 * 16) or above
        // 12992 (812 * 16) on X or Z are skipped without looping.
        void AddBox(Vector3 min, Vector3 max)
        {
            if (max.X < 3392f || max.Z < 3392f ||
                min.X > 12992f || min.Z > 12992f) return;
            // Floor division maps world coordinates to cells: a box spanning Z 3400 to 3420 covers
            // cells 212 (3400 / 16 = 212.5) through 213 (3420 / 16 = 213.75).
            for (int z = Math.Max(212, (int)MathF.Floor(min.Z / 16)); z <= Math.Min(812, (int)MathF.Floor(max.Z / 16)); z++)
                for (int x = Math.Max(212, (int)MathF.Floor(min.X / 16)); x <= Math.Min(812, (int)MathF.Floor(max.X / 16)); x++)
                    regions.Add((x, z));
        }
        // Saved part edits protect either their part's bounds or, for generated entries, the
        // single region their id encodes.
        foreach (var edit in World.PartWorld.CaptureSave().Edits)
        {
            if (edit.Part is { } part) { var (a, b) = part.Bounds; AddBox(a, b); continue; }
            if (BrickPartWorld.TryGeneratedAddress(edit.Id, out int x, out int z, out _))
                regions.Add((x, z));
        }
        var changes = new List<(int X, int Y, int Z, byte Shape)>();
        World.CollectEdits(changes);
        // Shifting by 4 floors the value to its 16-unit region, including for negative
        // coordinates.
        foreach (var (x, _, z, _) in changes) regions.Add((x >> 4, z >> 4));
        // Regions already recorded by the landscape itself are protected too.
        foreach (var (x, z, _) in World.Landscape!.Regions()) regions.Add((x, z));
        if (World.Roads is not null) regions.UnionWith(World.Roads.Chunks);
        foreach (var set in World.PlacedTownSets)
            if (World.TryGetPlacedTownSetBox(set.Model, set.Position, set.QuarterTurns, out var min, out var max))
                AddBox(min, max);
        if (World.Scenery is not null)
            foreach (var p in World.Scenery.All)
            {
                // Stud coordinates are halved to world units, and the box reaches five units each
                // way across the full world height.
                float px = p.StudX * .5f, pz = p.StudZ * .5f;
                // Buildings/music props are narrower, but this conservative five-cell radius leaves a safe landscape gap.
                AddBox(new(px - 5f, 0, pz - 5f), new(px + 5f, World.Height, pz + 5f));
            }
        if (World.Works is not null)
        {
            foreach (var b in World.Works.Bridges) { var (a, c) = b.Box; AddBox(a, c); }
            foreach (var l in World.Works.Lines) { var (a, c) = l.Box; AddBox(a, c); }
        }
        return regions;
    }

    /// <summary>
    /// Rechecks an applied layer against the current protected set. Only unblocked regions matter,
    /// a null layer is always free, and the first conflict returns false with the message.
    /// </summary>
    private bool TerrainFeaturesStillFree(CityLandscape.TerrainFeatureLayer? layer, out string? error)
    {
        error = null;
        if (layer is null) return true;
        var protectedRegions = TerrainFeatureProtectedRegions();
        foreach (var feature in layer.Features)
            foreach (var region in feature.Regions())
                if (!feature.IsBlocked(region.X, region.Z) && protectedRegions.Contains(region))
                {
                    error = "Op de berggrond zijn intussen onderdelen, wegen of groen geplaatst. Die blijven behouden.";
                    return false;
                }
        return true;
    }

    private bool TerrainFeatureActorsOutside(
        IEnumerable<CityTerrainFeature> features, out string? error)
    {
        // The error is set up front so every early false return carries it; it is cleared only on
        // success.
        error = "Ga eerst met alle spelers terug naar de stad voordat je de berggrond verandert.";
        for (int p = 1; p <= LocalPlayers; p++)
        {
            // Player slots run from 1 to LocalPlayers; inactive slots are skipped.
            if (!IsLocalPlayerActive(p)) continue;
            Vector3 host;
            if (Planetary is { } runtime)
            {
                // In planetary mode the actor position is mapped back to original coordinates;
                // players who cannot be mapped or who are not on Earth are ignored.
                if (!runtime.Legacy.TryToOriginal(runtime.Actor(p).Position, out host, out var body) || body != SpaceBody.Earth) continue;
            }
            else host = LocalPlayer(p).Position;
            foreach (var feature in features)
            {
                // Player coordinates are shifted by 8192 on X and Z into feature space; a player
                // at X 8200 near a feature at X 5 gives dx = 3.
                double dx = host.X - 8192f - feature.X, dz = host.Z - 8192f - feature.Z;
                double radius = feature.Reach + .3f;
                // The test compares squared distances against reach + 0.3 + 2. For reach 10 the
                // limit is 12.3, so a player 12.2 away blocks the change.
                if (dx * dx + dz * dz <= (radius + 2) * (radius + 2)) return false;
            }
        }
        error = null;
        return true;
    }

    /// <summary>Load-only replacement of the Undo stack for a terrain layer already present in this city.</summary>
    private void RestoreTerrainFeatureHistory()
    {
        // A city without a terrain layer keeps its history unchanged.
        var layer = World.Landscape?.TerrainFeatures;
        if (layer is null) return;
        // Creates city state if none exists. Undo and Redo are cleared, so after this the terrain
        // action is the only undoable step.
        _city ??= new();
        _city.Undo.Clear();
        _city.Redo.Clear();
        CityPush(new CityTerrainFeatureAction(World, null, layer) { Label = "bergen aangevuld" });
    }

    internal int LastClassicAirplaneDepartureChecks { get; private set; }
    /// <summary>
    /// Adds the climb-profile height at the floored distance to the ground; indices are clamped, so
    /// a distance of 70 reads entry 64 and any negative distance reads entry 0.
    /// </summary>
    private static float ClassicAirplaneDepartureFloor(float ground, float distance) =>
        ground + ClassicAirplaneClimb.Value[Math.Clamp((int)MathF.Floor(distance), 0, 64)];

    /// <summary>
    /// Lazy builds the profile once, on first use, and shares it across all Simulation instances.
    /// </summary>
    private static readonly Lazy<float[]> ClassicAirplaneClimb = new(BuildClassicAirplaneClimb);

    /// <summary>Lowest corner height per block of forward distance along a simulated take-off run.</summary>
    private static float[] BuildClassicAirplaneClimb()
    {
        // Entries cover distances 0 through 64 and start at infinity, so each Min below keeps the
        // lowest height seen.
        var floors = new float[65];
        Array.Fill(floors, float.PositiveInfinity);
        // Three clearance multipliers are simulated, and each distance keeps the lowest corner
        // over all three runs.
        foreach (float clearance in new[] { 1f, 1.25f, 1.6f })
        {
            float speed = 0f, pitch = 0f, roll = 0f, yaw = 0f, yawVelocity = 0f, elevatorCommand = 0f, rudderCommand = 0f;
            var velocity = Vector3.Zero;
            var corner = new Vector3(0f, .5f, 0f);
            bool everFlying = false;
            bool floorReached = false;
            // Runs at most 1200 steps of 1/60 s (20 s), or until the corner passes Z 65.
            for (int step = 0; step < 1200 && corner.Z <= 65f; step++)
            {
                // everFlying latches once speed reaches 12, and floorReached latches once the
                // corner is above 0.58 while climbing; pitch-up input 1 is given only between
                // those two events.
                everFlying |= velocity.Length() >= 12f;
                floorReached |= corner.Y > .58f && velocity.Y > .2f;
                var previous = corner;
                bool onGround = corner.Y <= .58f;
                FixedWingDynamics.Advance(ref speed, ref pitch, ref roll, ref velocity, ref yaw, ref yawVelocity, ref elevatorCommand, ref rudderCommand,
                    1f, everFlying && !floorReached ? 1 : 0, 0f, onGround, .0166666675f, 27f * clearance, 27f);
                corner += velocity * .0166666675f;
                // The corner cannot sink below its 0.5 resting height, and downward velocity is
                // zeroed while resting so it does not build up.
                corner.Y = MathF.Max(.5f, corner.Y);
                if (corner.Y <= .501f && velocity.Y < 0f)
                    velocity.Y = 0f;
                // The cells swept this step run from the previous Z to the current Z, clamped to
                // 0..64.
                int from = Math.Max(0, (int)MathF.Floor(previous.Z));
                int to = Math.Min(64, (int)MathF.Floor(corner.Z));
                // Uses the lower of the two heights minus the 0.5 resting offset and a 0.25
                // margin, never below 0; heights 1.5 and 1.7 give 0.75.
                float cornerFloor = MathF.Max(0f, MathF.Min(previous.Y, corner.Y) - 0.5f - 0.25f);
                for (int z = from; z <= to; z++) floors[z] = MathF.Min(floors[z], cornerFloor);
            }
        }
        // Distances no run reached stay infinite and are reset to 0.
        for (int z = 0; z < floors.Length; z++)
            if (!float.IsFinite(floors[z])) floors[z] = 0f;
        return floors;
    }

    /// <summary>Swept fixed-wing envelope using the same grid cells, yaw, and block corners as airborne collision.</summary>
    private bool ClassicAirplaneDepartureIsClear(Vector3 center, float yaw)
    {
        // The parked hull is stretched forward to 64.25 so the sweep covers the whole take-off
        // run.
        var hull = AirplaneParkedHull with { MaxZ = 64.25f };
        if (TryVehicleSurfaceChart(center, out var chart) &&
            !SurfaceChartVehicleFits(chart, center, yaw, hull, false))
            return false;
        // If either grid corner of the swept hull lies outside the world, the departure is not
        // clear.
        FlyingVehicleGridBounds(center, yaw, hull, out int minX, out int maxX, out int minZ, out int maxZ);
        if (!World.InBounds(minX, 0, minZ) || !World.InBounds(maxX, 0, maxZ)) return false;
        EnsureVehicleSearchArea(center, minX, minZ, maxX, maxZ);
        float forwardX = MathF.Sin(yaw), forwardZ = MathF.Cos(yaw);
        // Forward half-extent of a block at this heading.
        float blockReach = 0.5f * (MathF.Abs(forwardX) + MathF.Abs(forwardZ));
        float hullBottom = center.Y - 0.5f;
        for (int z = minZ; z <= maxZ; z++)
            for (int x = minX; x <= maxX; x++)
                if (FlyingVehicleCellOverlaps(center, yaw, hull, x, z))
                {
                    // Measures the distance along the heading from the centre to the block's
                    // nearest forward edge. The parked hull's own MaxZ, not the stretched one, is
                    // subtracted so the profile is indexed from the nose.
                    float cornerForward = (x + 0.5f - center.X) * forwardX + (z + 0.5f - center.Z) * forwardZ - blockReach;
                    var envelope = AirplaneParkedHull;
                    float longitudinalClearance = cornerForward - envelope.MaxZ;
                    float floor = ClassicAirplaneDepartureFloor(hullBottom, longitudinalClearance);
                    // Scans an 8-unit band starting at the profile floor for the cell; any solid
                    // block or water in it blocks departure.
                    for (int obstacleY = Math.Max(0, (int)MathF.Floor(floor + .01f));
                         obstacleY < Math.Min(World.Height, floor + 8f);
                         obstacleY++)
                        if (World.IsSolid(x, obstacleY, z) || World.Get(x, obstacleY, z) == BlockType.Water) return false;
                }
        return true;
    }

    private bool ClassicAirplaneDeparturePlausible(int x, int z, float yaw)
    {
        // The start ground must lie above 35 and at least 5 below the world height.
        int floor = Gen.GroundAt(x, z);
        if (floor <= 35 || floor > World.Height - 5) return false;
        float forwardX = MathF.Sin(yaw), forwardZ = MathF.Cos(yaw);
        // Samples forward offsets -2, 2, ... 62 in a strip three cells wide. The first 24 blocks
        // must be exactly level, and beyond that the ground may not rise above the profile at
        // forward - 2.
        for (int forward = -2; forward <= 64; forward += 4)
            for (int side = -1; side <= 1; side++)
            {
                // Rotates the forward/side offset into world cells; the side axis is (forwardZ,
                // -forwardX).
                int sampleX = x + (int)MathF.Round(forwardX * forward + forwardZ * side);
                int sampleZ = z + (int)MathF.Round(forwardZ * forward - forwardX * side);
                if (!World.InBounds(sampleX, 0, sampleZ)) return false;
                int sampleFloor = Gen.GroundAt(sampleX, sampleZ);
                if (forward <= 24 ? sampleFloor != floor
                    : sampleFloor > ClassicAirplaneDepartureFloor(floor, forward - 2)) return false;
            }
        return true;
    }

    /// <summary>
    /// A lighter check: three samples six blocks ahead, two blocks apart sideways, each within one
    /// block of the start height.
    /// </summary>
    private bool ClassicShortDeparturePlausible(int x, int z, float yaw)
    {
        int floor = Gen.GroundAt(x, z);
        if (floor <= 35 || floor > World.Height - 5) return false;
        float forwardX = MathF.Sin(yaw), forwardZ = MathF.Cos(yaw);
        for (int side = -1; side <= 1; side++)
        {
            int sampleX = x + (int)MathF.Round(forwardX * 6f + forwardZ * side * 2f);
            int sampleZ = z + (int)MathF.Round(forwardZ * 6f - forwardX * side * 2f);
            if (!World.InBounds(sampleX, 0, sampleZ) ||
                Math.Abs(Gen.GroundAt(sampleX, sampleZ) - floor) > 1) return false;
        }
        return true;
    }
    private bool ClassicAirplaneDepartureNeedsRepair(Vector3 position, float yaw)
    {
        // Only Classic-edition worlds without a part world are ever repaired.
        if (Edition != WorldEdition.Classic || World.PartWorld is not null) return false;
        // The position is floored to its containing cell for the parking-site test.
        int x = (int)MathF.Floor(position.X), z = (int)MathF.Floor(position.Z);

        // Only a parked pose, half a block above the surface within eye-rise tolerance, is considered.
        if (MathF.Abs(position.Y - AirplaneSurfaceBelowAtYaw(position, yaw) - 0.5f) >
            0.08f)
            return false;

        // The sweep runs only when the parking-site test passes; either failing marks the plane
        // for repair.
        return !TryAirplaneParkingSite(x, z, yaw, out _) || !ClassicAirplaneDepartureIsClear(position, yaw);
    }


    // ── Samen schakelen (alle kleine party-minispelletjes gebruiken precies twee slots) ─────
    public IReadOnlyList<Vector3> CoopSwitchPads => _coopSwitchPads;
    public bool CoopSwitchActive { get; private set; }
    public bool CoopSwitchWon { get; private set; }
    public bool CoopSwitchWaitingForPartner { get; private set; }
    public bool CoopSwitchOrangeOccupied { get; private set; }
    public bool CoopSwitchBlueOccupied { get; private set; }
    /// <summary>
    /// Round ids wrap from int.MaxValue to 1, so an active round never gets 0, the no-round value.
    /// </summary>
    public int CoopSwitchRoundId { get; private set; }
    public int CoopSwitchStage { get; private set; }
    public int CoopSwitchParticipantCount { get; private set; }
    public int CoopSwitchCompletions { get; private set; }

    /// <summary>
    /// CoopSwitchHold builds to 3 seconds while both pads are held; CoopSwitchFinishHold builds to
    /// 1 second.
    /// </summary>
    public float CoopSwitchHold { get; private set; }

    public float CoopSwitchFinishHold { get; private set; }
    public float CoopSwitchTimer { get; private set; }
    /// <summary>
    /// True for 7 seconds after a win, counted down in UpdateCoopSwitchChallenge.
    /// </summary>
    public bool CoopSwitchResultVisible => CoopSwitchResultTimer > 0f;
    public string CoopSwitchResultText => "Samen gewonnen! +5 sterren voor teamwork";
    public string CoopSwitchResultInstruction => "Alle drie de poorten open en samen gefinisht · F1: nog een ronde";
    public Vector3 CoopSwitchFinish { get; private set; }
    public float CoopSwitchResultTimer { get; private set; }
    public void StartCoopSwitchChallenge()
    {
        // A LAN client only asks the host to start and then plays the host's round.
        if (LanClientActive)
        {
            RequestNetworkMiniGame(NetMiniGameKind.Switches);
            LastCraft = "Samen schakelen is aan de host gevraagd. Jullie spelen dezelfde ronde.";
            return;
        }
        // Gathering first refuses a start with fewer than two people before any layout search.
        GatherCoopSwitchPeople();
        if (_coopSwitchPeople.Count < 2)
        {
            LastCraft = "Samen schakelen heeft twee spelers nodig. Zet splitscreen aan of laat iemand meedoen via LAN.";
            return;
        }
        if (!TryMakeCoopSwitchLayout(out var pads, out var finish))
        {
            LastCraft = "Samen schakelen heeft een open, droge plek nodig. Zoek vlakke grond en probeer opnieuw.";
            return;
        }
        // Pads are appended, and stages index them as pairs from 0, so the list must already be
        // empty; EndCoopSwitchChallenge clears it.
        EndActiveMiniGames();
        _coopSwitchPads.AddRange(pads);
        CoopSwitchFinish = finish;
        CoopSwitchRoundId = CoopSwitchRoundId == int.MaxValue ? 1 : CoopSwitchRoundId + 1;
        CoopSwitchActive = true;
        CoopSwitchWon = false;
        CoopSwitchStage = 0;
        CoopSwitchTimer = CoopSwitchTimeLimit;
        GatherCoopSwitchPeople();
        CoopSwitchParticipantCount = _coopSwitchPeople.Count;
        LastCraft = "Samen schakelen! Ieder op een andere kleur: houd samen 3 seconden vast. Drie poorten, dan samen de gouden finish in!";
        ChooseAdventure(2);
    }
    /// <summary>
    /// Tries 4 headings without a part world or 32 with one; the first heading where all six pads
    /// and the finish pass is used.
    /// </summary>
    private bool TryMakeCoopSwitchLayout(out List<Vector3> pads, out Vector3 finish)
    {
        pads = null!;
        finish = default;
        var anchor = Player.Position;
        float facing = float.IsFinite(Camera.Yaw) ? Camera.Yaw : 0f;
        // Four turns from the camera facing first, then fixed headings; each stage places an orange and a blue pad.
        for (int rotation = 0; rotation < (World.PartWorld is null ? 4 : 32); rotation++)
        {
            // Rotations 0-3 are quarter turns from the camera facing, 4-7 are quarter turns from
            // 0, and 8-31 step by 15 degrees (2π/24), so rotation 10 gives 30 degrees.
            float angle = rotation < 4 ? facing + rotation * MathF.PI * 2f / 4f :
                rotation < 8 ? (rotation - 4) * MathF.PI * 2f / 4f : (rotation - 8) * MathF.PI * 2f / 24f;
            var radial = new Vector3(MathF.Sin(angle), 0, MathF.Cos(angle));
            // The side axis is perpendicular to radial in the horizontal plane.
            var side = new Vector3(radial.Z, 0, -radial.X);
            var accepted = new List<Vector3>(6);
            bool accept = true;
            for (int stage = 0; stage < 3 && accept; stage++)
                for (int which = 0; which < 2; which++)
                {
                    // Pads sit 6, 13 and 20 units out along the heading and 4.5 units to each
                    // side; stage 2's blue offer is anchor + 20·radial + 4.5·side.
                    var offer = anchor + radial * (6 + stage * 7) + side * (which == 0 ? -4.5f : 4.5f);
                    // A blue pad closer than 6 to its orange partner (36 squared), or closer than
                    // 4 to the same colour of the previous stage (16 squared), rejects the
                    // heading; index (stage - 1) * 2 + which is that previous pad.
                    if (!TryMiniGameFloorNear(offer.X, offer.Z, anchor.Y, out var feet, accepted, 1.1f) ||
                        !CoopSwitchDryStandingPlace(feet) ||
                        !MiniGameWalkableLine(anchor, feet) ||
                        which == 1 && Vector3.DistanceSquared(feet, accepted[^1]) < 36f ||
                        stage > 0 && Vector3.DistanceSquared(feet, accepted[(stage - 1) * 2 + which]) < 16f) { accept = false; break; }
                    accepted.Add(feet);
                }
            // The finish is offered 28 units out along the same heading and must pass the same
            // floor, dryness and walkability checks.
            var finishOffer = anchor + radial * 28f;
            if (accept && TryMiniGameFloorNear(finishOffer.X, finishOffer.Z, anchor.Y, out var finishFeet, accepted, 1.1f) &&
                CoopSwitchDryStandingPlace(finishFeet) &&
                MiniGameWalkableLine(anchor, finishFeet))
            {
                pads = accepted; finish = finishFeet;
                return true;
            }
        }
        return false;
    }
    /// <summary>Checks all four corners of a one-block standing square.</summary>
    private bool CoopSwitchDryStandingPlace(Vector3 floor)
    {
        // Tests the four corners ±0.45 from the centre of the standing square.
        foreach (float graceX in new[] { -.45f, .45f })
            foreach (float graceZ in new[] { -.45f, .45f })
            {
                if (World.PartWorld is not null)
                {
                    float partX = floor.X + graceX, partZ = floor.Z + graceZ;
                    if (!TryMiniGamePartSurfaceAt(partX, partZ, floor.Y, out float surface, .12f)) return false;
                    // Never stand on a part surface at sea level over water.
                    if (World.PartsTerrainSource is { } terrain &&
                        terrain.HasWater((int)MathF.Floor(partX), (int)MathF.Floor(partZ)) && surface < 35.05f) return false;
                    continue;
                }
                int x = (int)MathF.Floor(floor.X + graceX), z = (int)MathF.Floor(floor.Z + graceZ);
                // Subtracting 0.01 makes feet resting exactly on Y 40 read block 39 as the block
                // below.
                int y = (int)MathF.Floor(floor.Y - .01f);
                if (!World.InBounds(x, y + 2, z)) return false;
                BlockType below = World.Get(x, y, z);
                // The block below must be solid and not Leaves or Cloud. The two cells above must
                // be non-solid, and the first must not be water.
                if (!BlockRegistry.IsSolid(below) || below == BlockType.Leaves || below == BlockType.Cloud ||
                    World.Get(x, y + 1, z) == BlockType.Water || World.IsSolid(x, y + 1, z) || World.IsSolid(x, y + 2, z)) return false;
            }
        return true;
    }
    private void GatherCoopSwitchPeople()
    {
        // Duplicate ids keep only their first entry, and people with any non-finite position
        // coordinate are dropped.
        _coopSwitchPeople.Clear(); _coopSwitchSeenSlots.Clear();
        GatherMiniGameParticipants(_miniGameParticipantScratch);
        foreach (var person in _miniGameParticipantScratch)
            if (_coopSwitchSeenSlots.Add(person.Id) && float.IsFinite(person.Pos.X) && float.IsFinite(person.Pos.Y) && float.IsFinite(person.Pos.Z))
                _coopSwitchPeople.Add(person);
    }
    /// <summary>
    /// Counts feet within 0.65 vertically and within the horizontal radius, compared squared.
    /// </summary>
    private static bool CoopSwitchOnPad(Vector3 feet, Vector3 pad, float radius)
    {
        var delta = feet - pad;
        return MathF.Abs(delta.Y) <= 0.65f && delta.X * delta.X + delta.Z * delta.Z <= radius * radius;
    }
    private void UpdateCoopSwitchChallenge(float dt)
    {
        // A non-finite or non-positive dt is ignored entirely, including by the result countdown.
        if (!float.IsFinite(dt) || dt <= 0f)
            return;
        // The result banner counts down even when no round runs and on LAN clients.
        CoopSwitchResultTimer = MathF.Max(0f, CoopSwitchResultTimer - dt);
        if (!CoopSwitchActive || LanClientActive)
            return;
        GatherCoopSwitchPeople();
        CoopSwitchParticipantCount = _coopSwitchPeople.Count;
        bool previouslyWaiting = CoopSwitchWaitingForPartner;
        // With fewer than two people, the timer stops and holds reset. Each message is shown only
        // when the waiting state changes.
        CoopSwitchWaitingForPartner = CoopSwitchParticipantCount < 2;
        if (CoopSwitchWaitingForPartner)
        {
            CoopSwitchHold = CoopSwitchFinishHold = 0f;
            CoopSwitchBlueOccupied = CoopSwitchOrangeOccupied = false;
            if (!previouslyWaiting)
                LastCraft = "Je maatje is weg. Samen schakelen wacht; de tijd staat stil tot er weer twee spelers zijn.";
            return;
        }
        if (previouslyWaiting)
            LastCraft = "Jullie zijn weer samen! Ga ieder op een andere kleur staan; de ronde gaat verder.";
        CoopSwitchTimer = MathF.Max(0f, CoopSwitchTimer - dt);
        // A timeout ends the round without a win and records the result; the pads are left in
        // place.
        if (CoopSwitchTimer <= 0f)
        {
            CoopSwitchActive = false;
            CoopSwitchHold = CoopSwitchFinishHold = 0f;
            LastCraft = "Tijd om! Probeer Samen schakelen opnieuw: verdeel de kleuren en spreek af wanneer jullie blijven staan.";
            RememberLegacyMiniGameResult("switches", LastCraft);
            ShowPlayAgainHint();
            return;
        }
        if (CoopSwitchStage < 3)
        {
            // Pads are stored as orange, blue pairs per stage, so stage 1 uses indices 2 and 3.
            int orange = CoopSwitchStage * 2, blue = orange + 1;
            var op = _coopSwitchPads[orange];
            var bp = _coopSwitchPads[blue];
            // The first person on orange claims it, and their slot is excluded from blue so one
            // player cannot hold both.
            int orangeOwner = -1;
            CoopSwitchBlueOccupied = CoopSwitchOrangeOccupied = false;
            foreach (var person in _coopSwitchPeople)
                if (CoopSwitchOnPad(person.Feet, op, CoopSwitchPadRadius)) { CoopSwitchOrangeOccupied = true; orangeOwner = person.Slot; break; }
            foreach (var person in _coopSwitchPeople)
                if (person.Slot != orangeOwner && CoopSwitchOnPad(person.Feet, bp, CoopSwitchPadRadius)) { CoopSwitchBlueOccupied = true; break; }
            // True while BOTH pads are held; the holders must be two different synced players.
            CoopSwitchHold = CoopSwitchOrangeOccupied && CoopSwitchBlueOccupied ? MathF.Min(3f, CoopSwitchHold + dt) : 0f;
            if (CoopSwitchHold >= 3f)
            {
                CoopSwitchStage++; CoopSwitchHold = 0f;
                CoopSwitchBlueOccupied = CoopSwitchOrangeOccupied = false;
                SparkleBurst((op + bp) * .5f + Vector3.UnitY);
                // The note rises per stage: stage 2 gives 523.25 + 200 = 723.25 Hz.
                LastNoteHz = 523.25f + CoopSwitchStage * 100; NoteHits++;
                LastCraft = CoopSwitchStage == 3
                    ? "Alle drie de poorten open! Loop nu SAMEN in de gouden finishcirkel."
                    : $"Poort {CoopSwitchStage}/3 open! Samen naar de volgende oranje en blauwe tegel.";
            }
            return;
        }
        // From stage 3 on, only the finish circle matters.
        int onFinish = 0;
        foreach (var person in _coopSwitchPeople)
            if (CoopSwitchOnPad(person.Feet, CoopSwitchFinish, CoopSwitchFinishRadius)) onFinish++;
        // Two or more people must stay inside for one continuous second; dropping below two resets
        // the hold.
        CoopSwitchFinishHold = onFinish >= 2 ? MathF.Min(1f, CoopSwitchFinishHold + dt) : 0f;
        if (CoopSwitchFinishHold < 1f) return;
        // A win records the rewarded round id, shows the result for 7 seconds and adds 5 stars.
        CoopSwitchActive = false; CoopSwitchWon = true;
        CoopSwitchCompletions++;
        _coopSwitchRewardedRoundId = CoopSwitchRoundId;
        CoopSwitchResultTimer = 7f; Stars += 5;
        GameWinBurst(true);
        LastCraft = "Samen gewonnen! Alle drie de poorten geopend en samen gefinisht. +5 sterren voor teamwork!";
        RememberLegacyMiniGameResult("switches", LastCraft);
    }
    private void EndCoopSwitchChallenge()
    {
        // Clears round state and pads but leaves the round id, completion count and participant
        // list untouched.
        CoopSwitchActive = CoopSwitchWon = CoopSwitchWaitingForPartner = false;
        CoopSwitchBlueOccupied = CoopSwitchOrangeOccupied = false;
        CoopSwitchTimer = CoopSwitchResultTimer = CoopSwitchFinishHold = CoopSwitchHold = 0f;
        CoopSwitchStage = CoopSwitchParticipantCount = 0;
        _coopSwitchPads.Clear();
    }
    private void ResetNetworkCoopSwitchSession()
    {
        EndCoopSwitchChallenge();
        // Zero means solo/no network round.
        CoopSwitchRoundId = _coopSwitchRewardedRoundId = _coopSwitchResultRoundId = 0;
    }
    /// <summary>
    /// Reports the target for player slot 1 only.
    /// </summary>
    public Vector3? CoopSwitchTarget => CoopSwitchTargetFor(1);
}
