/*
 * Runs one local browser game session on top of a Simulation held in _engine. Initialize, New and
 * PrepareNew create or reset the engine, and Tick, GetAssets and the preview methods call
 * RequireEngine and throw until one of them has run. Each Tick turns a BrowserInput into a
 * FrameInput, advances the engine in substeps inside WithBrowserDisplay, then applies storage
 * actions, backups and timing diagnostics before capturing a frame. Assets and item previews are
 * built lazily and cached in _assets and _itemPreviews, and ApplyCityTerrainFeatures validates a
 * JSON terrain recipe and answers with a JSON report.
 */
using System.Diagnostics;
using System.Numerics;
using ValteTor.Core;
using ValteTor.Game;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Validation and parse failures come back as a JSON report with ok false rather than as
    /// exceptions; only the exception types in the catch filter are turned into a report, and any
    /// other type propagates to the caller.
    /// </summary>
    public string ApplyCityTerrainFeatures(string json)
    {
        // A failed report has every flag false and all three counts zero, so callers can rely on
        // ok alone.
        static CityTerrainFeatureReport Fail(string message) =>
            new CityTerrainFeatureReport(false, false, false, message, 0, 0, 0);
        // Terrain recipes are refused when there is no engine yet or when the session is a shared
        // room.
        if (_engine is null || SharedRoom)
            return TerrainFeaturesJson(Fail("Bergen aanvullen kan alleen in je eigen lokale startstad."));
        // Both the character count and the UTF-8 byte count are capped at 16,384. The cheap length
        // test runs first, and the byte test catches non-ASCII text: 10,000 two-byte characters
        // pass the first test but make 20,000 bytes and are rejected.
        if (string.IsNullOrEmpty(json) || json.Length > 16_384
            || System.Text.Encoding.UTF8.GetByteCount(json) > 16_384)
            return TerrainFeaturesJson(Fail("Dit bergbestand is leeg of te groot."));
        CityTerrainFeatureReport report;
        try
        {
            // MaxDepth 5 bounds nesting; the expected shape (root object, features array, feature
            // object) needs three levels.
            using var document = System.Text.Json.JsonDocument.Parse(json,
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 5 });
            var root = document.RootElement;
            DressingKeys(root, new[] { "format", "key", "features" });
            // A wrong or missing format string throws FormatException, which the filter below
            // turns into the failure report.
            if (root.GetProperty("format").GetString() != "funcraft-terrain-features-v1") throw new FormatException();
            var features = new List<CityTerrainFeature>();
            foreach (var item in DressingArray(root, "features", 8).EnumerateArray())
            {
                DressingKeys(item, new[] { "id", "kind", "x", "z", "reach", "halfWidth", "rise", "yaw", "seed", "roughness" });
                // GetInt32 and GetDouble throw FormatException on a wrong value kind or an
                // out-of-range number, and GetString throws InvalidOperationException on a
                // non-string; both are caught below.
                features.Add(new CityTerrainFeature(
                    item.GetProperty("id").GetString()!,
                    item.GetProperty("kind").GetString()!,
                    item.GetProperty("x").GetInt32(),
                    item.GetProperty("z").GetInt32(),
                    item.GetProperty("reach").GetDouble(),
                    item.GetProperty("halfWidth").GetDouble(),
                    item.GetProperty("rise").GetDouble(),
                    item.GetProperty("yaw").GetDouble(),
                    item.GetProperty("seed").GetInt32(),
                    item.GetProperty("roughness").GetDouble()));
            }
            // The SHA-256 hex string is taken over the exact UTF-8 bytes of the input, so two
            // files that differ only in whitespace produce different hashes.
            report = _engine.ApplyCityTerrainFeatures(
                new CityTerrainFeatureRecipe(root.GetProperty("key").GetString()!, features.ToArray()),
                Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    System.Text.Encoding.UTF8.GetBytes(json))));
            // The browser UI is invalidated only when the engine reports a change, so a repeated
            // or no-op recipe costs no redraw.
            if (report.Changed) InvalidateBrowserUi();
        }
        catch (Exception ex) when (ex is System.Text.Json.JsonException or FormatException
            or InvalidOperationException or OverflowException or ArgumentException)
        {
            // Any caught failure replaces the whole report, including counts that were partly
            // gathered before the exception.
            report = Fail("Dit bergbestand bevat ongeldige of onbekende gegevens; niets is toegepast.");
        }
        return TerrainFeaturesJson(report);
    }

    /// <summary>
    /// Writes the seven report fields into one flat JSON object in a fixed order.
    /// </summary>
    private static string TerrainFeaturesJson(CityTerrainFeatureReport r)
    {
        using var s = new MemoryStream();
        using (var w = new System.Text.Json.Utf8JsonWriter(s))
        {
            w.WriteStartObject();
            w.WriteBoolean("ok", r.Ok);
            w.WriteBoolean("changed", r.Changed);
            w.WriteBoolean("alreadyApplied", r.AlreadyApplied);
            w.WriteString("message", r.Message);
            w.WriteNumber("features", r.Features);
            w.WriteNumber("regions", r.Regions);
            w.WriteNumber("protectedRegions", r.ProtectedRegions);
            w.WriteEndObject();
        }
        // The inner using block disposes and flushes the writer before the buffer is read.
        // GetBuffer avoids a copy, but the buffer can be longer than the written data, so only
        // s.Length bytes are decoded.
        return System.Text.Encoding.UTF8.GetString(s.GetBuffer(), 0, (int)s.Length);
    }

    internal long CapturedFrameCount { get; private set; }
    internal long LegacyRocketFrameCaptureCount { get; private set; }

    /// <summary>
    /// The null-forgiving operator does not throw, so this returns null before initialization
    /// despite its non-nullable type.
    /// </summary>
    public Simulation EngineForTests => _engine!;

    public bool Initialized => _engine is not null;

    public bool LastLoadSucceeded => _lastLoadSucceeded;

    /// <summary>
    /// When no engine exists, a fixed fallback message is returned instead of LastCraft.
    /// </summary>
    public string LastLoadMessage => _engine?.LastCraft ?? "Je bewaarde wereld kon niet veilig worden geopend.";

    public BrowserFrame Initialize(
        int seed,
        int height = 256,
        int viewRadius = 3,
        WorldEdition edition = WorldEdition.Classic,
        int partsLayoutVersion = 9)
    {
        // The engine is fully built before the first frame is captured for local player 1.
        InitializeCore(seed, height, viewRadius, edition, partsLayoutVersion);
        return CaptureForLocal(1);
    }

    private void InitializeCore(
        int seed,
        int height,
        int viewRadius,
        WorldEdition edition,
        int partsLayoutVersion = 9,
        CityLandscapeTemplate landscape = CityLandscapeTemplate.Flat)
    {
        // The steps are an iterator, so nothing runs until it is enumerated; this empty loop
        // drains every step synchronously.
        foreach (var _ in InitializeCoreSteps(seed, height, viewRadius, edition, partsLayoutVersion, landscape))
        {
        }
    }

    public BrowserFrame New(
        int seed,
        WorldEdition? edition = null,
        bool keepLayout = false)
    {
        PrepareNew(seed, edition, keepLayout);
        return CaptureForLocal(1);
    }

    public void PrepareNew(
        int seed,
        WorldEdition? edition = null,
        bool keepLayout = false,
        CityLandscapeTemplate? ownCity = null)
    {
        // Same pattern as InitializeCore: StartNew does its work only while being enumerated, so
        // the loop forces all of it to run now.
        foreach (var _ in StartNew(seed, edition, keepLayout, ownCity))
        {
        }
    }

    /// <summary>
    /// Resets a simulation to browser defaults: one local player, no crafted selection, a hotbar
    /// slot the browser can show, and every menu closed. The return value is always false.
    /// </summary>
    private static bool Configure(Simulation sim, bool clearStartupMessage = false)
    {
        sim.LocalPlayers = 1;
        sim.SelectedCraftedId = -1;
        if (!IsAvailableInBrowser(sim.HotbarIndex, sim.Edition))
            sim.HotbarIndex = FirstAvailable(sim.Edition);
        if (clearStartupMessage) sim.LastCraft = "";
        CloseMenus(sim);
        return false;
    }

    private static void CloseMenus(Simulation sim)
    {
        // Chat is closed through CloseChat first so its own closing logic runs; the chained
        // assignment then forces every menu flag, ChatOpen included, to false.
        if (sim.ChatOpen) sim.CloseChat();
        sim.WelcomeOpen = sim.HelpOpen = sim.SettingsOpen = sim.PauseOpen =
            sim.RecipesOpen = sim.CraftPickerOpen =
            sim.CollectionOpen = sim.StatsOpen = sim.QuestsOpen =
            sim.BestiaryOpen = sim.AchievementsOpen = sim.ChestOpen = sim.PhotoGalleryOpen = sim.BlockBookOpen =
            sim.CircuitSettingsOpen = sim.DiaryOpen = sim.ChatOpen = sim.AdventureBookOpen =
            sim.LanLobbyOpen = sim.CharacterEditorOpen = sim.GamesOpen = false;
    }

    private void RequireEngine()
    {
        if (_engine is null)
            throw new InvalidOperationException("Start eerst een FunCraft-wereld.");
    }

    /// <summary>
    /// NaN and infinities become 0; finite values are clamped symmetrically, so 3.2 with a limit of
    /// 0.75 gives 0.75 and -0.4 stays -0.4.
    /// </summary>
    private static float Bounded(float value, float limit = 1f)
        => float.IsFinite(value) ? Math.Clamp(value, -limit, limit) : 0f;

    private static float[] Point(Vector3 p) => new[] { p.X, p.Y, p.Z };

    /// <summary>
    /// Checks run in order: index range, whether the edition allows voxel prefabs, brick-edition
    /// availability, and finally whether the placeable is a device, structure or animal or places a
    /// block whose render kind is not Air.
    /// </summary>
    public static bool IsAvailableInBrowser(int index, WorldEdition edition = WorldEdition.Classic)
    {
        if (index < 0 || index >= PlaceableRegistry.All.Count) return false;
        if (!GameEditionRules.For(edition).AllowVoxelPrefabs) return false;
        if (!BrickEditionPlaceables.AvailableInEdition(index, edition)) return false;
        var it = PlaceableRegistry.All[index];
        return it.IsDevice || it.IsStructure || it.IsAnimal ||
            BlockRegistry.Get(it.Block).Render != RenderKind.Air;
    }
    private bool Available(int index) => IsAvailableInBrowser(index, _engine!.Edition);
    /// <summary>
    /// When no index qualifies this returns 0, which may itself be unavailable.
    /// </summary>
    private static int FirstAvailable(WorldEdition edition = WorldEdition.Classic)
    {
        for (int i = 0; i < PlaceableRegistry.All.Count; i++) if (IsAvailableInBrowser(i, edition)) return i;
        return 0;
    }

    /// <summary>
    /// Moves |steps| available positions in the sign's direction; zero steps returns current
    /// unchanged. Each step tries at most count candidates, so a list with nothing available ends
    /// the step without looping forever and keeps the previous result.
    /// </summary>
    private int StepAvailable(int current, int steps, bool category)
    {
        int result = current, direction = Math.Sign(steps);
        int count = category ? PlaceableRegistry.HotbarCategoryNames.Length : PlaceableRegistry.All.Count;
        for (int step = 0; step < Math.Abs(steps); step++)
        {
            int candidate = result;
            for (int tried = 0; tried < count; tried++)
            {
                candidate = category ? PlaceableRegistry.StepHotbarCategory(candidate, direction)
                    : PlaceableRegistry.StepWithinHotbarCategory(candidate, direction);
                // In brick editions a category step lands on the first hotbar item the engine
                // offers for that category, and the next try steps from that item.
                if (category && WorldEditions.UsesBrickParts(_engine!.Edition))
                {
                    var parts = _engine.AvailableHotbarItems(PlaceableRegistry.HotbarCategoryOf(candidate));
                    if (parts.Count > 0) candidate = parts[0];
                }
                if (Available(candidate)) { result = candidate; break; }
            }
        }
        return result;
    }

    /// <summary>
    /// Available items get an empty hint. Unavailable ones get the desktop-only message when the
    /// brick edition lists them, and otherwise the fixed-in-world message.
    /// </summary>
    private static string AvailabilityHint(int index, bool available, WorldEdition edition)
        => available ? "" : BrickEditionPlaceables.AvailableInEdition(index, edition)
            ? "Dit apparaat is beschikbaar in de desktopgame; de browser heeft hiervoor nog geen weergave."
            : "Deze speelplek staat vast in de wereld: ga erheen om te spelen. Een kopie neerzetten kan niet.";

    public BrowserFrame Tick(BrowserInput input)
    {
        RequireEngine();
        // A null input is treated as an empty BrowserInput, so the code below never checks for
        // null.
        input ??= new BrowserInput();
        long startedAt = Stopwatch.GetTimestamp();
        World world = _engine!.World;
        double loadStart = world.TotalColumnLoadMilliseconds;
        var streamDiagnostics = BeginStreamDiagnostics();
        float elapsed = BoundedElapsed(input.DeltaSeconds);
        _uiClock += elapsed;
        _paused = input.Paused;
        ApplyActions(input.Actions, local: 1);
        if (input.CloseMenu)
        {
            CloseMenus(_engine);
            _browserMenu = "";
        }
        // The hotbar is corrected before hotbarBefore is recorded, so the restore after the update
        // always returns to a slot that was valid at the start of the frame.
        if (!Available(_engine.HotbarIndex))
            _engine.HotbarIndex = FirstAvailable(_engine.Edition);
        int hotbarBefore = _engine.HotbarIndex;

        // With an overlay open or the game paused, none of the movement, look or build fields are
        // copied, and the frame keeps only HotbarSet = -1.
        bool overlay = _paused || _engine.AnyOverlayOpen;
        float substepSeconds;
        FrameInput frame = new() { HotbarSet = -1 };
        if (!overlay)
        {
            frame.MoveF = Bounded(input.MoveF, 1.0f);
            frame.MoveS = Bounded(input.MoveS, 1.0f);
            frame.Throttle = Bounded(input.Throttle, 1.0f);
            frame.LookYaw = Bounded(input.LookYaw, .75f);
            frame.LookPitch = Bounded(input.LookPitch, .75f);
            frame.Jump = input.Jump; frame.Crouch = input.Crouch; frame.Sprint = input.Sprint;
            frame.ToggleFly = input.ToggleFly; frame.Break = input.Break;
            // Placing is allowed with no explicit hotbar index (negative) or with one the browser
            // can show.
            frame.Place = input.Place && (input.HotbarIndex < 0 || Available(input.HotbarIndex));
            // Pick is dropped whenever Place or Break is pressed in the same frame.
            frame.Pick = input.Pick && !input.Place && !input.Break;
            frame.BuildUndo = input.Undo;
            frame.MountToggle = input.Mount;
            ApplyExtraInput(ref frame, input);
            ApplyBuildingSelectionInput(ref frame, input, hotbarBefore);
            // While the city is engaged, all player input gathered above is thrown away and
            // replaced by an empty frame.
            if (_engine.CityEngaged) frame = new FrameInput { HotbarSet = -1 };
        }
        ApplyCityInput(input, elapsed);
        MergeQueuedBrowserPhysicalInput(local: 1, ref frame, !overlay);

        int steps = SimulationSteps(elapsed);
        // The elapsed time is split evenly: 0.05 s over 3 steps gives substeps of about 0.0167 s.
        substepSeconds = elapsed / steps;
        // A non-positive elapsed time gives 0 directly; otherwise the policy decides the delta and
        // may also return 0 while an overlay pauses interaction.
        float normal = elapsed <= 0f
            ? 0f
            : GameFramePolicy.SimulationDelta(substepSeconds, localInteractionPaused: overlay, lanActive: false);
        float advanced = 0f;
        PrepareBrowserWorldUse(ref frame, local: 1);
        WithBrowserDisplay(local: 1, () =>
        {
            // With a zero delta the engine still gets one Update, so input and menus are processed
            // even while time stands still.
            int runSteps = normal > 0f ? steps : 1;
            World displayWorld = _engine!.World;
            try
            {
                for (int step = 0; step < runSteps; step++)
                {
                    // An overlay that opens during the loop stops time for the remaining substeps,
                    // and the check below then ends the loop.
                    float frameDelta = _engine!.AnyOverlayOpen ? 0f : normal;
                    displayWorld = _engine!.World;
                    // Ride-car publishing is deferred on every substep except the last, so cars
                    // are published once per Tick.
                    displayWorld.DeferRideCarPublish = step < runSteps - 1;
                    _engine!.Update(frame, frameDelta);
                    advanced += frameDelta;
                    // If Update replaced the world, the old world's deferred ride cars are flushed
                    // at once so they are not left pending on a world no longer in use.
                    if (!ReferenceEquals(displayWorld, _engine!.World))
                    {
                        displayWorld.DeferRideCarPublish = false;
                        displayWorld.FlushDeferredRideCars();
                    }
                    frame = ContinuingInput(in frame);
                    if (_engine!.AnyOverlayOpen) break;
                }
            }
            finally
            {
                // The finally block clears deferral on the last world seen even if Update throws,
                // so no world is left deferring.
                displayWorld.DeferRideCarPublish = false;
                displayWorld.FlushDeferredRideCars();
            }
            return true;
        });
        // A hotbar slot the simulation moved to but the browser cannot show is put back to the
        // value from the start of the frame.
        if (!Available(_engine!.HotbarIndex)) _engine.HotbarIndex = hotbarBefore;
        // Storage buttons are ignored while the browser reports the game as paused.
        if (!_paused) ApplyStorageAction(input);
        // When the simulation did not advance, only the open fruit storage or bakery moves
        // forward, by the policy's menu delta.
        if (normal == 0f)
        {
            float bakeryOnlyDelta = GameFramePolicy.BakeryMenuDelta(
                elapsed,
                focused: true,
                explicitPause: _paused,
                fruitStorageOpen: _engine.FruitStorageOpen,
                lanActive: false);
            _engine.AdvancePausedFruitStorage(bakeryOnlyDelta);
        }
        // Backups advance by simulated time actually applied, not by wall time, so paused frames
        // add nothing.
        AdvanceBrowserBackups(advanced);
        ApplyFigureKey(input, 1);

        _lastAdvanceMilliseconds = ElapsedMilliseconds(startedAt);
        // The load counter belongs to the world captured at the start of Tick, and Math.Max keeps
        // the figure from going negative.
        _lastAdvanceLoadMilliseconds = Math.Max(0d, world.TotalColumnLoadMilliseconds - loadStart);
        FinishStreamDiagnostics(streamDiagnostics);
        return CaptureForLocal(1);
    }

    /// <summary>
    /// Nothing happens during arcade or board games. Eating fruit works with storage closed, while
    /// every other action needs the fruit storage open, and the single-item actions also need a
    /// valid fruit id.
    /// </summary>
    private void ApplyStorageAction(BrowserInput input, int local = 1)
    {
        if (_engine!.ArcadeActive || _engine.BoardGameActive) return;
        if (input.StorageAction == BrowserStorageAction.None) return;
        if (input.StorageAction == BrowserStorageAction.EatFruit)
        {
            if (FruitLogistics.IsFruit(input.ItemId)) _engine.TryEatFruit(input.ItemId, local);
            return;
        }
        if (!_engine.FruitStorageOpen) return;
        switch (input.StorageAction)
        {
            case BrowserStorageAction.DepositAll:
                _engine.ChestDepositAll();
                break;
            case BrowserStorageAction.WithdrawAll:
                _engine.ChestWithdrawAll();
                break;
            case BrowserStorageAction.DepositOne when FruitLogistics.IsFruit(input.ItemId):
                _engine.ChestDepositOne(input.ItemId);
                break;
            case BrowserStorageAction.WithdrawOne when FruitLogistics.IsFruit(input.ItemId):
                _engine.ChestWithdrawOne(input.ItemId);
                break;
            case BrowserStorageAction.Bake:
                _engine.TryStartFruitBake(_engine.ChestPos.X, _engine.ChestPos.Y, _engine.ChestPos.Z, local);
                break;
            case BrowserStorageAction.DeliverTrain:
                _engine.TryDeliverTrainFruit(_engine.ChestPos.X, _engine.ChestPos.Y, _engine.ChestPos.Z, local);
                break;
            case BrowserStorageAction.TakeCake:
                _engine.TryTakeCakeFromOpenBakery();
                break;
        }
    }

    /// <summary>
    /// The first call builds the catalogue and stores it in _assets; later calls return that same
    /// object.
    /// </summary>
    public BrowserAssets GetAssets()
    {
        RequireEngine();
        if (_assets is not null) return _assets;
        // UVs are read for a fixed 250 tile indices, each tile keeping its index.
        var tiles = new BrowserTile[250];
        for (int i = 0; i < tiles.Length; i++)
        {
            _atlas.GetUV((Tile)i, out float u0, out float v0, out float u1, out float v1);
            tiles[i] = new BrowserTile(i, new[] { u0, v0, u1, v1 });
        }
        // One catalogue entry is built per registry placeable, with its category, kind,
        // availability and a description chosen by edition and availability.
        var items = new BrowserCatalogueItem[PlaceableRegistry.All.Count];
        for (int i = 0; i < items.Length; i++)
        {
            var item = PlaceableRegistry.All[i];
            int category = PlaceableRegistry.HotbarCategoryOf(i);
            bool usable = Available(i);
            items[i] = new BrowserCatalogueItem(
                i,
                _engine!.EditionPlaceableName(item),
                category,
                PlaceableRegistry.HotbarCategoryNames[category],
                Kind(item),
                (int)item.Block,
                (int)item.Icon,
                item.AnimalModel?.Name ?? "",
                usable,
                WorldEditions.UsesBrickParts(_engine.Edition)
                    ? (usable ? BrickEditionPlaceables.Description(item)
                        : "Beschikbaar in de gewone wereldeditie.")
                    : AvailabilityHint(i, usable, _engine.Edition));
        }
        var models = new Dictionary<string, BrowserModel>(StringComparer.Ordinal);
        // Models are gathered from creatures, props, world figures and live entities; when a name
        // repeats, the first model wins, and ordinary animals are skipped if the edition disallows
        // them.
        foreach (var model in Models.Creatures.Concat(Models.Props).Concat(Models.WorldFigures)
                     .Concat(_engine!.Entities.Select(entity => entity.Model)))
        {
            if (_engine!.EditionRules.AllowOrdinaryAnimals || !GameEditionRules.IsOrdinaryAnimal(model))
            {
                if (models.ContainsKey(model.Name)) continue;
                var boxes = model.Boxes.Select(box => new BrowserModelBox(
                    Point(box.Min), Point(box.Max), (int)box.Tile, box.Leg, box.Primary,
                    (int)box.Motion, Point(box.MotionPivot), (int)box.Joint, Point(box.JointPivot))).ToArray();
                models.Add(model.Name, new BrowserModel(model.Name, model.Animated, (int)model.Behavior, boxes));
            }
        }
        // Brick parts are sent only for brick editions, otherwise an empty array; category names
        // are cloned so callers cannot change the registry's array.
        _assets = new BrowserAssets(_atlas.Width, _atlas.Height, _atlas.Pixels, tiles, items,
            models.Values.ToArray(), (string[])PlaceableRegistry.HotbarCategoryNames.Clone())
        { Visuals = BrowserVisualAssets.Create(_atlas),
            Edition = WorldEditions.Name(_engine!.Edition),
            BrickParts = WorldEditions.UsesBrickParts(_engine!.Edition)
            ? BrickPartCatalog.Parts.Select(p => new BrowserBrickPart(
                p.PartId, p.DesignId, p.Name, p.StudX, p.StudZ, p.HeightPlates,
                p.AllowedColours.Select(c => c.LegoColourId).ToArray(), p.Source.Url)
            { Shape = p.Shape.ToString(),
              GroupId = BrickPartCatalog.BuildGroupForPart(p.PartId).Id,
              GroupName = BrickPartCatalog.BuildGroupForPart(p.PartId).Name,
              BodyHeightWorld = p.BodyHeightWorld,
              TopStudCount = p.TopStudCount,
              ColourOptions = p.AllowedColours
              .Select(c => BrickPartCatalog.GetColour(c.LegoColourId))
              .Select(c => new BrowserBrickColour(c.LegoColourId, c.Name, c.RgbHex)).ToArray() }).ToArray()
            : Array.Empty<BrowserBrickPart>(),
            PartPrefabs = CapturePartPrefabAssets(),
            TownSets = CaptureTownSetAssets() };
        return _assets;
    }

    /// <summary>
    /// When several flags are set, precedence is animal, then structure, then device, with block as
    /// the fallback.
    /// </summary>
    private static string Kind(Placeable item)
        => item.IsAnimal ? "animal" : item.IsStructure ? "structure" : item.IsDevice ? "device" : "block";

    /// <summary>
    /// A carried block between 1 and 250 that is a cake replaces the catalogue index. Its cache key
    /// is negative (block 5 gives -6), so it cannot collide with index keys of 0 and above.
    /// </summary>
    public BrowserItemPreview GetItemPreview(int index, int carriedCakeBlock = 0)
    {
        RequireEngine();
        // Preview the carried cake block rather than the catalogue entry.
        bool carriedCake = carriedCakeBlock > 0 && carriedCakeBlock < 251
            && CakeEating.IsCake((BlockType)carriedCakeBlock);
        if (!carriedCake && (index < 0 || index >= PlaceableRegistry.All.Count)) throw new ArgumentOutOfRangeException(nameof(index));
        int cacheKey = carriedCake ? -carriedCakeBlock - 1 : index;
        if (_itemPreviews.TryGetValue(cacheKey, out var cached)) return cached;
        var item = carriedCake ? new Placeable((BlockType)carriedCakeBlock) : PlaceableRegistry.All[index];
        var mesh = ItemPreviewMesh.Build(item, _atlas);
        string kind = CakeEating.IsCake(item.Block) ? "cake"
            : ItemPreviewMesh.IsBuildPlan(item) ? "plan" : Kind(item);
        var preview = new BrowserItemPreview(
            item.Name, kind, item.AnimalModel?.Name ?? "", (int)item.Icon,
            Flatten(mesh.Opaque), mesh.OpaqueIdx.ToArray(), Flatten(mesh.Blend), mesh.BlendIdx.ToArray());
        // The cache holds at most 64 previews; when full, it drops whichever key the dictionary
        // enumerates first.
        if (_itemPreviews.Count >= 64) _itemPreviews.Remove(_itemPreviews.Keys.First());
        _itemPreviews.Add(cacheKey, preview);
        return preview;
    }

    public BrowserItemPreview GetCraftedItemPreview(int craftId)
    {
        RequireEngine();
        var block = Simulation.CraftedPlaceBlock(craftId);
        if (block is null) throw new ArgumentOutOfRangeException(nameof(craftId), "Dit recept heeft geen plaatsbaar model.");
        // Crafted previews use keys of -10000 and below (craftId 3 gives -10003), keeping them
        // apart from cake keys, which run from -2 to -251.
        int cacheKey = -craftId - 10000;
        if (_itemPreviews.TryGetValue(cacheKey, out var cached)) return cached;

        var item = new Placeable(block.Value);
        var mesh = ItemPreviewMesh.Build(item, _atlas);
        // Cake blocks and build plans keep their own kinds; anything else is reported as crafted.
        string kind = CakeEating.IsCake(block.Value) ? "cake"
            : ItemPreviewMesh.IsBuildPlan(item) ? "plan" : "crafted";
        var preview = new BrowserItemPreview(
            RecipeBook.NameOf(craftId), kind, "", (int)RecipeBook.IconOf(craftId),
            Flatten(mesh.Opaque), mesh.OpaqueIdx.ToArray(), Flatten(mesh.Blend), mesh.BlendIdx.ToArray());
        if (_itemPreviews.Count >= 64) _itemPreviews.Remove(_itemPreviews.Keys.First());
        _itemPreviews.Add(cacheKey, preview);
        return preview;
    }

    /// <summary>
    /// Returns the loaded chunks within a square radius of the player, nearest first. Chunk
    /// coordinates come from floor then a 4-bit shift, so x = -0.5 floors to -1 and maps to chunk
    /// -1, not 0.
    /// </summary>
    private List<Chunk> Interest()
    {
        int cx = (int)MathF.Floor(_engine!.Player.Position.X) >> 4;
        int cz = (int)MathF.Floor(_engine.Player.Position.Z) >> 4;
        int radius = BrowserInterestRadius();
        // Offsets are cached per radius and sorted by squared distance, then z, then x, giving a
        // stable order; radius 3 yields 49 offsets.
        var offsets = InterestOffsets.GetOrAdd(radius, static r =>
            Enumerable.Range(-r, r * 2 + 1).SelectMany(z => Enumerable.Range(-r, r * 2 + 1).Select(x => (X: x, Z: z)))
            .OrderBy(p => p.X * p.X + p.Z * p.Z).ThenBy(p => p.Z).ThenBy(p => p.X).ToArray());
        var result = new List<Chunk>(offsets.Length);
        foreach (var (dx, dz) in offsets)
        {
            var c = _engine.World.ChunkAt(cx + dx, cz + dz);
            // Chunks that are not loaded are skipped, so the list can be shorter than the offset
            // count.
            if (c is not null) result.Add(c);
        }
        return result;
    }

    private string[] CaptureChunkKeys()
        => _engine!.Planetary is null ? FormatChunkKeys(Interest()) : Array.Empty<string>();
}
