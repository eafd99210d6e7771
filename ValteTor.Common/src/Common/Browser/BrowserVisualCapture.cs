/*
 * Turns one Simulation frame into flat arrays for the browser, for a single viewing local player.
 * Capture clears the reusable lists, and then each visible object is written through the local
 * Group function. Group notes the box and triangle counts before and after calling the writer, and
 * sets _owner meanwhile so the writer's mesh callbacks tag their instances with the same key.
 * After all objects are written, the lists are copied into a new BrowserGameVisuals along with
 * counts and audio state. For a flat view, a copy with sky, clouds, atmosphere and city lights is
 * returned instead. The lists are reused between calls.
 */
using System.Numerics;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

/// <summary>
/// Captures the moving part of the flat world around one viewer as browser visuals: creatures,
/// players, vehicles, devices, fruit logistics and the game venues are written by the shared
/// <see cref="SceneGeometryWriter"/> into boxes (15 floats), loose triangles (11 floats per
/// vertex) and mesh instances (catalogue bricks and minifigure parts), each object in its own
/// group so that a planetary capture can move it as one rigid piece. Outside the planetary
/// view the sky, clouds, atmosphere and city lights of the flat world are added as well.
/// </summary>
public sealed class BrowserVisualCapture
{
    readonly TextureAtlas _atlas;
    readonly SceneGeometryWriter _writer;
    readonly SceneSkyGeometry _sky;
    /// <summary>
    /// Box transforms as flat floats, SceneGeometryWriter.BoxComponents per box; Group divides the
    /// count by that size to get box indices.
    /// </summary>
    readonly List<float> _boxes = new();
    /// <summary>
    /// Triangle vertices written by the writer and turned into a float array by Flatten at the end
    /// of Capture.
    /// </summary>
    readonly List<Vertex> _triangles = new();
    /// <summary>
    /// Mesh instances from the writer callbacks, each keyed with the _owner in effect when it was
    /// added.
    /// </summary>
    readonly List<BrowserVisualMeshPose> _meshes = new();
    /// <summary>
    /// Index ranges into the box and triangle arrays, one per non-empty Group call.
    /// </summary>
    readonly List<BrowserVisualGroup> _groups = new();
    /// <summary>
    /// Sprite data, nine floats per sprite, as laid out by Sprite.
    /// </summary>
    readonly List<float> _sprites = new();
    /// <summary>
    /// Filled only on the non-planetary path of Capture and cleared just before use there.
    /// </summary>
    readonly List<float> _skyQuads = new(), _cloudQuads = new();
    /// <summary>
    /// Reused buffer for CollectAmbientLife; it is cleared each call before being filled.
    /// </summary>
    readonly List<AmbientLifePose> _ambientLife = new(64);
    /// <summary>
    /// Scratch list for one device's decorations, cleared before each device.
    /// </summary>
    readonly List<CircuitDeviceVisualBox> _deviceBoxes = new();
    /// <summary>
    /// Key of the group currently being written; it is empty outside Group, so mesh instances added
    /// then carry an empty key.
    /// </summary>
    string _owner = "";

    public BrowserVisualCapture(TextureAtlas atlas)
    {
        _atlas = atlas ?? throw new ArgumentNullException(nameof(atlas));
        _sky = new SceneSkyGeometry(atlas);
        // The writer appends straight into _boxes and _triangles, and its instance callbacks add
        // to _meshes tagged with _owner, which ties every mesh to the group open at that moment.
        _writer = new SceneGeometryWriter(atlas, null, _boxes, _triangles)
        {
            BrickInstance = part => _meshes.Add(new BrowserVisualMeshPose(
                BrickPartMeshBuilder.AssetKey(part.PartId, part.Colour), Pack(part.Pose)) { Key = _owner }),
            MinifigureInstance = (key, pose) => _meshes.Add(new BrowserVisualMeshPose(key, Pack(pose)) { Key = _owner })
        };
    }

    /// <summary>
    /// Everything within radius of the viewer's eye. Local and remote players are drawn only when
    /// asked for; a planetary view draws them (and rockets, sky and lights) itself, so for it the
    /// flat sky, clouds, atmosphere and lights are left out.
    /// </summary>
    public BrowserGameVisuals Capture(Simulation sim, float radius, int local, float timeSeconds = float.NaN,
        bool localPlayers = false, bool remotePlayers = false, bool planetary = true)
    {
        ArgumentNullException.ThrowIfNull(sim);
        // Local slots run from 1 to 4, matching the local player loop below.
        if (local is < 1 or > 4) throw new ArgumentOutOfRangeException(nameof(local));
        // Sky, cloud and ambient lists are cleared where they are used, not here.
        _boxes.Clear(); _triangles.Clear(); _meshes.Clear(); _groups.Clear(); _sprites.Clear();
        // Without a finite time, the millisecond tick count becomes seconds: 12345 ms gives
        // 12.345.
        float time = float.IsFinite(timeSeconds) ? timeSeconds : Environment.TickCount64 * .001f;
        _writer.TimeSeconds = time;
        var camera = sim.LocalCamera(local);
        Vector3 eye = camera.Eye, forward = camera.Forward;
        // A radius of 0, a negative radius or NaN falls back to the camera's far distance.
        float far = float.IsFinite(radius) && radius > 0 ? radius : camera.Far;
        // Squared distances avoid a square root, and the margin widens the radius: with far 60 and
        // margin 3, anything within 63 units passes.
        bool Near(Vector3 p, float margin = 0f) => Vector3.DistanceSquared(p, eye) <= (far + margin) * (far + margin);
        int entities = 0, vehicles = 0, devices = 0, sites = 0, bakeries = 0, avatars = 0, actions = 0;

        // Creatures, reduced to their larger boxes beyond the level-of-detail distance.
        float lodDistance = SceneVisibility.EntityLodDistanceFor(far);
        for (int i = 0; i < sim.Entities.Count; i++)
        {
            Entity entity = sim.Entities[i];
            if (!SceneVisibility.EntityVisible(entity.Pos, eye, forward, far)) continue;
            float distance = Vector3.Distance(entity.Pos, eye);
            bool lod = distance > lodDistance;
            float minVolume = 0f;
            // Past the LOD distance, minVolume is a fraction of the largest box volume. The far
            // fraction applies beyond lodDistance × EntityLodFarMultiplier, and the detail
            // fraction applies otherwise. For example, a 2×1×1 largest box gives minVolume = 2 ×
            // fraction, and that value is passed to EmitEntityModel3D.
            if (lod)
            {
                float largest = 0f;
                foreach (ModelBox box in entity.Model.Boxes)
                {
                    Vector3 size = box.Max - box.Min;
                    largest = MathF.Max(largest, size.X * size.Y * size.Z);
                }
                minVolume = largest * (distance > lodDistance * SceneVisibility.EntityLodFarMultiplier
                    ? SceneVisibility.EntityLodFarFraction : SceneVisibility.EntityLodDetailFraction);
            }
            bool acting = sim.TryGetFigureAction(entity, out var action);
            // Keys use the entity's list index, so a key names a different creature if the list
            // order changes. The action is passed only when TryGetFigureAction found one.
            Group("entity:" + i, entity.Pos, () => _writer.EmitEntityModel3D(entity, lod, minVolume, acting ? action : null));
            entities++;
            if (acting) actions++;
        }

        // Players: remote peers as their snapshots show them, local players other than the viewer
        // unless the viewer sees its own figure.
        if (remotePlayers)
            foreach (NetRemotePlayer remote in sim.RemotePlayers)
            {
                // Remote players riding the theme park ride are skipped here, as are those outside
                // the radius.
                if (SceneGeometryWriter.IsThemeParkRideRemotePlayer(sim, remote) || !Near(remote.Pos)) continue;
                bool pilot = sim.TryGetRemoteAircraftPilot(remote, out AircraftPilotAnchor anchor);
                // Missing slots fall back: PeerSlot 0, Slot 3 and LocalSlot 0 give the key
                // "remote:3:1".
                int peer = remote.PeerSlot > 0 ? remote.PeerSlot : remote.Slot, peerLocal = remote.LocalSlot > 0 ? remote.LocalSlot : 1;
                // A pilot is placed at the aircraft anchor with its yaw and pilot frame, and is
                // always seated and never crouching.
                Vector3 at = pilot ? anchor.Position : remote.Pos;
                // Out-of-range appearance bytes fall back to fixed tiles for colour, skin, eyes
                // and extra; hat, hair, accessory and cape stay empty.
                Group($"remote:{peer}:{peerLocal}", at, () => _writer.EmitPlayerCharacter3D(at, pilot ? anchor.Yaw : remote.Yaw,
                    Appearance(remote.ColorTile) ?? Tile.Gold, Appearance(remote.HatTile), Appearance(remote.SkinTile) ?? Tile.BrickModel35,
                    Appearance(remote.HairTile), Appearance(remote.EyeTile) ?? Tile.BrickModel00, Appearance(remote.AccessoryTile),
                    Appearance(remote.CapeTile), (Simulation.Emote)remote.EmoteId, (Simulation.PlayerExtra)remote.ExtraKind,
                    Appearance(remote.ExtraTile) ?? Tile.BrickModel07, pilot || remote.Sitting, !pilot && remote.Crouching,
                    authoredRoot: pilot ? anchor.PilotFrame : null, locomotion: pilot ? default : sim.RemotePlayerLocomotion(remote)));
                avatars++;
            }
        if (localPlayers)
            for (int slot = 1; slot <= 4; slot++)
            {
                if (!sim.IsLocalPlayerActive(slot) || sim.IsThemeParkRider(slot)) continue;
                // The viewer's own slot is drawn only when SeesOwnFigure is true for it.
                if (slot == local && !sim.SeesOwnFigure(slot)) continue;
                Player player = sim.LocalPlayer(slot);
                if (!Near(player.Position)) continue;
                bool pilot = sim.TryGetLocalAircraftPilot(slot, out AircraftPilotAnchor anchor);
                Vector3 at = pilot ? anchor.Position : player.Position;
                // Yaw comes from the aircraft anchor when piloting, the seated yaw when sitting,
                // and otherwise that slot's own camera.
                float yaw = pilot ? anchor.Yaw : player.Sitting ? player.SeatedYaw : sim.LocalCamera(slot).Yaw;
                // Slot 1 falls to the default arm, which reads the unnumbered Player properties.
                var look = slot switch
                {
                    2 => (sim.Player2Color, sim.Player2Hat, sim.Player2Skin, sim.Player2Hair, sim.Player2Eyes, sim.Player2Accessory, sim.Player2Cape, sim.Player2ActiveEmote),
                    3 => (sim.Player3Color, sim.Player3Hat, sim.Player3Skin, sim.Player3Hair, sim.Player3Eyes, sim.Player3Accessory, sim.Player3Cape, sim.Player3ActiveEmote),
                    4 => (sim.Player4Color, sim.Player4Hat, sim.Player4Skin, sim.Player4Hair, sim.Player4Eyes, sim.Player4Accessory, sim.Player4Cape, sim.Player4ActiveEmote),
                    _ => (sim.PlayerColor, sim.PlayerHat, sim.PlayerSkin, sim.PlayerHair, sim.PlayerEyes, sim.PlayerAccessory, sim.PlayerCape, sim.ActiveEmote)
                };
                // Flip and tuck values come from the air pose only when not piloting; a pilot gets
                // the default pose.
                var air = pilot ? default : sim.LocalPlayerAirPose(slot);
                // Only slot 1 gets an extra kind; the other slots pass None, though all of them
                // pass PlayerExtraTile.
                Group("local:" + slot, at, () => _writer.EmitPlayerCharacter3D(at, yaw, look.Item1, look.Item2, look.Item3, look.Item4,
                    look.Item5, look.Item6, look.Item7, look.Item8, slot == 1 ? sim.PlayerExtraKind : Simulation.PlayerExtra.None,
                    sim.PlayerExtraTile, pilot || player.Sitting, !pilot && player.Crouching,
                    authoredRoot: pilot ? anchor.PilotFrame : null, flipAngle: air.Angle, flipHeading: air.Heading, tuck: air.Tuck,
                    locomotion: sim.LocalPlayerLocomotion(slot), figureStyle: sim.FigureStyleFor(slot),
                    carrying: sim.StoryMissionCarrying(slot) && sim.StoryMissionCargoVisible(slot)));
                avatars++;
            }

        // Vehicles.
        if (sim.AirplaneAlive && Near(sim.AirplanePos))
        { Group("vehicle:airplane", sim.AirplanePos, () => _writer.EmitAirplane3D(sim.AirplanePos, sim.AirplaneYaw, sim.AirplaneTier, sim.AirplanePitch, sim.AirplaneRoll)); vehicles++; }
        if (sim.AirplaneTier2Alive && Near(sim.AirplaneTier2Pos))
        { Group("vehicle:airplane2", sim.AirplaneTier2Pos, () => _writer.EmitAirplane3D(sim.AirplaneTier2Pos, sim.AirplaneTier2Yaw, 1)); vehicles++; }
        if (sim.BoatAlive && Near(sim.BoatPos))
        { Group("vehicle:boat", sim.BoatPos, () => _writer.EmitBoat3D(sim.BoatPos, sim.BoatYaw, Simulation.BoatKindScale(sim.BoatKind), sim.BoatKind)); vehicles++; }
        for (int i = 0; i < sim.DockedBoats.Count; i++)
        {
            var docked = sim.DockedBoats[i];
            if (!Near(docked.Pos)) continue;
            Group("vehicle:docked:" + i, docked.Pos, () => _writer.EmitBoat3D(docked.Pos, docked.Yaw, Simulation.BoatKindScale(docked.Kind), docked.Kind));
            vehicles++;
        }
        if (sim.TrainCartAlive)
        {
            // Rails are emitted whenever the cart is alive, whatever its distance, and are not
            // counted as a vehicle.
            Group("rails", sim.TrainCartPos, () => _writer.EmitRails(sim));
            if (Near(sim.TrainCartPos))
            {
                Group("vehicle:train", sim.TrainCartPos, () => { _writer.EmitTrainCart3D(sim.TrainCartPos, sim.TrainCartYaw, sim.HasBuildableTrain); _writer.EmitTrainFruitChest(sim); });
                vehicles++;
            }
        }
        if (sim.HelicopterAlive && Near(sim.HelicopterPos))
        { Group("vehicle:helicopter", sim.HelicopterPos, () => _writer.EmitHelicopter3D(sim.HelicopterPos, sim.HelicopterYaw, sim.HelicopterPitch, sim.HelicopterRoll)); vehicles++; }
        if (sim.RocketAlive && Near(sim.RocketPos))
        { Group("vehicle:rocket", sim.RocketPos, () => _writer.EmitRocket3D(sim.RocketPos, sim.RocketYaw, sim.RocketPitch, sim.RocketFiring)); vehicles++; }
        if (sim.BalloonAlive && Near(sim.BalloonPos))
        { Group("vehicle:balloon", sim.BalloonPos, () => _writer.EmitBalloon3D(sim.BalloonPos, sim.BalloonYaw, sim.ExpandedCityTransportEnabled)); vehicles++; }
        // The cart uses the ride's render radius as margin, so it stays in view beyond plain far.
        if (sim.ThemeParkRideAvailable && Near(sim.ThemeParkRideCartPosition, sim.ThemeParkRideRenderRadius))
        {
            Group("vehicle:coaster", sim.ThemeParkRideCartPosition, () => _writer.EmitThemeParkCart3D(sim));
            vehicles++;
            // Seats 0 to 3 are each checked for visibility to the viewing slot; riders get their
            // own groups but are not counted.
            for (int seat = 0; seat < 4; seat++)
                if (SceneGeometryWriter.ThemeParkRideSeatVisibleTo(sim, seat, local))
                {
                    int rider = seat;
                    Group("coaster:rider:" + rider, sim.GetThemeParkRideSeatPosition(rider), () => _writer.EmitThemeParkRideRider3D(sim, rider));
                }
        }

        // Life about town, fruit logistics and devices.
        _ambientLife.Clear();
        // The simulation fills the reused list with life near the eye; each pose is then culled
        // against the view direction.
        sim.CollectAmbientLife(eye, far, _ambientLife);
        foreach (var pose in _ambientLife)
            if (SceneGeometryWriter.AmbientLifeVisible(pose, eye, forward, far))
                Group("life:" + pose.Key, pose.Position, () => _writer.EmitAmbientLife(pose));
        foreach (FruitSiteView site in sim.FruitSiteViews)
            if (Near(site.Position, 3))
            { Group("fruit:site:" + sites, site.Position, () => _writer.EmitFruitSite3D(site, Vector3.DistanceSquared(site.Position, eye) > 40 * 40)); sites++; }
        foreach (FruitView fruit in sim.FruitViews)
            if (Near(fruit.Position, .5f))
                Group("fruit:" + fruit.Id, fruit.Position, () => _writer.EmitFruit3D(fruit.ItemId, fruit.Position, fruit.Scale / FruitLogistics.FullScale(fruit.ItemId),
                    fruit.Ripe, fruit.Grounded, Vector3.DistanceSquared(fruit.Position, eye) > 25 * 25, fruit.Falling ? fruit.Position.Y * 2 : 0));
        foreach (FruitBakeryView bakery in sim.FruitBakeryViews)
            if (Near(bakery.Position, 3))
            { Group("fruit:bakery:" + bakeries, bakery.Position, () => _writer.EmitFruitBakery3D(bakery, Vector3.DistanceSquared(bakery.Position, eye) > 40 * 40)); bakeries++; }
        foreach (var device in sim.CaptureCircuitDevices())
        {
            if (!CircuitDeviceVisuals.IsVisible(device, eye, forward, far)) continue;
            Group("device:" + devices, CircuitDevices.Origin(device), () =>
            {
                // Each box is given as centre and size: min (0,0,0) and max (2,1,1) become centre
                // (1,.5,.5) and size (2,1,1).
                foreach (var box in CircuitDevices.Geometry(device)) _writer.Box((box.Min + box.Max) * .5f, box.Max - box.Min, box.Tile);
                _deviceBoxes.Clear();
                CircuitDeviceVisuals.AppendDecorations(device, _deviceBoxes);
                foreach (var box in _deviceBoxes) _writer.Box((box.Min + box.Max) * .5f, box.Max - box.Min, box.Tile, localLight: box.LocalLight);
            });
            devices++;
        }
        // The helper is drawn only when the edition shows thought bubbles. It faces the first
        // player via Atan2(dx, dz), and its last argument swings between -0.5 and 0.5.
        if (sim.DiscoveryHelperPos is { } helper && sim.EditionRules.ShowThoughtBubbles && Near(helper))
            Group("helper", helper, () => _writer.EmitTinker3D(helper,
                MathF.Atan2(sim.Player.Position.X - helper.X, sim.Player.Position.Z - helper.Z), MathF.Sin(time * 12f) * 0.5f));

        // Games and activities, each as one group.
        Group("story", eye, () => _writer.EmitStoryMissions(sim, eye, far, local));
        Group("activities", eye, () =>
        {
            _writer.EmitCoopSwitchChallenge(sim, eye, far);
            _writer.EmitSharedSimonActivity(sim, eye, far);
            _writer.EmitKingHillMarker(sim, eye, far);
            foreach (Vector3 ring in sim.ChallengeRings)
                if (Near(ring))
                    for (int seg = 0; seg < 12; seg++)
                    {
                        float a = seg / 12f * MathF.Tau;
                        _writer.EmitMiniBoxAt(ring + new Vector3(MathF.Cos(a) * 2f, MathF.Sin(a) * 2f, 0f), .3f, Tile.Gold);
                    }
        });
        if (WorldEditions.UsesBrickParts(sim.Edition))
            for (int i = 0; i < sim.BrickActivityProjectiles.Count; i++)
            {
                var shot = sim.BrickActivityProjectiles[i];
                if (Near(shot.Position)) Group("brick-activity:projectile:" + i, shot.Position, () => _writer.EmitBrickActivityProjectile(shot));
            }
        // Arcade arenas: permanent arenas and the arena of the running game are drawn in full, the
        // others only as their start station within 80 units.
        foreach (ArcadeGameKind kind in new[] { ArcadeGameKind.LaneRunner, ArcadeGameKind.KartTimeTrial })
        {
            Vector3 arenaOrigin = sim.ArcadeArenaOrigin(kind);
            Vector3 station = kind == ArcadeGameKind.LaneRunner ? sim.ArcadeRunnerStation : sim.ArcadeKartStation;
            float arenaYaw = sim.ArcadeArenaYaw(kind);
            bool permanent = sim.HasPermanentArcadeArenas;
            bool full = permanent || sim.Arcade?.Kind == kind;
            // A full arena uses the writer's arena-near test. Otherwise the station must lie
            // within the smaller of far and 80: with far 200, that is 80 units.
            bool near = full
                ? SceneGeometryWriter.ArcadeArenaNear(kind, arenaOrigin, eye, far, arenaYaw)
                : Vector3.DistanceSquared(eye, station) <= MathF.Min(far, 80f) * MathF.Min(far, 80f);
            if (!near) continue;
            int score = kind == ArcadeGameKind.LaneRunner ? sim.RunnerBestScore : sim.KartBestScore;
            Group("arcade-arena:" + (int)kind, station, () =>
            {
                if (full) _writer.EmitArcadeArena(kind, arenaOrigin, arenaYaw);
                // A permanent arena's station is drawn with yaw 0; others use the arena yaw.
                _writer.EmitArcadeStation(kind, station, score, permanent ? 0 : arenaYaw, !permanent);
                if (permanent) _writer.EmitArcadeApproach(kind, station);
            });
        }
        Group("arcade", eye, () =>
        {
            _writer.EmitArcadeStations(sim, eye, far);
            _writer.EmitArcadeDynamic(sim);
        });
        Group("games", eye, () =>
        {
            _writer.EmitBoardGames(sim, eye, far);
            _writer.EmitChess(sim, eye, far, local);
            _writer.EmitGameVenues(sim, eye, far);
            _writer.EmitGardenGames(sim, eye, far);
        });

        // Pickups show as small upright sprites.
        foreach (Vector3 star in sim.SprintStars) if (Near(star)) Sprite(star, 1.3f, Tile.Star);
        // Gems alternate by index parity: even indices are emerald, odd ones diamond (ruby for
        // race items).
        for (int i = 0; i < sim.CoopGems.Count; i++) if (Near(sim.CoopGems[i])) Sprite(sim.CoopGems[i], 1.1f, (i & 1) == 0 ? Tile.Emerald : Tile.Diamond);
        for (int i = 0; i < sim.CollectRaceItems.Count; i++) if (Near(sim.CollectRaceItems[i])) Sprite(sim.CollectRaceItems[i], 1.1f, (i & 1) == 0 ? Tile.Emerald : Tile.Ruby);

        // The counts cover only what was tallied above; rails, riders, life, fruit, helper and the
        // activity groups are not counted.
        var visuals = new BrowserGameVisuals
        {
            BoxTransforms = _boxes.ToArray(),
            TriangleVertices = Flatten(_triangles),
            Sprites = _sprites.ToArray(),
            Meshes = _meshes.ToArray(),
            BoxGroups = _groups.ToArray(),
            EntityCount = entities,
            VehicleCount = vehicles,
            DeviceCount = devices,
            FruitSiteCount = sites,
            BakeryCount = bakeries,
            AvatarCount = avatars,
            FigureActionCount = actions,
            Audio = new BrowserAudio(sim.WorldSeed, sim.SoundEnabled, sim.MusicEnabled,
                sim.Time.Day < 0.23f || sim.Time.Day > 0.77f, sim.Player.Flying,
                [sim.HotbarIndex, sim.PlaceCount, sim.BreakCount, sim.CraftCount, sim.Stars, sim.SnowballsThrown, sim.FishCaught,
                    sim.HousesBuilt, sim.FanfareEvents, sim.DoubleJumpEvents, sim.BombTicks, sim.FootstepTicks,
                    sim.WaterStateChanges, sim.SnowballImpacts, sim.SpringpadBounces, sim.NoteHits], sim.LastNoteHz)
            {
                BoatEngine = sim.InBoat ? Math.Clamp(sim.BoatVelocity.Length() / 8f, 0f, 1f) : 0f,
                BoatWater = sim.InBoat ? 1f : 0f
            }
        };
        // A planetary capture returns here, so its sky, cloud, atmosphere and light fields keep
        // their default values.
        if (planetary) return visuals;

        // The flat world's sky: quads around the camera, clouds in world space, the atmosphere
        // and the city lights near the eye.
        _sky.TimeSeconds = time;
        _skyQuads.Clear(); _cloudQuads.Clear();
        _sky.EmitSky(sim, camera, null, _skyQuads);
        _sky.EmitClouds(sim, camera, null, _cloudQuads);
        var atmosphere = SceneAtmosphere.Capture(sim);
        var daylight = atmosphere.DayLight;
        // The with expression copies the record and adds only the flat-world sky fields.
        return visuals with
        {
            SkyQuads = _skyQuads.ToArray(),
            CloudQuads = _cloudQuads.ToArray(),
            Atmosphere = new BrowserAtmosphere([atmosphere.SkyColor.X, atmosphere.SkyColor.Y, atmosphere.SkyColor.Z],
                [atmosphere.FogColor.X, atmosphere.FogColor.Y, atmosphere.FogColor.Z], atmosphere.WorldLight, atmosphere.DayLight,
                [atmosphere.SunDirection.X, atmosphere.SunDirection.Y, atmosphere.SunDirection.Z],
                [atmosphere.MoonDirection.X, atmosphere.MoonDirection.Y, atmosphere.MoonDirection.Z],
                atmosphere.Night, atmosphere.Space, atmosphere.Submerged, (int)sim.Weather.State, sim.Weather.Strength,
                (int)sim.Time.SeasonNow) { FogDensity = SceneAtmosphere.FogDensityFor(sim) },
            CityLights = BrowserCityLightCapture.Capture(sim, eye, daylight, 2, true),
            LampGlows = BrowserCityLightCapture.CaptureGlows(sim, eye, daylight)
        };

        // Writes one object and records the boxes, triangles and mesh instances it produced as a
        // group anchored at its position.
        void Group(string key, Vector3 anchor, Action emit)
        {
            // Box index is the float count over the component size: 45 floats at 15 per box is box
            // 3.
            int box = _boxes.Count / SceneGeometryWriter.BoxComponents, triangle = _triangles.Count;
            _owner = key;
            // Everything the writer adds during emit, including mesh instances through the
            // callbacks, belongs to key.
            emit();
            _owner = "";
            int boxes = _boxes.Count / SceneGeometryWriter.BoxComponents - box, triangles = _triangles.Count - triangle;
            // A group is recorded only for boxes or triangles; an object that produced only meshes
            // gets no group, though its meshes still carry the key.
            if (boxes > 0 || triangles > 0)
                _groups.Add(new BrowserVisualGroup(key, box, boxes, triangle, triangles) { Anchor = [anchor.X, anchor.Y, anchor.Z] });
        }

        // Nine floats: anchor, half-height, half-width, tile, surface-aligned flag, light and
        // emission.
        void Sprite(Vector3 at, float size, Tile tile)
        {
            _sprites.Add(at.X); _sprites.Add(at.Y); _sprites.Add(at.Z);
            // Height and width are both half of size, so 1.3 gives 0.65 each; the tile is stored
            // as a float.
            _sprites.Add(size * .5f); _sprites.Add(size * .5f); _sprites.Add((int)tile);
            _sprites.Add(0f); _sprites.Add(1f); _sprites.Add(.5f);
        }
    }

    /// <summary>An appearance byte as a tile; 255 and anything outside the atlas mean none.</summary>
    static Tile? Appearance(byte value) => value < (int)Tile.Count ? (Tile)value : null;

    /// <summary>A rigid pose as twelve floats: the three rotation rows, then the translation.</summary>
    static float[] Pack(Matrix4x4 m) => [m.M11, m.M12, m.M13, m.M21, m.M22, m.M23, m.M31, m.M32, m.M33, m.M41, m.M42, m.M43];

    /// <summary>Eleven floats per vertex: position, uv, light, atlas rectangle and local light.</summary>
    static float[] Flatten(List<Vertex> vertices)
    {
        // Vertex i starts at i × VertexComponents, so vertex 2 starts at 22 with eleven
        // components.
        var result = new float[vertices.Count * BrowserChunkMesh.VertexComponents];
        for (int i = 0; i < vertices.Count; i++)
        {
            var v = vertices[i];
            int o = i * BrowserChunkMesh.VertexComponents;
            result[o] = v.Pos.X; result[o + 1] = v.Pos.Y; result[o + 2] = v.Pos.Z;
            result[o + 3] = v.UV.X; result[o + 4] = v.UV.Y; result[o + 5] = v.Light;
            result[o + 6] = v.AtlasRect.X; result[o + 7] = v.AtlasRect.Y; result[o + 8] = v.AtlasRect.Z; result[o + 9] = v.AtlasRect.W;
            result[o + 10] = v.LocalLight;
        }
        return result;
    }
}
