/*
 * Turns the live simulation into data for the browser: labelled stat and setting lists, a JSON
 * water snapshot around the first local player's view, a pipe-joined world revision key, and a
 * stepped first-frame preparation whose captured frame is handed over once. ViewWater keeps fine
 * and coarse water maps in session fields. It rebuilds them when the world, terrain source, Earth
 * origin or surface revisions change, and advances them a little on each call. Public map ids are
 * chosen so they never clash with the ids the browser reports holding, which lets the cell data be
 * left out when the browser already has it.
 */
using ValteTor.Core;
using ValteTor.Render;
using System.Globalization;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Builds the stats list from the current engine in a fixed display order; each value is
    /// formatted to text here, so the browser only shows label and string pairs.
    /// </summary>
    private BrowserStat[] CaptureStats()
    {
        Simulation s = _engine;
        // Some figures appear twice under different labels with different formatting. Walked
        // distance is rounded by MathF.Round in one row (12.6 gives "13 m") but truncated by the
        // int cast in the other (12.6 gives "12 m"). The pets row scans all entities for Tamed
        // ones, and the milestones row counts AchievementNames entries whose first item is in
        // Achieved.
        return
        [
            new BrowserStat("Punten", s.Score.ToString()),
            new BrowserStat("Sterren", s.Stars.ToString()),
            new BrowserStat("Speeldag", s.DayNumber.ToString()),
            new BrowserStat("Geplaatst", s.PlaceCount.ToString()),
            new BrowserStat("Weggehaald", s.BreakCount.ToString()),
            new BrowserStat("Gelopen", MathF.Round(s.DistanceWalked).ToString() + " m"),
            new BrowserStat("Recepten", s.Discovered.Count.ToString() + " / 210"),
            new BrowserStat("Dieren gespot", s.Encountered.Count.ToString()),
            new BrowserStat("Diervrienden", s.UniqueAnimalsTamedCount.ToString()),
            new BrowserStat("Opdrachten", s.QuestsCompleted.ToString()),
            new BrowserStat("Schatten", s.TreasuresFound.ToString() + " / " + s.TreasuresTotal.ToString()),
            new BrowserStat("Vissen gevangen", s.FishCaught.ToString()),
            new BrowserStat("Foto's", s.PhotosTaken.ToString()),
            new BrowserStat("Fruit verzameld", s.FruitCollected.ToString()),
            new BrowserStat("Taarten gebakken", s.FruitCakesBaked.ToString()),
            new BrowserStat("Taartpunten gegeten", s.CakeBites.ToString()),
            new BrowserStat("Undo beschikbaar", s.BuildUndoAvailable.ToString()),
            new BrowserStat("Dagen gespeeld", s.DayNumber.ToString()),
            new BrowserStat("Blokken geplaatst", s.PlaceCount.ToString()),
            new BrowserStat("Blokken weggehaald", s.BreakCount.ToString()),
            new BrowserStat("Blokken geverfd", s.PaintStrokes.ToString()),
            new BrowserStat("Recepten ontdekt", s.Discovered.Count.ToString() + " / 210"),
            new BrowserStat("Combinaties gemaakt", s.CraftCount.ToString()),
            new BrowserStat("Afstand gelopen", ((int)s.DistanceWalked).ToString() + " m"),
            new BrowserStat("Sneeuwballen gegooid", s.SnowballsThrown.ToString()),
            new BrowserStat("Foto's gemaakt", s.PhotosTaken.ToString()),
            new BrowserStat("Huisdieren", s.Entities.Count(entity => entity.Tamed).ToString()),
            new BrowserStat("Mijlpalen behaald", AchievementNames.Count(achievement => s.Achieved.Contains(achievement.Item1)).ToString()),
            new BrowserStat("Verjaardagsfeestjes", s.BirthdayParties.ToString()),
            new BrowserStat("Schatten gezocht", s.TreasureHunts.ToString()),
            new BrowserStat("Fluitsignalen", s.PetWhistles.ToString()),
            new BrowserStat("Huisdieren gevoerd", s.PetFeedings.ToString()),
            new BrowserStat("Knuffels gegeven", s.CuddleEvents.ToString()),
            new BrowserStat("Wolkstuiters", s.CloudBounces.ToString()),
            new BrowserStat("Aurora's gezien", s.AuroraEvents.ToString()),
            new BrowserStat("Dagboekverhalen", s.DiaryEntries.ToString()),
            new BrowserStat("Vliegtuigvluchten", s.AirplaneFlights.ToString()),
            new BrowserStat("Afstand gevlogen", ((int)s.AirplaneDistance).ToString() + " m"),
            new BrowserStat("Mooie landingen", s.AirplaneLandings.ToString()),
            new BrowserStat("Sterren-sprintrecord", s.SprintBest.ToString()),
            new BrowserStat("Blaadjesrecord", s.LeafBest.ToString()),
            new BrowserStat("Verzamelracerecord", s.CollectRaceBest.ToString())
        ];
    }

    /// <summary>
    /// Builds the settings list for one local player. Camera settings are read per player through
    /// the local index, while the rest come from engine-wide flags. The display settings from
    /// CaptureBrowserDisplaySettings are appended after these.
    /// </summary>
    private BrowserSetting[] CaptureSettings(int local)
    {
        // Shared shape for on/off rows: the text is "Aan" or "Uit", the numeric value is 1 or 0,
        // and the help text is empty.
        static BrowserSetting Toggle(string id, string name, bool value) =>
            new(id, name, value ? "Aan" : "Uit", value ? 1 : 0, true, "");

        Simulation s = _engine;
        BrowserSetting compass = Toggle("compass", "Kompas", s.CompassEnabled);
        BrowserSetting essentials = Toggle("essentials", "Rustige HUD", s.HudEssentialsMode);
        BrowserSetting inventory = Toggle("inventory", "Tas in beeld", s.HudInventoryEnabled);
        BrowserSetting quests = Toggle("quests", "Opdrachten in beeld", s.HudQuestTrackerEnabled);
        BrowserSetting minimap = Toggle("minimap", "Minikaart", s.HudMinimapEnabled);
        BrowserSetting score = Toggle("score", "Punten in beeld", s.HudScoreBadgeEnabled);
        BrowserSetting controls = Toggle("controls", "Toetsenhulp", s.HudControlsHintEnabled);
        BrowserSetting discovery = Toggle("discovery", "Zoekhulp", s.DiscoveryHelperEnabled);
        BrowserSetting motion = Toggle("motion", "Minder beweging", s.ReducedMotion);
        BrowserSetting bob = Toggle("bob", "Loopbeweging", s.HeadBobEnabled);
        BrowserSetting saltoCam = Toggle("saltoCam", "Salto van buiten zien", s.SaltoCamera);
        BrowserSetting thirdPerson = new("thirdPerson", "Camera achter je", s.FootThirdPersonFor(local) ? "Aan" : "Uit",
            s.FootThirdPersonFor(local) ? 1 : 0, true, "Zie jezelf lopen. Of druk op C.");
        // The distance text uses the invariant culture and then swaps the dot for a comma, so 4.5
        // shows as "4,5 m" on every machine. The numeric value is tenths of a metre: 4.5 gives 45.
        BrowserSetting cameraDistance = new("cameraDistance", "Camerafstand",
            s.FootCameraDistanceFor(local).ToString("0.0", CultureInfo.InvariantCulture).Replace('.', ',') + " m",
            (int)MathF.Round(s.FootCameraDistanceFor(local) * 10f), true,
            "Hoe ver de camera achter je staat als je jezelf ziet lopen. Een muur of dak duwt hem dichterbij.");
        // A dead zone of ±0.05 counts as centred. For example, 0.3 reads as the right shoulder
        // with value 3, and 0.04 reads as behind the head with value 0.
        float shoulder = s.FootCameraShoulderFor(local);
        string shoulderText = shoulder > .05f ? "Over je rechterschouder"
            : shoulder < -.05f ? "Over je linkerschouder"
            : "Achter je hoofd";

        // The numeric value of each selector row is the engine's own index or enum value, such as
        // the weather state cast to int or TimeSel.
        BrowserSetting[] settings =
        [
            compass, essentials, inventory, quests, minimap, score, controls, discovery, motion, bob, saltoCam, thirdPerson, cameraDistance,
            new BrowserSetting("cameraShoulder", "Camerastand", shoulderText, (int)MathF.Round(s.FootCameraShoulderFor(local) * 10f), true,
                "Waar de camera staat: recht achter je of schuin over een schouder."),
            Toggle("sound", "Geluid", s.SoundEnabled),
            Toggle("music", "Muziek", s.MusicEnabled),
            Toggle("games", "Spellen aanbieden", s.MiniGamesEnabled),
            new BrowserSetting("weather", "Weer", s.Weather.State.ToString(), (int)s.Weather.State, true, ""),
            new BrowserSetting("day", "Tijd", s.Time.Day.ToString("0.00"), s.TimeSel, true, ""),
            new BrowserSetting("weatherLock", "Weer vastzetten", s.Weather.Locked ? "Aan" : "Uit", s.Weather.Locked ? 1 : 0, true, ""),
            new BrowserSetting("weatherStrength", "Weersterkte", s.Weather.StrengthMul.ToString("0.0"), s.WeatherStrengthSel, true, ""),
            new BrowserSetting("dayLength", "Daglengte", s.Time.DayLength.ToString() + " s", s.DayLengthSel, true, ""),
            new BrowserSetting("timeSpeed", "Tijdsnelheid", s.Time.SpeedMul.ToString() + "×", s.TimeSpeedSel, true, "")
        ];
        // Display settings always come last, so the earlier rows keep their positions in the list.
        return settings.Concat(CaptureBrowserDisplaySettings(local)).ToArray();
    }

    /// <summary>Return the exact live map state, one fine offered normally and one review-sized fallback.</summary>
    public string ViewWater(int fineId, int coarseId)
    {
        // Returning "" instead of JSON is the single signal for "no water view this call".
        Simulation? engine = _engine;
        // Live water is only reported for a single local player in a non-shared Parts world
        // that uses layout version 0 and is not in city mode. In every other case the empty string
        // tells the browser to send nothing.
        if (engine is null || SharedRoom || fineId < 0 || coarseId < 0 || engine.Edition != WorldEdition.Parts ||
            engine.LocalPlayers != 1 || engine.CityEngaged || engine.World.PartsLayoutVersion != 0)
        {
            return "";
        }

        // Every later step needs the landscape, the terrain source and the planetary runtime.
        CityLandscape? landscape = engine.World.Landscape;
        BrickPartsTerrainSource? source = engine.World.PartsTerrainSource;
        PlanetaryRuntime? planetary = engine.Planetary;
        if (landscape is null || source is null || planetary is null)
        {
            return "";
        }

        // Actor 1 is the only local player, which the guard above guarantees. A non-finite eye
        // position cannot be mapped to tiles.
        PlanetaryActor actor = planetary.Actor(1);
        if (!actor.ViewEye.IsFinite)
        {
            return "";
        }

        PlanetBody body = planetary.Universe.NearestBody(actor.ViewEye);
        // Altitude is the distance from the nearest body's centre minus its radius, so it is zero
        // on the surface and grows upward.
        double altitude = (actor.ViewEye - body.Center).Length - body.Radius;
        // The view is only produced on foot, near Earth's surface where the space factor stays at
        // or below 0.01, and when the eye converts back to legacy Earth coordinates in local.
        if (actor.Mounted || body.Id != SpaceBody.Earth || SceneAtmosphere.SpaceFactor((float)altitude) > .01f ||
            !planetary.Legacy.TryToOriginal(actor.ViewEye, out Vector3 local, out SpaceBody space) || space != SpaceBody.Earth)
        {
            return "";
        }

        // Clearing the low bit floors to an even tile: 5.7 becomes 5 and then 4, and -0.3 becomes
        // -1 and then -2.
        int tileX = (int)MathF.Floor(local.X) & ~1;
        int tileZ = (int)MathF.Floor(local.Z) & ~1;
        // No snapshot is sent while the eye is in water, which means below the tile's water layer
        // plus one.
        if (source.HasWater(tileX, tileZ) && local.Y < source.WaterLayer(tileX, tileZ) + 1)
        {
            return "";
        }

        // The cache holds the world and source through weak references, so a collected object
        // simply reads as null and forces a rebuild.
        Simulation? oldWorld = _viewWaterWorld is not null && _viewWaterWorld.TryGetTarget(out Simulation? world) ? world : null;
        BrickPartsTerrainSource? oldSource = _viewWaterSource is not null && _viewWaterSource.TryGetTarget(out BrickPartsTerrainSource? terrain) ? terrain : null;
        // A rebuild is needed when either cached object is gone, a different instance is now
        // active, or the Earth origin has moved, because the map coordinates are written relative
        // to that origin.
        bool replace = oldWorld is null || !ReferenceEquals(oldWorld, engine) || oldSource is null || !ReferenceEquals(oldSource, source) ||
            _viewWaterOriginX != planetary.Legacy.EarthOriginX || _viewWaterOriginZ != planetary.Legacy.EarthOriginZ;
        // A missing part world counts as revision 0.
        long partRevision = engine.World.PartWorld?.GenerationRevision ?? 0;

        // Changing the landscape or part revision discards the maps without bumping the world
        // generation. Only a replacement also changes the "world" key.
        bool surfaceChanged = replace || _viewWaterLandRevision != landscape.Revision || _viewWaterPartRevision != partRevision;
        if (surfaceChanged)
        {
            if (replace)
            {
                _viewWaterWorld = new WeakReference<Simulation>(engine);
                _viewWaterSource = new WeakReference<BrickPartsTerrainSource>(source);
                // The generation goes into the "world" JSON key, so the browser can tell a
                // replaced world from a surface edit.
                _viewWaterGeneration++;
                _viewWaterOriginX = planetary.Legacy.EarthOriginX;
                _viewWaterOriginZ = planetary.Legacy.EarthOriginZ;
            }

            // Both maps start over. Resetting the local and public ids to 0 makes the id checks
            // below allocate fresh public ids once the maps get non-zero ids.
            _viewFineWater = new CityWaterMap(2);
            _viewCoarseWater = new CityWaterMap(16);
            _viewFinePublic = _viewCoarsePublic = _viewFineLocal = _viewCoarseLocal = 0;
            _viewWaterLandRevision = landscape.Revision;
            _viewWaterPartRevision = partRevision;
            // The epoch is passed to every Step call, tying map progress to this rebuild.
            _viewWaterEpoch++;
        }

        // Each call advances the fine map with the value 2. The coarse map only advances, with 1,
        // on calls where the fine map's Step returns false.
        if (!_viewFineWater!.Step(source, local.X, local.Z, _viewWaterEpoch, 2))
        {
            _viewCoarseWater!.Step(source, local.X, local.Z, _viewWaterEpoch, 1);
        }

        // A changed internal id means new map content. It gets a new public id, so the browser's
        // held id no longer matches and the cells are sent again.
        if (_viewFineWater.Id != _viewFineLocal)
        {
            _viewFineLocal = _viewFineWater.Id;
            _viewFinePublic = NextViewWaterId(fineId, coarseId);
        }

        if (_viewCoarseWater!.Id != _viewCoarseLocal)
        {
            _viewCoarseLocal = _viewCoarseWater.Id;
            _viewCoarsePublic = NextViewWaterId(fineId, coarseId);
        }

        using MemoryStream memory = new();
        // The writer must be disposed, which flushes it, before the stream is read below. That is
        // why it sits in its own using block.
        using (Utf8JsonWriter writer = new(memory))
        {
            writer.WriteStartObject();
            // Seed, template name and generation together identify the world. Land and part
            // revisions are written separately under "revision".
            writer.WriteString("world", FormattableString.Invariant($"{engine.World.Seed}|{CityLandscape.TemplateName(landscape.Template)}|{_viewWaterGeneration}"));
            writer.WriteString("revision", FormattableString.Invariant($"{_viewWaterLandRevision}|{_viewWaterPartRevision}"));
            WriteViewWaterMap(writer, "fine", _viewFineWater!, _viewFinePublic, fineId);
            WriteViewWaterMap(writer, "coarse", _viewCoarseWater!, _viewCoarsePublic, coarseId);
            writer.WriteStartArray("tiles");
            foreach (int tile in CityWaterTiles)
            {
                writer.WriteNumberValue(tile);
            }

            writer.WriteEndArray();
            // The relief and boat arrays are always written empty.
            writer.WriteStartArray("reliefTiles");
            writer.WriteEndArray();
            writer.WriteStartArray("boats");
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // GetBuffer can be longer than the written data, so only Length bytes are decoded. This
        // avoids the copy that ToArray would make.
        return System.Text.Encoding.UTF8.GetString(memory.GetBuffer(), 0, (int)memory.Length);
    }

    /// <summary>
    /// Advances a session counter that wraps from int.MaxValue back to 1, so it never yields 0 or a
    /// negative value. It skips the two ids the browser reported and both current public ids. With
    /// the counter at 4, fineId 5 and coarseId 6, the result is 7. At most four values are
    /// excluded, so the loop ends within five steps.
    /// </summary>
    private int NextViewWaterId(int fineId, int coarseId)
    {
        do
        {
            _viewWaterId = _viewWaterId == int.MaxValue ? 1 : _viewWaterId + 1;
        }
        while (_viewWaterId == fineId || _viewWaterId == coarseId || _viewWaterId == _viewFinePublic || _viewWaterId == _viewCoarsePublic);

        return _viewWaterId;
    }

    /// <summary>
    /// Writes one map under the given name, or null while the map has id 0. Coordinates are
    /// relative to the stored Earth origin. The cells are replaced by null when the browser already
    /// holds this public id, so unchanged maps cost only their header and levels.
    /// </summary>
    private void WriteViewWaterMap(Utf8JsonWriter writer, string name, CityWaterMap map, int publicId, int clientId)
    {
        writer.WritePropertyName(name);
        if (map.Id == 0)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteStartObject();
        writer.WriteNumber("id", publicId);
        writer.WriteNumber("x", map.X - _viewWaterOriginX);
        writer.WriteNumber("z", map.Z - _viewWaterOriginZ);
        writer.WriteNumber("cell", map.CellMetres);
        writer.WriteNumber("side", 256);
        writer.WriteStartArray("levels");
        foreach (float level in map.Levels)
        {
            writer.WriteNumberValue(level);
        }

        writer.WriteEndArray();
        if (publicId == clientId)
        {
            writer.WriteNull("cells");
        }
        else
        {
            writer.WriteBase64String("cells", map.Cells);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// Joins the seed and all the sub-revisions into one key with "|". Missing parts interpolate as
    /// empty text, so the key still has the same number of fields. An engine-less session returns
    /// "".
    /// </summary>
    public string WorldRevision()
    {
        World? world = _engine?.World;
        if (world is null)
        {
            return "";
        }

        CityLandscape? landscape = world.Landscape;
        return FormattableString.Invariant(
            $"{world.Seed}|{world.EditRevision}|{world.PartWorld?.Revision}|{landscape?.Revision}|{landscape?.WaterRevision}|{world.Roads?.Revision}|{world.Scenery?.Revision}|{world.Works?.Revision}|{world.PlacedTownSetRevision}|{world.RealTownPartRevision}");
    }

    /// <summary>Instantiate the missing big meshes while the title is still blocking first render.</summary>
    public IEnumerable<string> FirstFrameSteps()
    {
        // Because this is an iterator, RequireEngine and every step only run as the caller
        // enumerates. Each message is yielded before its work, so the work for a message runs when
        // the next element is requested.
        RequireEngine();
        World world = _engine.World;
        BrickPartsTerrainSource? terrain = world.PartsTerrainSource;
        if (terrain is not null)
        {
            yield return "De verre gebouwen op de horizon zetten…";
            // The property is read only for its side effect, and its value is discarded.
            _ = terrain.AuthoredSkylineBuildings;
        }

        // The town steps apply only to Parts worlds with layout version 9 or later.
        bool town = _engine.Edition == WorldEdition.Parts && world.PartsLayoutVersion >= 9;
        if (town)
        {
            yield return "De mensen in de straten zetten…";
            _ = world.RealTownLife;
            yield return "De bewoners van de stad wakker maken…";
            _ = world.TownStorySourceRevision;
        }

        yield return "Je eerste beeld vastleggen…";
        // The captured frame is kept for TakeFirstFrame, so the browser's first install reuses it
        // instead of capturing again.
        _firstFrame = CaptureForLocal(1);
        yield return "De modellen klaarzetten…";
        GetAssets();
        yield return "De stad naar je scherm sturen…";
    }

    /// <summary>Transfer the already-complete visual frame without rebuilding it when the browser first installs it.</summary>
    public BrowserFrame TakeFirstFrame()
    {
        // The stored frame is handed out once and then cleared. Later calls, or a call before the
        // steps have run, capture a new frame for local player 1.
        BrowserFrame? frame = _firstFrame;
        _firstFrame = null;
        return frame ?? CaptureForLocal(1);
    }
    
    private string _browserMenu = "";
    
    private readonly List<(int Id, string Name, string Created, string Save)> _backups = [];

    /// <summary>
    /// Starting at negative infinity makes this compare below any finite time.
    /// </summary>
    private float _brickSetsAt = float.NegativeInfinity;

    private BrowserBrickSet[] _brickSets = [];

    private readonly Dictionary<(string Set, int Pool), BrowserItemPreview> _partPreviews = [];

    private int _height = 256;
    
    private int _renderRadius = 3;
    
    private readonly Dictionary<long, long> _sentChunks = [];
    
    private readonly Dictionary<Entity, int> _entityIds = [];
    
    private readonly HashSet<Entity> _captureAliveEntities = [];
    
    private readonly List<Entity> _captureRemovedEntities = [];

    private long[] _captureNearby = new long[64];
    
    /// <summary>
    /// Entries are tied to each chunk's lifetime and do not keep chunks alive.
    /// </summary>
    private readonly ConditionalWeakTable<Chunk, string> _chunkNames = [];
    
    private readonly double[] _lastCaptureMilliseconds = new double[5];

    private readonly double[] _lastCaptureLoadMilliseconds = new double[5];

    private readonly double[] _lastUiMilliseconds = new double[5];

    private readonly double[] _lastLegacyVisualMilliseconds = new double[5];

    private readonly double[] _lastPlanetaryMilliseconds = new double[5];

    private readonly Dictionary<int, DisplayState> _displayStates = [];

    private int _displayLocal = 1;

    private readonly Dictionary<int, DistantTerrainState> _distantTerrain = [];

    private readonly List<Vector3> _gardenSpots = [];

    private readonly Simulation.PointOfInterest[][] _presentedMapTargets = new Simulation.PointOfInterest[5][];

    private readonly Dictionary<int, (Simulation World, int X, int Z, int Range, long Revision, SpaceBody Body, BrowserMapTerrain Terrain)> _mapTerrainCache = [];

    private readonly (bool Local, int Index)?[] _physicalMapGoals = new (bool Local, int Index)?[5];

    private readonly Dictionary<bool, PlanetaryVisualCapture> _planetaryCaptures = [];

    private readonly Dictionary<int, MenuState> _localMenus = [];

    private readonly Dictionary<int, Dictionary<long, long>> _localSentChunks = [];

    private readonly Dictionary<int, FrameInput> _queuedPhysicalInputs = [];

    private readonly BrowserUi[] _uiSnapshots = new BrowserUi[5];

    private readonly float[] _uiSnapshotTimes = new float[5];

    private readonly float[] _uiHeavyTimes = new float[5];

    private readonly int[] _uiSnapshotVersions = new int[5];

    private readonly int[] _uiSnapshotActors = new int[5];

    /// <summary>
    /// These hold the revisions of the current water maps and are written into the "revision" key.
    /// ViewWater overwrites both whenever it rebuilds the maps.
    /// </summary>
    private long _viewWaterLandRevision = long.MinValue;

    private long _viewWaterPartRevision = long.MinValue;
}
