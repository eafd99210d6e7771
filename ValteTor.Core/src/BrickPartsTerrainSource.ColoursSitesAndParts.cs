/*
 * Computes the top-surface colour of world columns, merges generated scenery with stored site
 * parts for each chunk, recolours parts that are bound to world blocks, and rebuilds the whole
 * site index when the attraction sites change. ConfigureSteps clears every per-configuration
 * table, registers compact pads and site platforms by chunk, and runs the builders. The builders
 * place parts through Part and Add, which file them into _sites by chunk and record block bindings
 * as chunk-local indices in _localBindings. AddChunkExtras later turns those indices into
 * generated ids in _bindings, which Resolve and TryBinding read. Configuration must therefore be
 * fully enumerated before chunk extras are requested.
 */
using ValteTor.Core;
using System.Collections.Concurrent;
using System.Numerics;
using System.Security.Cryptography;

namespace ValteTor.Core;

/// Terrain and a reproducible anchored LEGO-parts city from public catalogues.
public sealed partial class BrickPartsTerrainSource
{
    /// <summary>
    /// The own city decides the colour only for Earth columns. From layout 9, a nonzero Toy Story
    /// landscape colour wins next. Everything else goes to the detailed overload, with canyon
    /// detection from layout 8 and detailed Earth shading from layout 9.
    /// </summary>
    public int TopColour(int wx, int wz)
    {
        if (_ownCity != null && _world.SpaceBodyAt(wx, wz) == SpaceBody.Earth)
            return CityGrounds.TopColour(_ownCity.Cell(wx, wz).Ground);
        if (_world.PartsLayoutVersion >= 9)
        {
            int colour = BrickRealTownPlan.ToyStoryLandscapeColour(wx - BrickRealTownPlan.OriginX, wz - BrickRealTownPlan.OriginZ);
            // A zero landscape colour means this column has no landscape colour, so the column
            // falls through to the general terrain rules.
            if (colour != 0) return LayoutColour(BrickPartCatalog.GetPart("3031"), colour);
        }
        bool realRivera = _world.PartsLayoutVersion >= 8 && BrickCompactCityPlan.IsCanyon(wx, wz);
        // Canyon columns are kept out of detailed shading; they still get colour 5 from the base
        // rule below.
        bool detailEarth = _world.PartsLayoutVersion >= 9 && _world.SpaceBodyAt(wx, wz) == SpaceBody.Earth && !realRivera;
        return TopColour(wx, wz, realRivera, detailEarth);
    }
    // Coordinate exports use the published real-region Top layer, unlike entity ground probing.
    int TopColour(int wx, int wz, bool canyon, bool detailEarth, bool legacy = false, int? knownGround = null)
    {
        // Canyon venue columns always return 5 before any other rule, except in legacy replays.
        if (!legacy && CanyonVenueColumn(wx, wz)) return 5;
        // The jungle override is skipped when a ground height is supplied, so callers that probe a
        // known ground see plain terrain.
        if (!legacy && knownGround == null && JungleTopColour(wx, wz, null) is var jungle && jungle != 0) return jungle;
        // p is the ground height: the supplied value, or else the published legacy surface or the
        // current surface.
        int p = knownGround ?? (legacy ? LegacySurfaceBlock(wx, wz) : SurfaceBlock(wx, wz));
        // When knownGround is given, water is inferred from height alone. For example, 33 counts
        // as water and gives 5, while 40 gives 28. Moon and Mars ignore water and the canyon flag.
        int colour = _world.SpaceBodyAt(wx, wz) switch
        {
            SpaceBody.Moon => 1,
            SpaceBody.Mars => Apple,
            _ => (knownGround is null ? (legacy ? PublishedHasWater(wx, wz) : HasWater(wx, wz)) : p < 34) || canyon
                ? 5 : 28,
        };
        // The first cascade below only replaces the plain 28 green. The later override calls run
        // unconditionally in sequence, so the last one that returns a value wins.
        if (detailEarth)
        {
            // Relief is the height above 40. The thresholds are tested in order: snow, then rock,
            // then 24 for bark. For example, p = 64 gives relief 24, which is Bark unless one of
            // the higher thresholds also matches.
            int relief = p - 40;
            if (colour == 28)
                colour = LayoutColour(BrickPartCatalog.GetPart("3031"),
                    relief >= SnowRelief ? 1 : relief >= RockRelief ? 194 : relief >= 24 ? Bark : 28);
            // Both town and country beaches turn any remaining green to 5.
            if (colour == 28 && (BrickRealTownPlan.BeachAtWorld(wx, wz) || BrickRealTownPlan.CountryBeachAtWorld(wx, wz))) colour = 5;
            // Paved cells take precedence over park paths, footpaths and region colours because of
            // this if/else chain.
            if (colour == 28 && BrickRealTownPlan.PavedAtWorld(wx, wz))
                colour = LayoutColour(BrickPartCatalog.GetPart("3031"), 194);
            else if (colour == 28 && BrickRealTownPlan.ParkPathAtWorld(wx, wz)) colour = 5;
            else
            {
                // FootpathAtWorld returns 0 when there is no footpath.
                if (colour == 28 && BrickRealTownPlan.FootpathAtWorld(wx, wz) is var footpath && footpath != 0)
                {
                    colour = LayoutColour(BrickPartCatalog.GetPart("3031"), footpath);
                }
                else if (colour == 28)
                {
                    // Demo and published-V7/3.0.22 replays stop at the stable 1.0 region surface.
                    int region = legacy || knownGround != null ? BrickRealTownPlan.PublishedV7RegionColourAtWorld(wx, wz) : BrickRealTownPlan.RegionColourAtWorld(wx, wz);
                    // A region value of 0 leaves the plain green in place.
                    if (region != 0) colour = LayoutColour(BrickPartCatalog.GetPart("3031"), region);
                }
            }
            // An Apple result is kept as-is, while every other canyon colour is resolved through
            // the 3031 tile palette.
            if (GrandCanyonColour(wx, wz, p) is { } canyonColour) colour = canyonColour == Apple ? Apple : LayoutColour(BrickPartCatalog.GetPart("3031"), canyonColour);
            // Each of the following overrides replaces whatever came before it, so their order
            // sets priority, with StrandColour having the final say.
            if (NewAreasColour(wx, wz, p) is { } newSetRegion)
                colour = LayoutColour(BrickPartCatalog.GetPart("3031"), newSetRegion);
            if (PetraColour(wx, wz, p) is { } petraSurface)
                colour = LayoutColour(BrickPartCatalog.GetPart("3031"), petraSurface);
            if (IndyColour(wx, wz, p) is { } indySurface)
                colour = LayoutColour(BrickPartCatalog.GetPart("3031"), indySurface);
            if (ConnectionsColour(wx, wz, p) is { } local) colour = LayoutColour(BrickPartCatalog.GetPart("3031"), local);
            // Toverwereld colours use plan-local coordinates shifted by one in both axes, and 0
            // means no colour.
            if (BrickRealTownPlan.RegionAtWorld(wx, wz) == BrickRealTownPlan.ToverwereldRegion &&
                BrickRealTownPlan.ToverwereldColour(wx - BrickRealTownPlan.OriginX + 1, wz - BrickRealTownPlan.OriginZ + 1, p)
                    is var fareast && fareast != 0) colour = LayoutColour(BrickPartCatalog.GetPart("3031"), fareast);
            if (NinjagoColour(wx, wz, p) is { } ninja) colour = LayoutColour(BrickPartCatalog.GetPart("3031"), ninja);
            if (WinterColour(wx, wz, p) is { } frost) colour = LayoutColour(BrickPartCatalog.GetPart("3031"), frost);
            if (StrandColour(wx, wz, p) is { } strand) colour = LayoutColour(BrickPartCatalog.GetPart("3031"), strand);
        }
        return colour;
    }
    /// <summary>
    /// Appends generated scenery and then the stored site parts for one chunk to result. It returns
    /// the index where the greenery block starts, so country trees added first fall before that
    /// index.
    /// </summary>
    int AddChunkExtras(List<BrickPartPlacement> result, int chunkX, int chunkZ, int ox, int oz)
    {
        // Country trees only go into chunks that hold no site parts.
        if (_world.PartsLayoutVersion >= 9 && !_sites.ContainsKey((chunkX, chunkZ)))
            AddCountryTrees(result, chunkX, chunkZ);
        int generatedStart = result.Count;
        // Deterministic wallpaper tree: a regenerated world needs no changed blocks on disk.
        if (_world.PartsLayoutVersion >= 9)
            AddTownGreenery(result, chunkX, chunkZ);
        else if (!_sites.ContainsKey((chunkX, chunkZ)))
        {
            // Before layout 9, a single tree is derived purely from the seeded chunk hash. A
            // regenerated world therefore reproduces the same tree.
            uint h = Hash(chunkX, chunkZ);
            // The anchor stud lies 4 to 23 studs into the chunk along each axis, because each
            // modulo gives 0 to 19. Halving the stud gives the world column.
            int ax = ox + 4 + (int)(h % 20), az = oz + 4 + (int)((h >> 6) % 20);
            int cx = ax / 2, cz = az / 2;
            bool inCity = CityArchitecture ?
                CityContainsWorld(cx, cz) :
                Math.Abs(cx - Centre) < 24 && Math.Abs(cz - Centre) < 28;
            // Testing (h & 3) != 0 drops about one chunk in four. Trees are also skipped in the
            // city, off Earth, and on water.
            if (!inCity && _world.SpaceBodyAt(cx, cz) == SpaceBody.Earth && !PublishedHasWater(cx, cz) && (h & 3) != 0)
            {
                // The top is in plate units, five per block above the surface. A surface of 40
                // gives (40 + 1) × 5 = 205.
                int top = (PublishedSurfaceBlock(cx, cz) + 1) * 5;
                // Five trunk pieces are stacked 3 plates apart. Branch pairs sit at top+12 and
                // top+15, and the 4032a cap sits at top+18.
                for (int trunk = 0; trunk < 5; trunk++) result.Add(new(0, "3062b", Bark, ax, top + trunk * 3, az));
                for (int branch = 0; branch < 4; branch++) result.Add(new(0, branch % 2 == 0 ? "2417" : "2423", 28,
                    ax - 2 + (branch == 1 ? 1 : 0), top + 12 + (branch % 2) * 3, az - 2, branch, 0));
                result.Add(new(0, "4032a", 28, ax - 1, top + 18, az - 1));
            }
        }
        if (_world.PartsLayoutVersion >= 9) AddGardenDressing(result, chunkX, chunkZ);
        // Stored site parts begin at publishedStart, so every generated id for a bound part is
        // offset by this position in the combined list.
        int publishedStart = result.Count;
        if (_sites.TryGetValue((chunkX, chunkZ), out var extras))
        {
            _skylineGeneratedStarts[(chunkX, chunkZ)] = publishedStart;
            result.AddRange(extras);
        }
        RegisterCityLightChunk(chunkX, chunkZ, publishedStart);
        // A local binding index counts from the start of the stored site list. Adding
        // publishedStart gives the part's slot in the combined chunk list, which is what
        // GeneratedId encodes.
        if (_localBindings.TryGetValue((chunkX, chunkZ), out var locals))
            foreach (var b in locals)
                _bindings[BrickPartWorld.GeneratedId(chunkX, chunkZ, publishedStart + b.Item1)] =
                    (b.Item2, b.Item3, b.Item4, b.Item5);
        return generatedStart;
    }
    /// <summary>
    /// Mixes the seed with the coordinates through two multiplications and two xor-shifts, so
    /// nearby chunks get unrelated values. The same seed and coordinates always give the same
    /// result.
    /// </summary>
    uint Hash(int x, int z)
    {
        // Operator precedence makes each multiplication happen before the xor.
        int h = (_seed ^ x * 73856093 ^ z * 19349663);
        // The unchecked block lets the multiplication wrap instead of throwing on overflow.
        unchecked { h = (h ^ (int)((uint)h >> 13)) * 1274126177; h ^= (int)((uint)h >> 16); }
        return (uint)h;
    }

    /// <summary>
    /// Returns null for retired slots and for bound parts whose block is gone. Unbound parts pass
    /// through the Toy Story presentation hooks. Bound parts are recoloured from the block
    /// currently in the world.
    /// </summary>
    public BrickPartPlacement? Resolve(BrickPartPlacement part)
    {
        if (IsRetiredArcadeGreenery(part))
            return null;
        if (IsRetiredNewDistrictSlot(part.Id) || IsRetiredDisneyHistorySlot(part.Id) || IsRetiredPublishedFireFountain(part.Id) || IsRetiredAuthoredFigureGroundSlot(part.Id) || IsRetiredJungleSlot(part.Id))
            return null;

        if (!_bindings.TryGetValue(part.Id, out var bind)) return ToyStorySurfacePresentation(ToyStoryHillsidePresentation(part));
        // If the world does not know the block, the original block type from the binding is used.
        BlockType now = _world.TryGetKnownBlock(bind.X, bind.Y, bind.Z, out var actual) ? actual : bind.Original;
        // Air or an open door hides the part entirely.
        if (now == BlockType.Air || now == BlockType.DeurOpen) return null;
        // A cake that appears where the binding expected air also hides the part.
        if (bind.Original == BlockType.Air && CakeEating.IsCake(now)) return null;
        int colour;
        if (bind.Original == BlockType.Knop && now is BlockType.TallGrass or BlockType.Leaves)
        {
            // Authored grass bunches and tree canopies replace the LEGO tile's green top only.
            colour = LayoutColour(part.Definition,
                now == BlockType.Knop ? 24 : 28);
            return part with { Colour = colour };
        }
        // All other bound parts take the top tile colour of the current block, mapped through the
        // layout palette.
        colour = LayoutColour(part.Definition, BrickPalette.ColourForTile(BlockRegistry.Get(now).Top));
        return part with { Colour = colour };
    }

    public bool TryBinding(long id, out int x, out int y, out int z, out BlockType original)
    {
        // When no binding exists, the outputs are zeroed and the original is set to Air.
        if (_bindings.TryGetValue(id, out var bind)) { x = bind.X; y = bind.Y; z = bind.Z; original = bind.Original; return true; }
        x = y = z = 0; original = BlockType.Air; return false;
    }

    public bool IsConfiguredFor(IReadOnlyList<WorldAttractionSite> sites)
    {
        // The check compares the ordinal-sorted sites element by element against the stored array,
        // and also requires the same ReferenceScenes flag as the last configuration.
        return _configuredSites is { } configured && _configuredReferenceScenes == ReferenceScenes &&
            sites.OrderBy(s => s.Id, StringComparer.Ordinal).SequenceEqual(configured);
    }

    public void Configure(IReadOnlyList<WorldAttractionSite> sites)
    {
        // ConfigureSteps is a lazy iterator, so nothing is built until it is enumerated. Draining
        // it here runs every phase synchronously.
        foreach (string step in ConfigureSteps(sites)) { }
    }

    // A cold publish attaches every source region at startup; split the work at phase boundaries so
    // MainWindow can still fill its real loading bar instead of dark, frozen wallpaper.
    public IEnumerable<string> ConfigureSteps(IReadOnlyList<WorldAttractionSite> sites)
    {
        // Sorting by ordinal id makes the build order, and therefore slot indices, independent of
        // the order the sites arrive in.
        _configuredSites = sites.OrderBy(s => s.Id, StringComparer.Ordinal).ToArray();
        _configuredReferenceScenes = ReferenceScenes;
        // A world with ReferenceScenes enabled may build much of the same scenery as a
        // localized build, but it is a different generation source.  A localized checkpoint
        // must never survive into that reference derivation.
        InvalidateSkylineIndex();
        // Every chunk, binding and retirement table is emptied, so nothing from a previous
        // configuration leaks into the new slot numbering.
        _sites.Clear();
        _localBindings.Clear();
        _bindings.Clear();
        _floorSlots.Clear();
        _platforms.Clear();
        _compactPads.Clear();
        _allPlatforms.Clear();
        _platformCells = null;
        _arcadeGreenerySlots.Clear();
        _newDistrictRetired.Clear();
        _disneyHistoryRetired.Clear();
        _jungleRetired.Clear();
        ResetFireFountainCorrection();
        ResetCityLighting();
        // From layout 8, every compact-plan building's bounds are filed under each chunk their
        // stud rectangle overlaps.
        if (_world.PartsLayoutVersion >= 8)
            // Registered before attraction sites, but applied over the temporary world terrain after sites.
            foreach (var b in BrickCompactCityPlan.QualityBuildings.Select(p => p.RelativeBounds)
                .Concat(BrickCompactCityPlan.SpectacleBuildings.Select(p => p.RelativeBounds))
                .Concat(BrickCompactCityPlan.IconicSets.Select(p => p.RelativeBounds))
                .Concat(BrickCompactCityPlan.RecentSets.Select(p => p.RelativeBounds))
                .Concat(BrickCompactCityPlan.Towers.Select(p => p.RelativeBounds)))
            {
                // The bounds are relative to Centre in columns. Doubling converts columns to studs
                // before taking the chunk.
                int minX = BrickPartWorld.ChunkOfStud((Centre + b.MinX) * 2), maxX = BrickPartWorld.ChunkOfStud((Centre + b.MaxX) * 2);
                int minZ = BrickPartWorld.ChunkOfStud((Centre + b.MinZ) * 2), maxZ = BrickPartWorld.ChunkOfStud((Centre + b.MaxZ) * 2);
                for (int cx = minX; cx <= maxX; cx++) for (int cz = minZ; cz <= maxZ; cz++)
                {
                    if (!_compactPads.TryGetValue((cx, cz), out var list)) _compactPads[(cx, cz)] = list = new();
                    list.Add(b);
                }
            }

        foreach (WorldAttractionSite s in sites.OrderBy(s => s.Id, StringComparer.Ordinal))
        {
            (int minX, int minZ) = SiteRadius(s.Id);
            // When the set is unknown, the approach defaults to 19.
            int approach = BrickWorldSets.Find(s.Id)?.Front ?? 19;
            var platform = new SitePlatform(s, minX, minZ, approach);
            _allPlatforms.Add(platform);
            // The radius covers the platform plus margin and the approach. For example, minX 10,
            // minZ 6 and approach 19 give max(14, 10, 26) = 26.
            int radius = Math.Max(minX + 4, Math.Max(minZ + 4, approach + 7));
            // The platform is listed in every chunk touched by the square of ±radius columns
            // around the site.
            int minCX = BrickPartWorld.ChunkOfStud((s.X - radius) * 2), maxCX = BrickPartWorld.ChunkOfStud((s.X + radius) * 2);
            int minCZ = BrickPartWorld.ChunkOfStud((s.Z - radius) * 2), maxCZ = BrickPartWorld.ChunkOfStud((s.Z + radius) * 2);
            for (int cx = minCX; cx <= maxCX; cx++) for (int cz = minCZ; cz <= maxCZ; cz++)
            {
                if (!_platforms.TryGetValue((cx, cz), out var list)) _platforms[(cx, cz)] = list = new();
                list.Add(platform);
            }
        }

        if (ReferenceScenes) RegisterReferencePads();
        if (CityArchitecture) BuildCity();
        else if (_ownCity == null) BuildHub();
        if (ReferenceScenes) BuildReferenceScenes();
        if (_world.PartsLayoutVersion >= 9)
            BuildTownStreets(new("real-town", "Steentjesstad", default, BrickRealTownPlan.OriginX, 40, BrickRealTownPlan.OriginZ, 0));
        // Each yielded Dutch status string marks a phase boundary for the loading display.
        yield return "De bouwplaatsen van de stad uitzetten…";
        foreach (WorldAttractionSite s in sites.OrderBy(s => s.Id, StringComparer.Ordinal)) BuildSite(s);
        yield return "De bekende LEGO-gebouwen neerzetten…";
        // Boulevard and iconic street lighting are only built for layouts 4 to 7 and 5 to 7,
        // respectively.
        if (_world.PartsLayoutVersion >= 4)
        {
            BuildSpectacleBuildings();
            if (_world.PartsLayoutVersion < 8) BuildBoulevardLighting();
        }
        if (_world.PartsLayoutVersion >= 5)
        {
            BuildIconicSets();
            if (_world.PartsLayoutVersion < 8) BuildIconicStreetLights();
        }
        if (_world.PartsLayoutVersion >= 5) BuildShowcaseCity();
        if (_world.PartsLayoutVersion >= 6) BuildRecentSets();
        if (_world.PartsLayoutVersion >= 7) { BuildQualityCity(); BuildSetDestinations(sites); }
        AppendCompactFireFountain();
        yield return "Het speelgoedland aanleggen…";
        // The Toy Story landscape is built after the city builders, and the lanterns are restored
        // last.
        BuildToyStoryLandscape();
        // City/reference builders may reuse shared props. Toy Story lantern registrations
        // must apply after them so every generated world animates the exact displayed light.
        RestoreSceneryLanterns();
    }

    void Add(BrickPartPlacement part, (int X, int Y, int Z, BlockType Original)? binding = null)
    {
        // While the Toy Story landscape is being collected, parts are diverted and never reach the
        // chunk lists.
        if (_collectToyStoryLandscape)
        {
            CollectToyStoryLandscape(part);
            return;
        }
        (int cx, int cz) = (BrickPartWorld.ChunkOfStud(part.StudX), BrickPartWorld.ChunkOfStud(part.StudZ));
        if (!_sites.TryGetValue((cx, cz), out var list)) _sites[(cx, cz)] = list = new();
        int index = list.Count;
        // A root floor is a 2×2 brick or plate with no fine turn, placed on a whole plate.
        bool rootFloor = part.FineTurns == 0 && part.WidthStuds == 2 && part.DepthStuds == 2 &&
            part.SubPlateY == 0 && (part.Definition.Shape == BrickPartShape.Brick || part.Definition.Shape == BrickPartShape.Plate);
        (int, int, int) cell = (part.StudX, part.PlateY, part.StudZ);
        // A later root floor in the same stud cell overwrites the earlier slot instead of
        // appending, which keeps its index and generated id stable.
        if (rootFloor && _floorSlots.TryGetValue(cell, out int published)) index = published;
        if (_recordPublishedFireFountain)
            RecordPublishedFireFountain((cx, cz), index);
        if (binding is { } found)
        {
            if (!_localBindings.TryGetValue((cx, cz), out var localList))
                _localBindings[(cx, cz)] = localList = new();
            // The binding is recorded with the part's index in this chunk's site list.
            // AddChunkExtras offsets it later.
            localList.Add((index, found.X, found.Y, found.Z, found.Original));
        }
        if (index < list.Count) list[index] = part; else list.Add(part);
        if (rootFloor) _floorSlots[cell] = index;
        // _nextIsLantern is a one-shot flag that applies only to the very next part added.
        if (_nextIsLantern) { _nextIsLantern = false; RegisterLantern((cx, cz), index, part); }
    }

    /// <summary>
    /// Palette resolution switches to the layout-9 mapping from version 9 onward.
    /// </summary>
    int LayoutColour(BrickPartDefinition part, int colour)
        => BrickPalette.ResolveColour(part, colour, _world.PartsLayoutVersion >= 9);

    // The cabin log faces are intentionally dark inside the pole wallpaper. Only this
    // generated part needs the stronger shade/medium mapping; normal shops and ceilings
    // keep their validated transforms.
    int AuthoredGenerationColour(BrickPartDefinition part, int colour)
    {
        if (_world.PartsLayoutVersion >= 9 && part.PartId == "3010")
        {
            if (colour == Bark) return 154;
            if (colour == DarkBark) return 26;
        }
        // All other parts and colours use the normal layout mapping.
        return LayoutColour(part, colour);
    }

    /// <summary>
    /// Converts a site-local position and turn into an absolute stud, plate and sub-plate
    /// placement, and optionally binds it to a rotated world cell.
    /// </summary>
    void Part(WorldAttractionSite s, string id, int colour, double x, double y, double z, int turn = 0,
        BlockType? bound = null, (int X, int Y, int Z)? bindingCell = null, double yawDegrees = 0)
    {
        float fineTurn = 0f;
        if (yawDegrees != 0)
        {
            // Split the yaw into whole quarter turns and a fractional remainder.
            double quarter = yawDegrees / 90.0;
            // For example, yaw 135 gives quarter 1.5, one whole turn and a fineTurn of 0.5. Yaw
            // −45 gives floor −1, which becomes turn 3 after masking, with fineTurn 0.5.
            int wholeQuarter = (int)Math.Floor(quarter);
            turn += wholeQuarter;
            fineTurn = (float)(quarter - wholeQuarter);
            turn &= 3;
            if (fineTurn <= 0f || fineTurn >= 1f) fineTurn = 0f;
        }
        var def = BrickPartCatalog.GetPart(id);
        // On odd turns the footprint's width and depth swap.
        int width = (turn & 1) == 0 ? def.StudX : def.StudZ, depth = (turn & 1) == 0 ? def.StudZ : def.StudX;
        // Half the footprint is added, at 0.25 units per stud, to reach the part centre. The
        // result is then rotated by the site's quarter turns and moved to the site's centre and
        // base height.
        var local = BrickPartPlacement.Rotate(new((float)x + width * 0.25f - 0.5f, (float)y, (float)z + depth * 0.25f - 0.5f), s.QuarterTurns) +
            new Vector3(s.X + 0.5f, s.BaseY, s.Z + 0.5f);
        // Addition binds tighter than &, so this is (turn + QuarterTurns) & 3.
        int orientation = turn + s.QuarterTurns & 3;
        int renderedWidth = (orientation & 1) == 0 ? def.StudX : def.StudZ,
            renderedDepth = (orientation & 1) == 0 ? def.StudZ : def.StudX;
        // Doubling world units gives studs. Subtracting half the rendered footprint gives the
        // minimum-corner stud.
        int sx = (int)MathF.Round(local.X * 2 - renderedWidth * 0.5f), sz = (int)MathF.Round(local.Z * 2 - renderedDepth * 0.5f);
        // Heights are counted in steps of 0.025. Eight steps make one plate, so the quotient is
        // the plate and the remainder is the sub-plate. For example, y = 1.8 gives 72 steps, which
        // is plate 9, sub-plate 0.
        int sub = (int)MathF.Round(local.Y / 0.025f);
        (int X, int Y, int Z, BlockType Original)? binding = null;
        if (bound is { } bound0)
        {
            // Without an explicit cell, the truncated local position is used. Only X and Z are
            // rotated, while Y is added to the base height unchanged.
            var rootCell = bindingCell ?? ((int)x, (int)y, (int)z);
            var rotatedCell = BrickPartPlacement.Rotate(new(rootCell.X, 0f, rootCell.Z), s.QuarterTurns);
            binding = (s.X + (int)rotatedCell.X, s.BaseY + rootCell.Y, s.Z + (int)rotatedCell.Z, bound0);
        }
        Add(new(0, id, AuthoredGenerationColour(def, colour), sx, sub / 8, sz, orientation, (byte)(sub % 8)) { FineTurns = fineTurn }, binding);
    }

    void BuildHub()
    {
        var hub = new WorldAttractionSite("hub", "Bouwplein", default, Centre, 40, Centre, 0);
        // The deck is an 8×6 grid of tiles at height 1.8. Pillars stand at x −8 and 6 and at z −6
        // and 4, each made of six round bricks 0.6 apart, and roof plates sit at 5.6.
        for (int x = -8; x < 8; x += 2) for (int z = -6; z < 6; z += 2) Part(hub, "3031", 5, x, 1.8, z);
        for (int x = -8; x <= 6; x += 14) for (int z = -6; z <= 4; z += 10)
                for (int y = 0; y < 6; y++)
                    Part(hub, "3062b", 194, x, 2 + y * 0.6, z);
        for (int x = -8; x < 8; x += 4) for (int z = -6; z < 6; z += 3) Part(hub, "3036", 1, x, 5.6, z);
        // A staircase from the ground up to the hub deck.
        for (int i = 0; i < 5; i++) Strip(hub, -3, 6 + i, 3, 7 + i, 5, 1.8 - i * 0.2);
    }

    static int? CultureTunnelGround(int x, int z)
    {
        // The first tunnel rectangle containing the plan-local point decides the ground.
        // Rectangles are half-open, and the result is null outside all of them.
        int lx = x - BrickRealTownPlan.OriginX, lz = z - BrickRealTownPlan.OriginZ;
        foreach (var tunnel in BrickRealTownPlan.CultureTunnel)
            if (lx >= tunnel.Item1 && lx < tunnel.Item3 && lz >= tunnel.Item2 && lz < tunnel.Item4)
                return tunnel.Item5;
        return null;
    }

    static float DisneyHistoryDistance(float x, float z, out int ground, out int colour)
    {
        // Only regions closer than 48 count. With none in range, the method returns 48 with ground
        // 40 and colour 28.
        float best = 48f;
        ground = 40;
        colour = 28;
        foreach (BrickRealTownPlan.Region region in BrickRealTownPlan.NewSetExpansionRegions)
        {
            var b = region.Bounds;
            float dx = Math.Max(Math.Max(b.MinX - x, 0f), x - b.MaxX);
            float dz = Math.Max(Math.Max(b.MinZ - z, 0f), z - b.MaxZ);
            // If either axis gap alone already reaches the best distance, the full distance cannot
            // beat it.
            if (dx >= best || dz >= best) continue;
            float distance = MathF.Sqrt(dx * dx + dz * dz);
            if (distance >= best) continue;
            best = distance;
            ground = region.Ground;
            colour = region.Colour;
            // The connection region's ground ramps from 40 at z ≤ −32 to 44 at z ≥ 200. For
            // example, z = 84 gives floor(4 × 0.5) = 42.
            if (region.Id == "toystory-disney-connection")
                ground = 40 + (int)MathF.Floor(4f * Math.Clamp((z + 32f) / 232f, 0f, 1f));
        }
        return best;
    }

    int DisneyHistoryGround(int x, int z, int original)
    {
        // The blend is skipped before layout 9, off Earth, and inside the published V7 terrain.
        if (_world.PartsLayoutVersion < 9 || _world.SpaceBodyAt(x, z) != SpaceBody.Earth || BrickRealTownPlan.PublishedV7TerrainContainsWorld(x, z))
            return original;
        int lx = x - BrickRealTownPlan.OriginX, lz = z - BrickRealTownPlan.OriginZ;
        float distance = DisneyHistoryDistance(lx, lz, out int ground, out _);
        if (distance >= 48f) return original;
        // Lagoon rectangles force ground 33 inside the blend zone.
        foreach (var lagoon in BrickRealTownPlan.NewSetExpansionLagoons)
            if (lx >= lagoon.MinX && lx < lagoon.MaxX && lz >= lagoon.MinZ && lz < lagoon.MaxZ)
                return 33;
        float t = distance / 48f;
        // A smoothstep eases the blend from the region's ground at distance 0 to the original
        // height at 48. For example, distance 24 gives t = 0.5, so ground 40 and original 60 give
        // 50.
        t = t * t * (3f - 2f * t);
        return (int)MathF.Round(ground + (original - ground) * t);
    }

    bool NearDisneyHistoryChunk(int cx, int cz)
    {
        if (_world.PartsLayoutVersion < 9) return false;
        // The chunk spans 16 columns. Regions are padded by the 48-column blend distance plus 2
        // before the overlap test.
        float x = cx * 16 - BrickRealTownPlan.OriginX, z = cz * 16 - BrickRealTownPlan.OriginZ;
        foreach (BrickRealTownPlan.Region region in BrickRealTownPlan.NewSetExpansionRegions)
        {
            var b = region.Bounds;
            if (x <= b.MaxX + 48f + 2f && x + 16f >= b.MinX - 48f - 2f &&
                z <= b.MaxZ + 48f + 2f && z + 16f >= b.MinZ - 48f - 2f)
                return true;
        }
        return false;
    }

    bool IsRetiredDisneyHistorySlot(long id)
    {
        if (!BrickPartWorld.TryGeneratedAddress(id, out int chunkX, out int chunkZ, out int slot) ||
            !_disneyHistoryRetired.TryGetValue((chunkX, chunkZ), out var retired) || slot / 64 >= retired.Length)
            return false;
        // Retired slots are a bitset with 64 slots per ulong. For example, slot 70 is word 1, bit
        // 6. Slots beyond the array count as not retired.
        return (retired[slot / 64] & 1UL << (slot & 63)) != 0;
    }
}
