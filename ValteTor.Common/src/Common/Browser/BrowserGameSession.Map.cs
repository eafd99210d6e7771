/*
 * Builds what a browser map view needs for one local player: a small shaded terrain image around
 * them, a list of markers for points of interest, rockets and other players, and an emoji icon per
 * name or kind. Terrain pixels and marker offsets share the frame from BrowserMapBasis, so they
 * line up on the map. With a planetary runtime, positions lie on the nearest body's surface;
 * without one, the flat world's X and Z axes are used. Terrain images are cached per local player,
 * and EnsureBrowserMapWorld drops that cache and other per-world map state whenever the engine
 * instance changes.
 */
using System.Numerics;
using System.Text.Json;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Tries the lookups in a fixed order and returns the first match, so order decides the result:
    /// name prefixes, venues, districts, destinations, set plans, world set ids, exact names, then
    /// case-insensitive names and substrings, and finally the kind. Null names skip the prefix
    /// checks.
    /// </summary>
    static string FindBrowserMapIcon(string? name, string kind)
    {
        // Ordinal prefix match, so a name such as "Sterrenrunner 2" also gets ⭐.
        if (name is not null && name.StartsWith("Sterrenrunner", StringComparison.Ordinal)) return "⭐";
        if (name is not null && name.StartsWith("Karttijdrit", StringComparison.Ordinal)) return "🏁";
        foreach (var venue in GardenVenuePlan.All)
            if (venue.StationName == name) return venue.Icon;
        // Districts match by exact name but pick the icon by Id. An unknown Id returns 📍 here and
        // ends the search.
        var district = BrickThemeDistricts.QualityDistricts.FirstOrDefault(d => d.Name == name);
        if (district is not null) return district.Id switch
        {
            "city" => "🏙️",
            "friends" => "🌸",
            "western" => "🤠",
            "knights" => "🏰",
            "pirates" => "🏴‍☠️",
            "space" => "🚀",
            "polar" => "❄️",
            "jungle" => "🌴",
            "racing" => "🏁",
            "modular" => "🏘️",
            "iconic" => "🧱",
            "recent" => "🆕",
            "quality" => "🏛️",
            _ => "📍"
        };
        foreach (var destination in BrickSetDestinationPlan.All)
            if (destination.Name == name) return destination.Icon;
        var brickspectacle = BrickQualityCityPlan.All.FirstOrDefault(b => b.Name == name);
        // A matched entry always returns. A set number outside the table gives 🏘️ and no later
        // lookup is tried.
        if (brickspectacle is not null) return brickspectacle.SetNumber switch
        {
            10224 => "🕰️",
            10243 => "🍽️",
            10246 => "🔎",
            10270 => "📚",
            10297 => "🏨",
            10197 => "🚒",
            21330 => "🏠",
            10218 => "🐾",
            10260 => "🥤",
            10312 => "🎷",
            10251 => "🏦",
            10264 => "🔧",
            _ => "🏘️"
        };
        var recent = BrickRecentSetPlan.All.FirstOrDefault(b => b.Name == name);
        if (recent is not null) return recent.Icon;
        var iconic = BrickIconicSetPlan.All.FirstOrDefault(b => b.Name == name);
        if (iconic is not null) return iconic.Icon;
        var spectacle = BrickSpectacleBuildingPlan.All.FirstOrDefault(b => b.Name == name);
        // Same pattern as above, but unmatched set numbers fall back to 🏠.
        if (spectacle is not null) return spectacle.SetNumber switch
        {
            10224 => "🕰️",
            10243 => "🍽️",
            10246 => "🔎",
            10251 => "🏦",
            10260 => "🥤",
            10264 => "🔧",
            10270 => "📚",
            10297 => "🏨",
            10326 => "🏛️",
            10218 => "🐾",
            60434 => "🚀",
            _ => "🏠"
        };
        // Yields null when no world set has this name; then no case matches and the search goes
        // on.
        var worldSet = BrickWorldSets.All.FirstOrDefault(set => set.Name == name)?.Id;
        switch (worldSet)
        {
            case "brickheli" : return "🚁";
            case "brickski" : return "🎿";
            case "brickrace" : return "🏁";
            case "brickshops" : return "🛍️";
            case "brickdisco" : return "🪩";
            case "brickbowling" : return "🎳";
            case "brickarchery" : return "🏹";
            case "friendscafe" : return "☕";
            case "friendsanimals" : return "🐾";
            case "friendsbeach" : return "🏖️";
            case "friendsmusic" : return "🎤";
            case "friendspool" : return "🏊";
            case "friendsvet" : return "🩺";
            case "friendscamp" : return "⛺";
            case "friendsbakery" : return "🎂";
            case "friendsgarden" : return "🌻";
            case "friendsmarina" : return "⛵";
            case "friendslibrary" : return "📚";
            case "friendscinema" : return "🎬";
            case "friendshotel" : return "🏨";
            case "friendsmarket" : return "🍎";
            case "friendsworkshop" : return "🔧";
        }
        // Exact, case-sensitive names.
        switch (name)
        {
            case "LEGO City": return "🏙️";
            case "LEGO Friends": return "🌸";
            case "LEGO Western": return "🤠";
            case "LEGO Ridders": return "🏰";
            case "LEGO Home Alone-speelhuis": return "🏠";
            case "LEGO Pretpark": return "🎢";
            case "LEGO Schaatswereld": return "⛸️";
            case "LEGO Luchthaven": return "🛫";
            case "LEGO Brandweerkazerne": return "🚒";
            case "LEGO Politiebureau": return "🚓";
            case "LEGO Treinstation": return "🚉";
            case "LEGO Ruimtebasis": return "🚀";
        }
        // From here on, case is ignored. Exact names come first, then substrings, where order
        // matters: "Raketboot" gets 🚀 because "Raket" is tested before "Boot".
        if (name.Equals("Achtbaanstation", StringComparison.OrdinalIgnoreCase)) return "🎢";
        if (name.Equals("Eiffeltoren", StringComparison.OrdinalIgnoreCase)) return "🗼";
        if (name.Equals("Skigebied", StringComparison.OrdinalIgnoreCase)) return "🎿";
        if (name.Equals("Pretpark", StringComparison.OrdinalIgnoreCase)) return "🎡";
        if (name.Equals("Avonturenzwembad", StringComparison.OrdinalIgnoreCase)) return "🏊";
        if (name.Equals("Avonturenstation", StringComparison.OrdinalIgnoreCase)) return "🚉";
        if (name.Equals("Picknickpark", StringComparison.OrdinalIgnoreCase)) return "🧺";
        if (name.Equals("Ronde vuurtoren", StringComparison.OrdinalIgnoreCase)) return "🔦";
        if (name.Equals("Sterrenkoepel", StringComparison.OrdinalIgnoreCase)) return "🔭";
        if (name.Equals("Achthoekig paviljoen", StringComparison.OrdinalIgnoreCase)) return "🏛️";
        if (name.Equals("Paddenstoelenhuis", StringComparison.OrdinalIgnoreCase)) return "🍄";
        if (name.Equals("Booghal", StringComparison.OrdinalIgnoreCase)) return "🚪";
        if (name.Equals("L-vormige werkplaats", StringComparison.OrdinalIgnoreCase)) return "🛠️";
        if (name.Contains("Raket", StringComparison.OrdinalIgnoreCase)) return "🚀";
        if (name.Contains("Vliegtuig", StringComparison.OrdinalIgnoreCase)) return "✈️";
        if (name.Contains("Helikopter", StringComparison.OrdinalIgnoreCase)) return "🚁";
        if (name.Contains("Boot", StringComparison.OrdinalIgnoreCase)) return "⛵";
        if (name.Contains("Trein", StringComparison.OrdinalIgnoreCase)) return "🚂";
        if (name.Contains("Ballon", StringComparison.OrdinalIgnoreCase)) return "🎈";
        // These exact names are checked before the "Auto" substring, so the name ending in
        // "brandweerauto" gets 🚒 rather than 🚗.
        if (name == "LEGO-brandweerauto") return "🚒";
        if (name == "LEGO-maanrover") return "🛞";
        if (name == "LEGO-stadsbus") return "🚌";
        if (name.Contains("Fabriek", StringComparison.OrdinalIgnoreCase)) return "🏭";
        if (name.Contains("Auto", StringComparison.OrdinalIgnoreCase)) return "🚗";
        // The kind is lowercased, so "Home" and "HOME" both give 🏠; any other kind gives 📍.
        return kind.ToLowerInvariant() switch
        {
            "home" => "🏠",
            "quest" => "📜",
            "minigame" => "🎯",
            "player" => "👤",
            "treasure" => "💎",
            "figure" => "⭐",
            "vehicle" => "🚗",
            "plane2" => "✈️",
            "goal" => "🧭",
            "nature" => "🌳",
            _ => "📍"
        };
    }

    (PlanetVector Right, PlanetVector Up, PlanetVector Center, SpaceBody Body) BrowserMapBasis(int local)
    {
        // Returns an orthonormal map frame: Right (map east), Up (map north), the centre, and the
        // body. Without a planetary runtime the frame is flat: X to the right, Z up, the player's
        // position as centre, and Earth as the body.
        var runtime = _engine.Planetary;
        if (runtime is null) return (PlanetVector.UnitX, PlanetVector.UnitZ, PlanetVector.From(_engine.LocalPlayer(local).Position), SpaceBody.Earth);
        var actor = runtime.Actor(local);
        var body = runtime.Universe.NearestBody(actor.Position);
        var up = body.Up(actor.Position);
        // Removes from world Z its component along the surface normal, leaving a north direction
        // tangent to the surface.
        var north = PlanetVector.UnitZ - up * PlanetVector.Dot(PlanetVector.UnitZ, up);
        // Near a pole, up is almost parallel to Z and the projection nearly vanishes (squared
        // length below 1e-8, so length below 1e-4). X is projected instead, so normalizing never
        // divides by almost zero.
        if (north.LengthSquared < 1e-8) north = PlanetVector.UnitX - up * PlanetVector.Dot(PlanetVector.UnitX, up);
        north = north.Normalized;
        // up × north gives the map's east axis and completes the right-handed frame.
        return (PlanetVector.Cross(up, north).Normalized, north, actor.Position, body.Id);
    }

    /// <summary>
    /// Returns null unless the browser menu is "map". Otherwise it renders a 64×64 RGBA image of
    /// the ground around the player and caches it per local player.
    /// </summary>
    BrowserMapTerrain? CaptureBrowserMapTerrain(int local)
    {
        if (CurrentBrowserMenu() != "map") return null;
        int range = DisplayFor(local).MapRange;
        var basis = BrowserMapBasis(local);
        var center = basis.Center;
        // In the flat world the cache key is the position in 8-unit blocks, so small moves reuse
        // the image. For example, X 15.9 gives 1 and X 16 gives 2.
        int centerX = (int)Math.Floor(_engine.LocalPlayer(local).Position.X / 8);
        int centerZ = (int)Math.Floor(_engine.LocalPlayer(local).Position.Z / 8);
        if (_engine.Planetary is not null)
        {
            // With a planetary runtime the key comes from hashes of the exact centre coordinates,
            // so nearly any movement renders a new image.
            centerX = center.X.GetHashCode();
            centerZ = HashCode.Combine(center.Y, center.Z);
        }
        // An edit to either the block world or the universe raises this sum and invalidates the
        // cache.
        long revision = _engine.World.EditRevision + (_engine.Planetary?.Universe.Revision ?? 0);
        // A hit needs the same engine instance, centre key, range, revision and body. The caller
        // gets a copy of the pixels, so changing it cannot alter the cached image.
        if (_mapTerrainCache.TryGetValue(local, out var cached) && ReferenceEquals(cached.World, _engine) &&
            cached.X == centerX && cached.Z == centerZ && cached.Range == range && cached.Revision == revision &&
            cached.Body == basis.Body)
            return cached.Terrain with { Rgba = (byte[])cached.Terrain.Rgba.Clone() };

        const int size = 64;
        var palette = new (byte R, byte G, byte B)[size * size];
        var heights = new double[palette.Length];
        var runtime = _engine.Planetary;
        // Half-width of the sampled area. For range 90 the extent is 100, so the range ends at 90%
        // of the way to the image edge.
        double horizontalExtent = range / 0.9;
        for (int z = 0; z < size; z++) for (int x = 0; x < size; x++)
        {
            int cell = z * size + x;
            // Cell centres map into [-1, 1] before scaling: x = 0 gives -0.984375 and x = 63 gives
            // +0.984375 times the extent.
            double east = ((x + 0.5) / size * 2 - 1) * horizontalExtent;
            double north = ((z + 0.5) / size * 2 - 1) * horizontalExtent;
            int mapCellX = 0, mapCellZ = 0;
            bool landmark = false;
            BlockType material;
            if (runtime is not null)
            {
                var body = PlanetaryUniverse.Body(basis.Body);
                // A point on the tangent plane, relative to the body's centre. Its direction picks
                // the surface material and radius to sample.
                var aroundCenter = center + basis.Right * east + basis.Up * north - body.Center;
                var direction = aroundCenter.Normalized;
                material = runtime.Universe.SurfaceMaterial(basis.Body, direction);
                // Height above the body's base radius; it is used only for shading below.
                heights[cell] = runtime.Universe.VisibleSurfaceRadius(basis.Body, direction) - body.Radius;
                // In the Parts edition the surface point is converted back to original-world
                // coordinates so landmark colours can be looked up. If the conversion fails, the
                // cell is not a landmark.
                if (_engine.Edition == WorldEdition.Parts &&
                    runtime.Legacy.TryToOriginal(body.Center + direction * (body.Radius + heights[cell]), out var cellPoint, out _))
                {
                    mapCellX = (int)MathF.Floor(cellPoint.X);
                    mapCellZ = (int)MathF.Floor(cellPoint.Z);
                    landmark = true;
                }
            }
            else
            {
                // Chunks are 16 wide: >> 4 gives the chunk and & 15 the local cell, which also
                // works for negatives (-1 gives chunk -1, local 15).
                int cellX = (int)Math.Floor(center.X + east), cellZ = (int)Math.Floor(center.Z + north);
                mapCellX = cellX; mapCellZ = cellZ;
                landmark = _engine.Edition == WorldEdition.Parts;
                var chunk = _engine.World.ChunkAt(cellX >> 4, cellZ >> 4);
                // A loaded chunk supplies the ground height and the block just under it, with y
                // kept at 0 or above. Unloaded cells ask the generator instead.
                int rawGround = chunk?.GroundLocal(cellX & 15, cellZ & 15) ?? _engine.Gen.GroundAt(cellX, cellZ);
                material = chunk is null ? _engine.Gen.SurfaceBlockAt(cellX, cellZ) : _engine.World.Get(cellX, Math.Max(0, rawGround - 1), cellZ);
                var parts = _engine.World.CustomLandscape ? _engine.World.PartsTerrainSource : null;
                // A custom landscape decides water when present. Otherwise water means a loaded
                // chunk with water at y 34, or generated sea in an unloaded cell. Water height
                // becomes the water layer plus one (35 by default).
                if ((parts?.HasWater(cellX, cellZ) ?? (chunk is not null && _engine.World.Get(cellX, 34, cellZ) == BlockType.Water)) ||
                    (parts is null && chunk is null && _engine.Gen.HasGeneratedSeaWater(cellX, cellZ)))
                { material = BlockType.Water; rawGround = (parts?.WaterLayer(cellX, cellZ) ?? 34) + 1; }
                heights[cell] = rawGround;
            }
            // A landmark colour replaces the material colour. The slope shading below still
            // applies to every cell.
            if (landmark && BrickCityMapPalette.TryColour(_engine.World, mapCellX, mapCellZ, out var landmarkColour))
            {
                palette[cell] = landmarkColour;
                continue;
            }
                // Materials not listed get a reddish colour on Mars and grey elsewhere.
                palette[cell] = ((byte R, byte G, byte B))(material switch
                {
                    BlockType.Water => (58, 124, 164), BlockType.Grass => (92, 139, 76), BlockType.Dirt => (138, 105, 71),
                    BlockType.Sand => (199, 181, 128), BlockType.Stone => (221, 231, 226), BlockType.Grind => (128, 135, 132),
                    BlockType.Leisteen => (105, 111, 117), BlockType.Zandsteen => (205, 178, 113), BlockType.Terracotta => (167, 97, 69),
                    BlockType.Ice => (139, 207, 222), BlockType.Snow => (232, 225, 208), BlockType.WoolBlue => (65, 99, 190),
                    _ => basis.Body == SpaceBody.Mars ? (167, 97, 69) : (141, 145, 132)
                });
        }
        var rgba = new byte[size * size * 4];
        for (int z = 0; z < size; z++) for (int x = 0; x < size; x++)
        {
            int cell = z * size + x;
            // Sums the height differences left minus right and above minus below, clamping at the
            // edges. Ground rising toward +x or +z gives a negative slope and is darkened.
            double slope = heights[z * size + Math.Max(0, x - 1)] - heights[z * size + Math.Min(size - 1, x + 1)] +
                heights[Math.Max(0, z - 1) * size + x] - heights[Math.Min(size - 1, z + 1) * size + x];
            // Flat ground gives 0.96. A slope of 5 gives 1.07, and a slope of -20 gives 0.52,
            // which is clamped to 0.70.
            double shade = Math.Clamp(0.96 + slope * 0.022, 0.70, 1.20);
            var p = palette[cell];
            // Shade can exceed 1, so each channel is clamped. For example, 232 × 1.2 = 278.4
            // becomes 255.
            rgba[cell * 4] = (byte)Math.Clamp((int)(p.R * shade), 0, 255);
            rgba[cell * 4 + 1] = (byte)Math.Clamp((int)(p.G * shade), 0, 255);
            rgba[cell * 4 + 2] = (byte)Math.Clamp((int)(p.B * shade), 0, 255);
            rgba[cell * 4 + 3] = 255;
        }
        var terrain = new BrowserMapTerrain(size, range, SpaceWorlds.Name(basis.Body), rgba, revision);
        // The cache keeps this array and the caller gets a clone, so later edits by the caller
        // never reach the cache.
        _mapTerrainCache[local] = (_engine, centerX, centerZ, range, revision, basis.Body, terrain);
        return terrain with { Rgba = (byte[])rgba.Clone() };
    }

    /// <summary>
    /// Resets map state tied to one engine instance. Raising the epoch gives physical markers new
    /// keys in the new world, and clearing the goals stops a rocket or player goal from carrying
    /// over.
    /// </summary>
    void EnsureBrowserMapWorld()
    {
        if (ReferenceEquals(_mapTargetWorld, _engine)) return;
        _mapTargetWorld = _engine;
        _mapTargetEpoch++;
        Array.Clear(_presentedMapTargets);
        _mapTerrainCache.Clear();
        Array.Clear(_physicalMapGoals);
    }

    /// <summary>
    /// Combines seed, epoch, marker kind and index, so the same index in another world or epoch
    /// gives a different key.
    /// </summary>
    string PhysicalMapKey(bool player, int index) =>
        $"{_engine.World.Seed}|{_mapTargetEpoch}|physical-{(player ? "player" : "rocket")}|{index}";

    /// <summary>
    /// Returns markers for the points of interest plus, with a planetary runtime, every rocket and
    /// every other active local player.
    /// </summary>
    BrowserMapMarker[] CaptureBrowserMapMarkers(int local, List<Simulation.PointOfInterest> targets)
    {
        var runtime = _engine.Planetary;
        // Map offsets are computed only while the full map or a shown, non-essentials minimap is
        // visible.
        bool project = CurrentBrowserMenu() == "map" || _engine.MinimapOpen && _engine.HudMinimapEnabled && !_engine.HudEssentialsMode;
        var basis = BrowserMapBasis(local);
        // Flat world: one marker per target in list order, with distance 0. A target counts as
        // active only while no rocket or player goal is set for this player.
        if (runtime is null) return targets.Select((poi, index) => { var b=new BrowserMapMarker(index,poi.Name,poi.Kind.ToString(),Point(poi.Pos),0,!_physicalMapGoals[local].HasValue && _engine.IsActiveActionTarget(poi),_engine.ActionTargetListHintLine(poi)){Key=BrowserMapTargetKey(poi),Icon=BrowserMapIcon(poi.Name,poi.Kind.ToString()),MapOffset=MapOffset(PlanetVector.From(poi.Pos)),GameId=_engine.GameIdForVenueName(poi.Name)}; return b; }).ToArray();
        var actor = runtime.Actor(local);
        var items = new List<BrowserMapMarker>();
        // Player 0's recommended target is passed to each hint line as a preview.
        Simulation.PointOfInterest? preview = _engine.TryGetRecommendedActionTarget(0, out var recommended) ? recommended : null;
        for (int index = 0; index < targets.Count; index++)
        {
            var poi = targets[index];
            // The Raket mission is announced as each spaceship's own marker;
            // duplicating it at the original spawn would lead only one of them.
            if (poi.Kind == Simulation.PoiKind.Vehicle && (poi.Name == "Raket" || poi.Name.StartsWith("Raket ", StringComparison.Ordinal))) continue;
            // Targets are stored in original-world coordinates and converted to global ones for
            // distance, body and offset. The distance is capped at int.MaxValue before the cast.
            var global = runtime.OriginalToGlobal(poi.Pos);
            var selectedBody = runtime.Universe.NearestBody(global);
            var body = selectedBody.Name;
            items.Add(new(index, poi.Name, poi.Kind.ToString(), Point(poi.Pos), (int)Math.Min(int.MaxValue, PlanetVector.Distance(global, actor.Position)), !_physicalMapGoals[local].HasValue && _engine.IsActiveActionTarget(poi), _engine.ActionTargetListHintLine(poi, 0, preview)) { Key = BrowserMapTargetKey(poi), Icon = BrowserMapIcon(poi.Name, poi.Kind.ToString()), MapOffset = MapOffset(global), Body = body, GameId = _engine.GameIdForVenueName(poi.Name) });
        }
        // Every rocket owns its objective marker, including one shared by a seat.
        for (int rocket = 0; rocket < runtime.Rockets.Count; rocket++)
        {
            var flight = runtime.Rockets[rocket];
            // Counts mounted actors in this rocket whose slot is an active local player.
            int occupants = runtime.Actors.Count(actor => actor.Mounted && actor.RocketIndex == rocket && _engine.IsLocalPlayerActive(actor.Slot));
            // The first rocket is named "Raket" and later ones "Raket 2", "Raket 3" and so on. The
            // detail text switches between singular and plural by occupant count.
            AddMapMarker(false, rocket, rocket == 0 ? "Raket" : $"Raket {rocket + 1}", flight.Position,
                occupants > 0 ? $"{occupants} inzittende{(occupants == 1 ? "" : "n")} · samen vliegen kan als passagier" : "X instappen · kies een eigen raket of vlieg samen");
        }
        foreach (var other in runtime.Actors)
        {
            // Skips the viewer's own slot and inactive slots.
            if (other.Slot == local || !_engine.IsLocalPlayerActive(other.Slot)) continue;
            AddMapMarker(true, other.Slot, $"Speler {other.Slot}", other.Position, other.Mounted ? $"In raket {other.RocketIndex + 1}" : "Zoek je medespeler op");
        }
        // Sorted nearest first. OrderBy is stable, so markers at equal distance keep their
        // insertion order.
        return items.OrderBy(p => p.Meters).ToArray();

        // A marker is active only when this player's physical goal is exactly this (player, index)
        // pair.
        void AddMapMarker(bool player, int index, string name, PlanetVector position, string detail)
        {
            var body = runtime.Universe.NearestBody(position).Name;
            // The marker stands at the original-world position when the legacy mapping can convert
            // it, otherwise at the raw global position.
            var shown = runtime.Legacy.TryToOriginal(position, out Vector3 original, out _) ? original : position.ToVector3();
            items.Add(new BrowserMapMarker(index, name, player ? "Player" : "Spaceship", Point(shown),
                (int)Math.Min(int.MaxValue, PlanetVector.Distance(position, actor.Position)), _physicalMapGoals[local] == (player, index), detail)
            { Key = PhysicalMapKey(player, index), MapOffset = MapOffset(position), Body = body });
        }

        // The offset is the position relative to the map centre, projected onto the map's right
        // and up axes. It is null while neither the map nor the minimap is visible.
        float[] MapOffset(PlanetVector position)
        {
            // Null while hidden, so each caller stores null as the offset.
            if (!project) return null;
            var relative = position - basis.Center;
            return new[] { (float)PlanetVector.Dot(relative, basis.Right), (float)PlanetVector.Dot(relative, basis.Up) };
        }
    }
}
