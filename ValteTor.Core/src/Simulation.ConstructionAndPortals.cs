/*
 * Builds a new Simulation in stages and runs the live world features that sit next to it: view
 * distance, a seeded random source, rainbow placement, wildlife spawning, magic portals and block
 * painting. ConstructionSteps is an iterator, so its setup work runs only as the caller enumerates
 * it, and each yielded string is the label for the work that follows. The order matters: circuit
 * and fruit events are hooked and the ChunkGen is bound before the first stream, and the generated
 * baseline is sealed before any edition-specific block edits. Rnd advances the shared _rng state,
 * so every spawn and sparkle consumes the same deterministic sequence.
 */
using System.Numerics;
using System.Linq;

namespace ValteTor.Core;

public sealed partial class Simulation
{
    // ----- Staged startup --------------------------------------------------
    // BeginConstruction is the entry point the splash screen uses so it can
    // show real progress: it creates the Simulation and returns the list of
    // phase labels the caller runs one at a time.
    public static Simulation BeginConstruction(int seed, int height, int viewChunks, WorldEdition edition,
        int partsLayoutVersion, out IEnumerable<string> steps,
        CityLandscapeTemplate landscapeTemplate = CityLandscapeTemplate.Flat)
    {
        var sim = new Simulation(seed, height, edition, partsLayoutVersion, landscapeTemplate);
        // Nothing in ConstructionSteps has run yet when this returns; the caller drives it by
        // enumerating steps, and with onProgress null the progress callbacks inside it do nothing.
        steps = sim.ConstructionSteps(viewChunks, null);
        return sim;
    }

    /// <summary>
    /// A new own city on the starter landscape gets its starter town: land, streets, buildings and
    /// props, one step at a time. The buildings it places are remembered as the starting city.
    /// </summary>
    IEnumerable<string> CityStarterSteps()
    {
        // Builds nothing unless the world uses a custom landscape with the Starter template and
        // has no placed town sets, so a world that already has town sets never gets a second
        // starter town.
        if (!World.CustomLandscape || World.Landscape is not { Template: CityLandscapeTemplate.Starter } || World.PlacedTownSets.Any())
            yield break;
        // One label is yielded per item CityStarter.Build produces, so the splash advances with
        // each build step; CityMarkStarter runs only if the caller enumerates to the end.
        foreach (var _ in CityStarter.Build(World, WorldSeed))
            yield return "De startstad bouwen…";
        CityMarkStarter();
    }

    IEnumerable<string> ConstructionSteps(int viewChunks, Action<float, string>? onProgress)
    {
        int seed   = WorldSeed;
        foreach (string step in InitializePartTerrainSourceSteps())
            yield return step;
        yield return "Het landschap rond je startplek maken…";
        // Hook circuit events BEFORE the very first World.Stream() so cold starter
        // materialization / city rebuild already registers logic devices in the circuit sim.
        World.CircuitIdentityChanged += OnCircuitIdentityChanged;
        World.FruitIdentityChanged += OnFruitIdentityChanged;
        BindCircuitDeviceUndo();
        var gen   = new ChunkGen(World);
        Gen = gen;               // keep the ChunkGen the world was built with
                                 // (needed to regenerate surface decorations on edit)
        World.Bind(gen);
        foreach (string step in CityStarterSteps())
            yield return step;
        // The first stream uses a radius of at least 6 even for a smaller view setting;
        // SetViewDistance further down then applies the real clamped value, e.g. viewChunks 4
        // streams at radius 6 first, then drops to 4.
        World.SetRadius(Math.Max(viewChunks, 6));
        Weather   = new Weather(seed);
        // Seeding _rng from the world seed XORed with a fixed constant makes every Rnd-driven
        // spawn below repeat for the same seed.
        _rng      = seed ^ 0x5DEECE66;

        var spawn = gen.Spawn();
        SpawnPos = spawn;
        // Maps the stream's fraction f into the 0.20 to 0.38 band of overall progress: f = 0
        // reports 0.20, f = 1 reports 0.38, just before the 0.39 reported next.
        World.Stream(spawn.X, spawn.Z, f =>
            onProgress?.Invoke(0.20f + f * 0.18f, "Landschap opbouwen: bergen, dalen, bomen & water..."));
        Player.Spawn(spawn);
        Camera.Eye  = Player.Eye;
        Camera.Yaw  = (float)Math.PI;
        // The three extra players start 3 blocks away from the first on different sides, and each
        // camera gets the same yaw of pi as the main one.
        Player2.Spawn(spawn + new Vector3(3, 0, 0));
        Camera2.Eye = Player2.Eye; Camera2.Yaw = (float)Math.PI;
        Player3.Spawn(spawn + new Vector3(-3, 0, 0));
        Camera3.Eye = Player3.Eye; Camera3.Yaw = (float)Math.PI;
        Player4.Spawn(spawn + new Vector3(0, 0, 3));
        Camera4.Eye = Player4.Eye; Camera4.Yaw = (float)Math.PI;
        SetViewDistance(viewChunks);

        // Seed the land with animals + quests.
        yield return "Dieren, kastelen en schatten klaarzetten…";
        onProgress?.Invoke(0.39f, "Dieren, kastelen & schat-eiland klaarzetten...");
        // These are ten attempts, not ten animals: TrySpawnEntity returns without spawning on many
        // conditions.
        for (int i = 0; i < 10; i++) TrySpawnEntity(spawn.X, spawn.Z, 4f, 16f);
        SpawnPandaFamilyNear(spawn, 2);
        SpawnSignatureAnimalsNear(spawn);
        BuildQuestsIfNeeded();

        // Default 😎 plane: a short walk from the start.
        int abx = (int)spawn.X + 10, abz = (int)spawn.Z;
        // The first plane stands 10 blocks in +X from spawn, only on generated (non-custom)
        // landscapes.
        if (World.InBounds(abx, 0, abz) && !World.CustomLandscape)
        {
            int gy = World.GroundHeight(abx, abz);
            AirplanePos   = new Vector3(abx + 0.5f, gy + 0.5f, abz + 0.5f);
            AirplaneYaw   = (float)Math.PI;
            AirplaneAlive = true;
            _airplanePrevPos = AirplanePos;
        }

        // A SECOND plane hidden somewhere far away — the player has to go and find it.
        int bx = (int)spawn.X + 180, bz = (int)spawn.Z + 90;
        // If the far spot is out of bounds, both coordinates are pulled down to 8 inside the far
        // edges; Math.Min only lowers them, so the bounds check below still decides whether the
        // plane is placed.
        if (!World.InBounds(bx, 0, bz)) { bx = Math.Min(bx, World.SizeX - 8); bz = Math.Min(bz, World.SizeZ - 8); }
        if (!World.CustomLandscape)
            World.EnsureArea(bx, bz, bx, bz);     // generate before reading the ground height
        if (World.InBounds(bx, 0, bz) && !World.CustomLandscape)
        {
            int gy2 = World.GroundHeight(bx, bz);
            AirplaneTier2Pos   = new Vector3(bx + 0.5f, gy2 + 0.5f, bz + 0.5f);
            AirplaneTier2Yaw   = (float)Math.PI / 2;
            AirplaneTier2Alive = true;
            // The hint is shown only while the second plane has not been found.
            if (!AirplaneTier2Found) LastCraft = "🛩️ Ergens ver weg staat een tweede vliegtuig verstopt! Kijk op de kaart (M) of druk V.";
        }

        // Landmark offsets are relative to spawn; the Parts edition gets none of them.
        if (Edition != WorldEdition.Parts)
        {
            SpawnLandmarkAt(spawn, -50, -50, "Groot Kasteel");
            SpawnLandmarkAt(spawn, -55, 30,  "Huisje");
            SpawnLandmarkAt(spawn, 50, 45, "Wolkenpaleis");
            SpawnLandmarkAt(spawn, -25, 60, "Snoephuisje");
            SpawnLandmarkAt(spawn, 60, -20, "Eenhoornpaleis");
            SpawnLandmarkAt(spawn, 15, -35,  "Bakkerij");
            SpawnLandmarkAt(spawn, -35, 15,  "Speeltuin");
            SpawnLandmarkAt(spawn, 35, -55,  "Sterrentoren");
            SpawnLandmarkAt(spawn, -70, 10,  "Markt");
            SpawnLandmarkAt(spawn, 75, 75,  "Snoepkasteel");
        }

        // Friends to find around the start town.
        SpawnHumanNear(spawn, 6,  4,  "Bouwer");
        SpawnHumanNear(spawn, -6, 4,  "Boer");
        SpawnHumanNear(spawn, 0,  8,  "Kind");
        SpawnHumanNear(spawn, 4, -6,  "Bakker");
        SpawnHumanNear(spawn, -8, -3, "Tuinman");
        SpawnHumanNear(spawn, 8,  7,  "Prinses");
        SpawnHumanNear(spawn, -4,12,  "Ridder");
        // 🐶 A few ready-made friends right at the start town.
        SpawnTamePet(spawn, 3, 5);
        SpawnTamePet(spawn, -3, 5);
        SpawnTamePet(spawn, 6, 1);
        // Re-baseline the "tem 1 dier" quest to the animals just spawned now.
        foreach (var q in Quests) if (!q.Done && q.Title == "Tem 1 dier") q.Start = TamedPetCount;
        TrySpawnBoatNearWater(spawn);
        // Custom landscapes and Parts layouts from version 9 skip water life, the treasure island
        // and the surprise rocks.
        bool landviewIsland = World.CustomLandscape || (Edition == WorldEdition.Parts && PartsLayoutVersion >= 9);
        if (!landviewIsland) SpawnWaterLifeNearSpawn(spawn);
        if (!landviewIsland) BuildTreasureIsland(spawn);
        if (!landviewIsland) HideSurpriseRocks(spawn, 14);
        WorldUpgradeLevel = 1;
        BuildTrainTrack(spawn);
        yield return "Voertuigen op hun plek zetten…";

        // 🚁 A SECOND vehicle a bit off the start: the helicopter.
        int hx = (int)spawn.X, hz = (int)spawn.Z - 15;
        if (World.InBounds(hx, 0, hz) && !World.CustomLandscape)
        {
            int hgY = World.GroundHeight(hx, hz);
            // The helicopter is placed a full block above the ground, while the rocket and balloon
            // use half a block; the index passed to PlaceFlyingVehicleNear is 0, 1 and 2 for the
            // three.
            HelicopterPos = new Vector3(hx + 0.5f, hgY + 1f, hz + 0.5f);
            HelicopterYaw = (float)Math.PI;
            HelicopterAlive = true;
            _helicopterPrevPos = HelicopterPos;
            PlaceFlyingVehicleNear(0, HelicopterPos);
        }
        // 🚀 A THIRD vehicle — a rocket a bit to the side.
        int rxo = (int)spawn.X + 20, rzo = (int)spawn.Z;
        if (World.InBounds(rxo, 0, rzo) && !World.CustomLandscape)
        {
            int rgY = World.GroundHeight(rxo, rzo);
            RocketPos = new Vector3(rxo + 0.5f, rgY + 0.5f, rzo + 0.5f);
            RocketYaw = (float)Math.PI;
            RocketAlive = true;
            _rocketPrevPos = RocketPos;
            PlaceFlyingVehicleNear(1, RocketPos);
        }
        // 🎈 A FOURTH vehicle — a hot-air balloon a bit off to one side.
        int bxo = (int)spawn.X, bzo = (int)spawn.Z + 25;
        if (World.InBounds(bxo, 0, bzo) && !World.CustomLandscape)
        {
            int bgY = World.GroundHeight(bxo, bzo);
            BalloonPos = new Vector3(bxo + 0.5f, bgY + 0.5f, bzo + 0.5f);
            BalloonYaw = (float)Math.PI;
            BalloonAlive = true;
            _balloonPrevPos = BalloonPos;
            PlaceFlyingVehicleNear(2, BalloonPos);
        }
        // Ground animals that ended up in water are brought back to land.
        foreach (var e in Entities)
            RecoverGroundedActorFromWater(e);
        // Runs after every entity has been pulled out of water, as the last animal step before
        // figures.
        EnsureHeadlineAnimalsNear(spawn);
        yield return "Figuren door de stad verspreiden…";
        // The same label is yielded for each figure step so the splash keeps ticking while figures
        // are placed.
        if (WorldFiguresBelongNear(spawn))
            foreach (int _ in FigureHuntSteps(spawn))
                yield return "Figuren door de stad verspreiden…";
        yield return "Speelplekken en attracties neerzetten…";
        // Non-Brick editions settle planes before the baseline is sealed; Brick does it after its
        // own block edits further down, so the planes sit on the final ground.
        if (Edition != WorldEdition.Brick)
        {
            if (AirplaneAlive) PlaceAirplaneOnSafeGround(false);
            if (AirplaneTier2Alive) PlaceAirplaneOnSafeGround(true);
        }
        // For Parts layouts from version 2 attractions are also ensured before the seal; the call
        // after the seal runs for every edition.
        if (Edition == WorldEdition.Parts && PartsLayoutVersion >= 2) EnsureWorldAttractions();
        // The landscape/vehicles/props/animals/cats/bots are the shared base.
        // Publish them before the brick-only neighbourhood generator can
        // mutate blocks. This makes an offline part world and a cold network
        // leader start from byte-identical base geometry; the editions then
        // apply their own catalogue as delta edits over this ground truth.
        World.SealGeneratedBaseline();
        EnsureFruitStarterWorld();
        EnsureWorldAttractions();
        RefreshPartTerrainSource();
        yield return "De LEGO-stad inrichten…";
        InitializeBrickEdition();
        FinishEditionScenario();
        if (Edition == WorldEdition.Brick)
        {
            if (AirplaneAlive) PlaceAirplaneOnSafeGround(false);
            if (AirplaneTier2Alive) PlaceAirplaneOnSafeGround(true);
        }
        // Captured last, after all edition edits, so the fresh save state includes them.
        CaptureFreshSaveLoadWorld();
    }

    public Vector3 SpawnPos { get; private set; }

    public void SetViewDistance(int chunks)
    {
        // The user setting is limited to 3..32 and remembered as the base; ApplyViewChunks accepts
        // up to 48.
        _baseViewChunks = Math.Clamp(chunks, 3, 32);
        ApplyViewChunks(_baseViewChunks);
    }

    void ApplyViewChunks(int chunks)
    {
        chunks = Math.Clamp(chunks, 3, 48);
        if (chunks != _viewChunks) _lastStreamPlayerCount = 0;
        _viewChunks = chunks;
        // Both distances scale with chunk count: 8 chunks give Far = 8*16+28 = 156 and DespawnDist
        // = 8*16+60 = 188, so entities despawn beyond what the camera draws.
        Camera.Far = chunks * 16 + 28f;
        DespawnDist = chunks * 16 + 60f;
        World.SetRadius(chunks);
    }

    float Rnd()
    {
        // A linear congruential step with unchecked wraparound; bits 16 to 30 give 0..32767, so
        // the result lies in [0, 1] with 1 included.
        _rng = unchecked(_rng * 1103515245 + 12345);
        return ((_rng >> 16) & 0x7fff) / 32767f;
    }

    void UpdateRainbowWorldAnchor()
    {
        // When the network controls world effects this client does not place the anchor itself.
        if (NetworkWorldEffectsControlled) return;
        bool visible = Weather.RainbowFade > 0.05f;
        // The anchor is placed only on the frame the rainbow becomes visible and only if none
        // exists: 135 blocks ahead along the flat camera direction, kept 8 blocks inside the world
        // edges.
        if (visible && !_rainbowWasVisible && !RainbowWorldAnchor.HasValue)
        {
            var direction = Camera.FlatForward;
            direction.Y = 0;
            // A near-vertical view has almost no flat direction, so +Z is used instead of
            // normalizing a tiny vector.
            if (direction.LengthSquared() < 0.01f)
                direction = Vector3.UnitZ;
            else
                direction = Vector3.Normalize(direction);
            float x = Math.Clamp(Player.Position.X + direction.X * 135f,
                8f, World.SizeX - 8f);
            float z = Math.Clamp(Player.Position.Z + direction.Z * 135f,
                8f, World.SizeZ - 8f);
            int cellX = (int)MathF.Floor(x), cellZ = (int)MathF.Floor(z);
            float ground = World.InBounds(cellX, 0, cellZ)
                ? World.GroundHeight(cellX, cellZ) : Player.Position.Y;
            RainbowWorldAnchor = new Vector3(x,
                MathF.Max(ground + 8f, Player.Position.Y + 5f), z);
            RainbowAnchorsCreated++;
        }
        // The anchor is cleared only once the fade drops to 0.01 or below, below the 0.05
        // visibility threshold, so a fade hovering near 0.05 does not clear and re-place it.
        if (!visible && Weather.RainbowFade <= 0.01f)
            RainbowWorldAnchor = null;
        _rainbowWasVisible = visible;
    }

    /// <summary>One wandering rainbow unicorn is enough in the world.</summary>
    bool RainbowUnicornAlreadyInWorld()
    {
        foreach (var entity in Entities)
            if (entity != null && entity.Model != null && entity.Model!.Name == "RegenboogEenhoorn")
                return true;
        return false;
    }

    void TrySpawnEntity(float cx, float cz, float rMin, float rMax)
    {
        // Each guard returns without spawning: custom landscapes, scenario rules that disallow
        // legacy prop actors, network-controlled entities, or a centre not on Earth.
        if (World.CustomLandscape) return;
        if (_editionScenarioInitialized && !EditionRules.AllowLegacyPropActors) return;
        if (NetworkEntitiesControlled) return;
        if (World.SpaceBodyAt(cx, cz) != SpaceBody.Earth) return; // only spawn wildlife on earth
        // Picks a point on a ring around the centre; with rMin 4, rMax 16 and a Rnd of 0.5 the
        // distance is 10 blocks.
        float a = Rnd() * MathF.PI * 2;
        float dist = rMin + Rnd() * (rMax - rMin);
        int x = (int)(cx + MathF.Cos(a) * dist), z = (int)(cz + MathF.Sin(a) * dist);
        if (!World.InBounds(x, 0, z)) return;
        if (World.SpaceBodyAt(x, z) != SpaceBody.Earth) return;      // target spot is not on earth
        int gy = World.GroundHeight(x, z);
        // Ground height 1 or less is rejected so the block below at gy - 1 exists.
        if (gy <= 1) return;
        var below = World.Get(x, gy - 1, z);

        // A quarter of spawns are walking props; otherwise a 0.5% roll gives the rainbow unicorn
        // if none is in the world yet, falling back to a random creature if no model has that
        // name.
        bool wantWalking = Rnd() < 0.25f;
        Model model;
        if (!wantWalking && Rnd() < 0.005f && !RainbowUnicornAlreadyInWorld())
            model = Models.Creatures.Find(m => m.Name == "RegenboogEenhoorn")
                ?? Models.Creatures[(int)(Rnd() * Models.Creatures.Count) % Models.Creatures.Count];
        else
        {
            var pool = wantWalking ? Models.Props : Models.WildlifeAnimals;
            // The modulo guards Rnd returning exactly 1: with 5 models, 1 * 5 = 5 and 5 % 5 = 0
            // keeps the index in range.
            model = pool[(int)(Rnd() * pool.Count) % pool.Count];
            // Wildlife rerolls until it is not the unicorn, so the unicorn only comes from the
            // rare roll above.
            while (!wantWalking && model.Name == "RegenboogEenhoorn")
                model = pool[(int)(Rnd() * pool.Count) % pool.Count];
        }
        var behavior = wantWalking ? Behavior.Walk : model.Behavior;
        TryWaterSurface(x, z, out int waterY);
        // Callers treat waterY >= 0 as water; non-swimming wildlife over water is swapped for a
        // random swimmer, and walking props keep their kind and are rejected below.
        if (waterY >= 0 && !wantWalking && behavior != Behavior.Swim)
        {
            var swimmers = Models.Swimmers;
            if (swimmers.Count == 0) return;
            model = swimmers[(int)(Rnd() * swimmers.Count) % swimmers.Count]; behavior = Behavior.Swim;
        }
        float spawnY;
        if (behavior == Behavior.Swim)
        {
            if (waterY < 0) return;
            spawnY = waterY + 0.72f;
        }
        else if (behavior == Behavior.Fly)
        {
            // Flyers hover 6 blocks above solid ground and are never started over water or air.
            if (waterY >= 0 || below == BlockType.Water || below == BlockType.Air) return;
            spawnY = gy + 6f;
        }
        else
        {
            if (waterY >= 0 || below == BlockType.Water || below == BlockType.Air) return; // no wandering in water
            spawnY = gy;
        }
        // The entity receives the current _rng state.
        var e = new Entity(new Vector3(x + 0.5f, spawnY, z + 0.5f), model, _rng, wantWalking);
        if (behavior == Behavior.Swim)
        {
            // Swimmers get a depth from the water surface and must have a clear site; walkers and
            // props need a floor within 5 blocks of the ground height, and flyers skip the floor
            // check.
            e.Pos.Y = e.SwimYForSurface(World, x, z, waterY);
            if (!SwimmingAnimalSiteIsClear(e, e.Pos, waterY)) return;
        }
        else if (behavior != Behavior.Fly &&
            !TryFindAnimalFloor(model, e.Pos.X, e.Pos.Z, 0, out Vector3 floorPos,
                maxVerticalDifference: 5, preferredFeetY: spawnY))
            return;
        Entities.Add(e);
    }

    bool TryWaterSurface(int x, int z, out int waterY)
        => WaterSurfaceQuery.TryFind(World, x, z, out waterY);

    bool IsMagicPortalFrame(Vector3 center)
    {
        // A frame is Rainbow columns at x-1 and x+1 for five levels plus Rainbow at the bottom and
        // top centre cells; only frames running along the X axis match.
        int x = (int)MathF.Floor(center.X);
        int y = (int)MathF.Floor(center.Y);
        int z = (int)MathF.Floor(center.Z);
        if (!World.InBounds(x, y + 5, z)) return false;
        for (int level = 0; level <= 4; level++)
            if (World.Get(x - 1, y + level, z) != BlockType.Rainbow ||
                World.Get(x + 1, y + level, z) != BlockType.Rainbow) return false;
        return World.Get(x, y, z) == BlockType.Rainbow && World.Get(x, y + 4, z) == BlockType.Rainbow;
    }

    bool TryFindMagicPortalNearPlayer(out Vector3 center)
    {
        int px = (int)MathF.Floor(Player.Position.X), py = (int)MathF.Floor(Player.Position.Y),
            pz = (int)MathF.Floor(Player.Position.Z);
        // Scans a 9 by 9 area from 4 below to 1 above the player's feet and returns the first
        // frame in y, x, z order.
        for (int y = py - 4; y <= py + 1; y++)
            for (int x = px - 4; x <= px + 4; x++)
                for (int z = pz - 4; z <= pz + 4; z++)
                {
                    var candidate = new Vector3(x + 0.5f, y, z + 0.5f);
                    if (IsMagicPortalFrame(candidate)) { center = candidate; return true; }
                }
        center = default;
        return false;
    }

    Vector3 FindPortalDestination(Vector3 source)
    {
        // The destination lies 78 blocks toward the larger half of the world in X and 42 blocks in
        // +Z, kept 10 inside the edges; a source at X 100 in a 512-wide world gives cx 178.
        int direction = source.X < World.SizeX * 0.5f ? 1 : -1;
        int cx = Math.Clamp((int)source.X + direction * 78, 10, World.SizeX - 10);
        int cz = Math.Clamp((int)source.Z + 42, 10, World.SizeZ - 10);
        // Searches rings of radius 0 to 48 in steps of 4 at 16 angles for ground with a solid,
        // non-water floor and two free air cells above.
        for (int radius = 0; radius <= 48; radius += 4)
            for (int k = 0; k < 16; k++)
            {
                float angle = k / 16f * MathF.PI * 2f;
                int x = Math.Clamp(cx + (int)(MathF.Cos(angle) * radius), 8, World.SizeX - 8);
                int z = Math.Clamp(cz + (int)(MathF.Sin(angle) * radius), 8, World.SizeZ - 8);
                // The 7 by 7 area is generated before its ground height is read.
                World.EnsureArea(x - 3, z - 3, x + 3, z + 3);
                int y = World.GroundHeight(x, z);
                if (y < 2 || y > World.Height - 8 || World.Get(x, y - 1, z) is BlockType.Air or BlockType.Water) continue;
                if (World.Get(x, y, z) == BlockType.Air && World.Get(x, y + 1, z) == BlockType.Air)
                    return new Vector3(x + 0.5f, y, z + 0.5f);
            }
        // Without a fitting spot the ring centre is used, at ground height but never below 2.
        return new Vector3(cx + 0.5f, Math.Max(2, World.GroundHeight(cx, cz)), cz + 0.5f);
    }

    public void RegisterMagicPortal(int x, int y, int z)
    {
        var source = new Vector3(x + 0.5f, y, z + 0.5f);
        // A spot within 2 blocks (distance squared under 4) of either existing portal is ignored,
        // so a frame already paired is not registered again.
        if (MagicPortalA.HasValue && Vector3.DistanceSquared(MagicPortalA.Value, source) < 4f ||
            MagicPortalB.HasValue && Vector3.DistanceSquared(MagicPortalB.Value, source) < 4f) return;
        // A is set before building; if building the destination portal fails, both ends and the
        // active flag are cleared again.
        MagicPortalA = source;
        var destination = FindPortalDestination(source);
        int portalStructure = StructureRegistry.IndexOf("Magisch-portaal");
        // When no "Magisch-portaal" structure is registered, the pair is linked without building a
        // second frame.
        if (portalStructure >= 0)
        {
            if (!TryBuildStructureSafely(portalStructure,
                    (int)MathF.Floor(destination.X), (int)MathF.Floor(destination.Y),
                    (int)MathF.Floor(destination.Z),
                    0, out _, out string buildReason))
            {
                MagicPortalA = null; MagicPortalB = null; _portalWasActive = false;
                LastCraft = $"⚠ Portaal niet gekoppeld: {buildReason}.";
                return;
            }
        }
        MagicPortalB = destination;
        // Seeding the flag from the current frame state means UpdateMagicPortals compares against
        // it on its next frame.
        _portalWasActive = MagicPortalActive;
        PortalPairsBuilt++;
        LastCraft = "✨ Portaal gekoppeld! Loop door de regenboog om naar de andere poort te reizen.";
    }

    public void RestoreMagicPortalPair(Vector3? first, Vector3? second)
    {
        // A saved end is valid only with finite coordinates whose floored cell is in bounds; if
        // either end is missing or invalid, both are cleared.
        bool Valid(Vector3 value) =>
            float.IsFinite(value.X) && float.IsFinite(value.Y) && float.IsFinite(value.Z) &&
            World.InBounds((int)MathF.Floor(value.X), (int)MathF.Floor(value.Y), (int)MathF.Floor(value.Z));
        if (!first.HasValue || !second.HasValue || !Valid(first.Value) || !Valid(second.Value))
        {
            MagicPortalA = null;
            MagicPortalB = null;
            _portalWasActive = false;
            return;
        }
        // Edited portal cells were restored into this fresh world before simulation
        // construction. Seed the transition detector from the same frame predicate;
        // never immediately rebuild/rediscover a destination at load.
        MagicPortalA = first;
        MagicPortalB = second;
        _portalWasActive = MagicPortalActive;
    }

    Vector3 PortalArrival(Vector3 portal)
    {
        int x = (int)MathF.Floor(portal.X);
        // Arrival is 3 blocks in +Z from the portal, outside the Inside box, at ground height but
        // at least one block above the portal base; a portal at Y 20 over ground 18 gives Y 21.
        int z = Math.Clamp((int)MathF.Floor(portal.Z) + 3, 2, World.SizeZ - 3);
        int y = World.InBounds(x, 0, z) ? World.GroundHeight(x, z) : (int)portal.Y + 1;
        return new Vector3(x + 0.5f, MathF.Max(y, portal.Y + 1f), z + 0.5f);
    }

    void UpdateMagicPortals(float dt)
    {
        if (_portalCooldown > 0f) _portalCooldown = MathF.Max(0f, _portalCooldown - dt);
        // Discovery runs only while no portal A exists and goes through RegisterMagicPortal, which
        // builds and links the second end.
        if (!MagicPortalA.HasValue && TryFindMagicPortalNearPlayer(out var discovered))
            RegisterMagicPortal((int)MathF.Floor(discovered.X), (int)MathF.Floor(discovered.Y), (int)MathF.Floor(discovered.Z));
        if (!MagicPortalA.HasValue || !MagicPortalB.HasValue) { _portalWasActive = false; return; }
        if (!MagicPortalActive)
        {
            // The off message and waypoint cleanup happen once, on the frame the pair stops being
            // active.
            if (_portalWasActive)
            {
                // A destroyed portal must not leave a stale waypoint aimed at it.
                if (Waypoint.HasValue &&
                    (Vector3.DistanceSquared(Waypoint.Value, MagicPortalA.Value) < 4f ||
                     Vector3.DistanceSquared(Waypoint.Value, MagicPortalB.Value) < 4f))
                {
                    Waypoint = null;
                    WaypointFollowVehicle = -1;
                    WaypointFollowQuestTarget = false;
                    WaypointFollowMiniGameTarget = false;
                    WaypointFollowRemoteSlot = -1;
                }
                LastCraft = "Magisch portaal uit: maak beide regenboogframes weer compleet.";
            }
            _portalWasActive = false;
            return;
        }
        _portalWasActive = true;
        _portalSparkleTimer -= dt;
        // Sparkles refresh every 0.18 seconds and only for portals within 42 blocks of the player.
        if (_portalSparkleTimer <= 0f)
        {
            _portalSparkleTimer = 0.18f;
            foreach (var portal in new[] { MagicPortalA.Value, MagicPortalB.Value })
            {
                if (Vector3.DistanceSquared(portal, Player.Position) > 42f * 42f) continue;
                Spawn(portal + new Vector3((Rnd() - 0.5f) * 1.2f, 0.8f + Rnd() * 3.2f, (Rnd() - 0.5f) * 0.35f),
                    new Vector3(0, 0.35f, 0), 1.1f, 0.11f, RainbowPalette[(int)(Rnd() * RainbowPalette.Length) % RainbowPalette.Length]);
            }
        }
        // No teleport during the cooldown, inside any vehicle or while sitting.
        if (_portalCooldown > 0f || InAnyVehicle || Player.Sitting) return;
        // The player counts as inside within about one block sideways, less than a block front to
        // back, and from 0.4 below to 4.4 above the base, and only while the frame is still
        // complete.
        bool Inside(Vector3 portal)
        {
            var offset = Player.Position - portal;
            return MathF.Abs(offset.X) < 1.05f && MathF.Abs(offset.Z) < 0.95f &&
                   offset.Y > -0.4f && offset.Y < 4.4f &&
                   IsMagicPortalFrame(portal);
        }
        // Portal A is checked first, so standing in A always sends the player to B.
        Vector3? destination = Inside(MagicPortalA.Value) ? MagicPortalB.Value :
            Inside(MagicPortalB.Value) ? MagicPortalA.Value : null;
        if (!destination.HasValue) return;
        var from = Player.Position;
        Player.Position = PortalArrival(destination.Value);
        Player.Velocity = Vector3.Zero;
        Player.Flying = false;
        // The destination area is streamed at once, and the 2 second cooldown stops a second trip
        // right after arrival.
        StreamLocalPlayerWorld(force: true);
        _portalCooldown = 2.0f;
        PortalTraversals++;
        SparkleBurst(from + new Vector3(0, 1, 0));
        SparkleBurst(Player.Position + new Vector3(0, 1, 0));
        LastCraft = "🌈 Woesh! Je bent door het magische portaal gereisd.";
    }

    /// <summary>Recolours a solid block with one of the paint colours. Air, water
    /// and functional blocks (signs, chests, cupboards, workbenches, ovens, music
    /// boxes and beds) are never recoloured.</summary>
    public bool PaintBlock(int x, int y, int z, BlockType color)
    {
        if (World is null || !World.InBounds(x, y, z)) return false;
        // Only solid colours from Stone to WoolPink in the block enum order count as paint.
        if (color < BlockType.Stone || color > BlockType.WoolPink || !BlockRegistry.IsSolid(color)) return false;
        var current = World.Get(x, y, z);
        // Painting a block its own colour returns false, so PaintStrokes counts only real changes.
        if (current == color) return false;
        if (current is BlockType.Air or BlockType.Water or BlockType.Sign or
            BlockType.Kist or BlockType.Kast or BlockType.Werkbank or
            BlockType.Oven or BlockType.OvenAan or BlockType.Muziekdoos or
            BlockType.BedHoofd or BlockType.BedVoet) return false;
        // Any other non-solid block is rejected as well, not just the listed ones.
        if (!BlockRegistry.IsSolid(current)) return false;
        World.Set(x, y, z, color);
        PaintStrokes++;
        return true;
    }
}
