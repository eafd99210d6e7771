/*
 * Turns the live city-builder state into a browser snapshot, and takes JSON recipes that swap
 * building models or dress a starter city. Every position sent to the browser passes through one
 * local conversion: world to smooth global, then relative to the caller's origin, with Z negated.
 * The two recipe entry points share one order of steps. First the local-engine gate, then a size
 * cap, a depth-limited parse, exact key-set checks through DressingKeys and bounded arrays through
 * DressingArray. Then the recipe is built and handed to the engine with a SHA-256 hex hash of the
 * raw text, and the UI is invalidated only when the report says something changed. Results always
 * come back as small JSON objects written by the matching *Json helper.
 */
using ValteTor.Core;
using System.IO.Compression;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ValteTor.Common.Browser {
    public sealed partial class BrowserGameSession {
        /// <summary>
        /// Builds the per-frame city snapshot, or returns null when there is no city builder or it
        /// is not engaged. The ghost, path, free spots, brush and selection are each null when
        /// their source is absent or hidden, so the browser sees one nullable field per overlay.
        /// </summary>
        private BrowserCityState CaptureCity(PlanetaryRuntime runtime, PlanetVector origin) {
            // Every render-space point goes through this conversion. For example, a world point
            // that converts to (1, 2, 3) relative to origin is sent as [1, 2, -3].
            float[] Render(Vector3 world) {
                Vector3 render = runtime.Legacy.ToGlobalSmooth(world).RelativeTo(origin);
                return [render.X, render.Y, -render.Z];
            }
            Simulation.CityBuilderState city = _engine.CityBuilder;
            if (city == null || !city.Engaged) return null;
            BrowserCityGhost ghost = null;
            // The ghost size is the box extent and its position marker is the box centre. For
            // example, Min (0,0,0) and Max (4,2,6) give extent [4,2,6] and centre (2,1,3) before
            // conversion.
            if (city.Ghost is CityGhost value) {
                Vector3 extent = value.Max - value.Min;
                ghost = new(
                    value.Kind, value.Model, value.Valid, value.Reason ?? "",
                    value.Turns, Render(value.Position), [extent.X, extent.Y, extent.Z],
                    Render((value.Min + value.Max) * 0.5f));
            }
            World world = _engine.World;
            // A world with its own landscape is reported as "own", otherwise as "town". This also
            // decides whether the edited-region cap in Stats is CityLandscape.MaxRegions or 0.
            bool own = world.Landscape != null;
            float[] path = null;
            float pathWidth = 0f;
            // A road preview needs at least two points to form a segment. With fewer, path stays
            // null here and the work path below may be used instead.
            if (city.Tool == "road" && city.RoadPath.Count >= 2) {
                path = new float[city.RoadPath.Count * 3];
                for (int i = 0; i < city.RoadPath.Count; i++) {
                    Vector3 p = city.RoadPath[i];
                    // The stored Y of each road point is ignored. The height is resampled from the
                    // road surface at (X, Z), so the preview follows the current ground.
                    float h = _engine.CityRoadSurface(p.X, p.Z);
                    float[] render = Render(new Vector3(p.X, h, p.Z));
                    // Points are flattened into x,y,z triples, so point i occupies indices 3i to
                    // 3i+2. For example, three points make a nine-float array.
                    path[i * 3] = render[0]; path[i * 3 + 1] = render[1]; path[i * 3 + 2] = render[2];
                }
                pathWidth = _engine.CityRoadPathWidth;
            }
            // The work path is only a fallback, used when no road preview was built. Its width
            // then replaces the road width.
            if (path == null && _engine.CityWorkPath(out IReadOnlyList<Vector3> points, out float workWidth)) {
                path = new float[points.Count * 3];
                for (int i = 0; i < points.Count; i++) {
                    float[] render = Render(points[i]);
                    path[i * 3] = render[0]; path[i * 3 + 1] = render[1]; path[i * 3 + 2] = render[2];
                }
                pathWidth = workWidth;
            }
            float[] freeSpots = null;
            // Free spots are sent only when the search is shown and has at least one spot, so an
            // empty search gives null rather than an empty array.
            if (city.FreeShown && city.FreeMap is Simulation.CityFreeSearch free
                && free.Spots != null && free.Spots.Count > 0) {
                freeSpots = new float[free.Spots.Count * 3];
                for (int i = 0; i < free.Spots.Count; i++) {
                    float[] render = Render(free.Spots[i]);
                    freeSpots[i * 3] = render[0]; freeSpots[i * 3 + 1] = render[1];
                    freeSpots[i * 3 + 2] = render[2];
                }
            }
            // PathRoad and FreeStep are zeroed when their overlay is null. Pitch is negated to
            // match the flipped render axis. Undo and Redo carry only the label of the top entry,
            // or "" when the stack is empty. Stats pair each count with its cap and treat missing
            // Scenery or Works as zero.
            return new BrowserCityState {
                Path = path,
                PathWidth = pathWidth,
                PathRoad = path == null ? 0f : _engine.CityRoadPathRoad,
                FreeSpots = freeSpots,
                FreeStep = freeSpots == null ? 0f : city.FreeMap.Step,
                Active = city.Open,
                Zoom = city.Camera.Zoom,
                ZoomTarget = city.Camera.ZoomTarget,
                Yaw = city.Camera.Yaw,
                Pitch = -city.Camera.Pitch,
                BirdFov = city.Camera.BirdFov,
                FovBlend = CityCamera.FovBlendAt(city.Camera.Zoom),
                EyeDistance = city.Camera.EyeDistance,
                DetailAhead = city.Camera.DetailAhead,
                World = own ? "own" : "town",
                Tool = city.Tool,
                Subtool = city.Subtool,
                Focus = [city.Camera.Focus.X, city.Camera.Focus.Y, city.Camera.Focus.Z],
                FocusRender = Render(city.Camera.Focus),
                MapCentre = [_engine.CityMapCentre.X, _engine.CityMapCentre.Y],
                MapRevision = _engine.CityMapRevision,
                BrushSquare = city.BrushSquare,
                GoHere = city.GoHere,
                BrushRadius = city.BrushRadius,
                BrushStrength = city.BrushStrength,
                Grid = city.GridHalfMetres,
                RoadSnap = city.RoadSnap,
                LotPaving = city.LotPaving,
                RoadGreen = city.RoadGreen,
                RoadDecor = city.RoadDecor,
                Ghost = ghost,
                Brush = city.BrushShown
                    ? new BrowserCityBrush(Render(city.BrushPoint), city.BrushRadius,
                        city.BrushValid, city.BrushHeight)
                    : null,
                Selection = city.Selection is CitySelection selection
                    ? new BrowserCitySelection(
                        selection.Kind, selection.Id, selection.Model, selection.Name)
                    : null,
                Undo = city.Undo.Count == 0 ? "" : city.Undo[^1].Label,
                Redo = city.Redo.Count == 0 ? "" : city.Redo[^1].Label,
                Water = CaptureCityWater(city, runtime, origin),
                Stats = new BrowserCityStats(
                    world.PlacedTownSets.Count, World.MaximumPlacedTownSets,
                    world.Scenery?.Count ?? 0, CityScenery.MaxProps,
                    world.Landscape?.EditedRegions ?? 0, own ? CityLandscape.MaxRegions : 0,
                    _engine.CityBuiltBytes(), world.Works?.Bridges.Count ?? 0,
                    world.Works?.BridgeParts ?? 0, world.Works?.Lines.Count ?? 0,
                    world.Works?.Pieces ?? 0, world.Works?.Trains.Count ?? 0),
                Message = city.Message ?? "",
                Offers = CityOfferedTools
            };
        }

        /// <summary>Apply asset-free building-name swaps without moving placements.</summary>
        public string ApplyCityBuildingSwaps(string json) {
            // Builds a failure report with zero swaps that carries the given message.
            CityBuildingSwapReport Fail(string message) => new(false, false, false, message, 0);
            // Swaps only apply to a local engine. A shared room or a missing engine gets a failure
            // report without parsing anything.
            if (_engine == null || SharedRoom) return BuildingSwapsJson(Fail(
                "Gebouwkeuzes werken alleen in je eigen lokale stad."));
            // Both the character count and the UTF-8 byte count are capped at 16,384. For example,
            // 10,000 two-byte characters pass the first test but fail the second, at 20,000 bytes.
            if (string.IsNullOrEmpty(json) || json.Length > 16_384
                || Encoding.UTF8.GetByteCount(json) > 16_384) {
                return BuildingSwapsJson(Fail("Dit bestand voor gebouwkeuzes is leeg of te groot."));
            }
            CityBuildingSwapReport report;
            // Only the exception types listed in the filter become a failure report. Any other
            // exception from parsing or from the engine propagates to the caller.
            try {
                using JsonDocument document = JsonDocument.Parse(json,
                    new JsonDocumentOptions { MaxDepth = 5 });
                JsonElement root = document.RootElement;
                // worldToken is optional. Its presence decides which exact key set the root must
                // have, and whether a token or null goes into the recipe.
                bool hasWorldToken = root.TryGetProperty(
                    "worldToken", out JsonElement worldToken);
                if (hasWorldToken) DressingKeys(root, "format", "key", "swaps", "worldToken");
                else DressingKeys(root, "format", "key", "swaps");
                // The format tag must match exactly. A null or non-string value fails here or in
                // GetString, and either way ends up as a failure report.
                if (root.GetProperty("format").GetString()
                    != "funcraft-city-building-swaps-v1") throw new FormatException();
                JsonElement swaps = DressingArray(root, "swaps", Simulation.MaximumCityBuildingSwaps);
                // The array is sized from the already-capped element count, so count never exceeds
                // its length.
                CityBuildingSwap[] values = new CityBuildingSwap[
                    swaps.GetArrayLength()];
                int count = 0;
                foreach (JsonElement item in swaps.EnumerateArray()) {
                    // Each swap must have exactly "expected" and "model", and "expected" must have
                    // exactly its six fields. Extra, missing or repeated keys all throw
                    // FormatException.
                    DressingKeys(item, "expected", "model");
                    JsonElement expected = item.GetProperty("expected");
                    DressingKeys(
                        expected, "slot", "model", "x", "y", "z", "turns");
                    // GetInt32 throws on fractional or out-of-range numbers, and the getters throw
                    // InvalidOperationException on wrong JSON kinds. The catch filter turns both
                    // into a failure report.
                    values[count++] = new CityBuildingSwap(
                        new CityBuildingSwapExpected(
                            expected.GetProperty("slot").GetInt32(),
                            expected.GetProperty("model").GetString(),
                            expected.GetProperty("x").GetSingle(),
                            expected.GetProperty("y").GetSingle(),
                            expected.GetProperty("z").GetSingle(),
                            expected.GetProperty("turns").GetInt32()),
                        item.GetProperty("model").GetString());
                }
                // The engine receives the recipe together with an uppercase hex SHA-256 of the
                // exact UTF-8 request text, 64 characters long. Any change to whitespace or key
                // order gives a different hash.
                report = _engine.ApplyCityBuildingSwaps(
                    new CityBuildingSwapRecipe(
                        root.GetProperty("key").GetString(), values,
                        hasWorldToken ? worldToken.GetString() : null),
                    Convert.ToHexString(SHA256.HashData(
                        Encoding.UTF8.GetBytes(json))));
                // The browser UI is refreshed only when the engine reports a change, not when the
                // recipe was already applied or rejected.
                if (report.Changed) InvalidateBrowserUi();
            } catch (Exception exception) when (exception is JsonException
                                                || exception is FormatException
                                                || exception is InvalidOperationException
                                                || exception is OverflowException
                                                || exception is ArgumentException) {
                report = Fail("Dit bestand bevat ongeldige of onbekende gebouwgegevens; niets is vervangen.");
            }
            return BuildingSwapsJson(report);
        }

        /// <summary>
        /// Serialises a swap report. The writer is disposed before reading the stream so all
        /// buffered output has been flushed into it.
        /// </summary>
        private static string BuildingSwapsJson(CityBuildingSwapReport report) {
            using MemoryStream stream = new();
            using (Utf8JsonWriter writer = new(stream)) {
                writer.WriteStartObject();
                writer.WriteBoolean("ok", report.Ok);
                writer.WriteBoolean("changed", report.Changed);
                writer.WriteBoolean("alreadyApplied", report.AlreadyApplied);
                writer.WriteString("message", report.Message);
                writer.WriteNumber("swaps", report.Swaps);
                // A constant 1 is always written, so the browser can see that this endpoint exists
                // regardless of the outcome.
                writer.WriteNumber("buildingSwapSupport", 1);
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>Apply one complete starter-city dressing recipe.</summary>
        public string ApplyCityDressing(string json) {
            // Builds a failure report with all counts zero, null skips and the given message.
            CityDressingReport Fail(string message) => new(
                false, false, false, message, 0, 0, 0, 0, null, 0, 0, 0);
            if (_engine == null || SharedRoom) return DressingJson(Fail(
                "Kustaanvulling is alleen beschikbaar in je eigen lokale startstad."));
            // The same character and UTF-8 byte double check as for swaps, here against
            // DressingMaximumJsonBytes.
            if (string.IsNullOrEmpty(json) || json.Length > DressingMaximumJsonBytes
                || Encoding.UTF8.GetByteCount(json) > DressingMaximumJsonBytes) {
                return DressingJson(Fail("Dit kustbestand is leeg of te groot."));
            }
            CityDressingReport report;
            try {
                using JsonDocument document = JsonDocument.Parse(json,
                    new JsonDocumentOptions { MaxDepth = 8 });
                JsonElement root = document.RootElement;
                // replacements and streetRoads count as one group. If either is present, both
                // become required keys through DressingKeys below.
                bool hasReplacements = root.TryGetProperty(
                    "replacements", out _) || root.TryGetProperty("streetRoads", out _);
                bool hasBuildings = root.TryGetProperty("buildings", out _);
                bool hasVerge = root.TryGetProperty("verge", out _);
                // These five keys are always required. Optional groups are appended only when the
                // root actually contains them.
                List<string> names = new() {
                    "format", "key", "patches", "props", "landmarks"
                };
                if (hasReplacements) {
                    names.Add("replacements");
                    names.Add("streetRoads");
                }
                if (hasBuildings) names.Add("buildings");
                if (hasVerge) names.Add("verge");
                // The root must hold exactly the computed key set, with no extras and no
                // duplicates.
                DressingKeys(root, names.ToArray());
                if (root.GetProperty("format").GetString()
                    != "funcraft-city-dressing-v1") throw new FormatException();
                // Each top-level array is checked to be an array within its own Simulation cap
                // before any element is read.
                JsonElement patchItems = DressingArray(root, "patches", Simulation.DressingMaximumPatches);
                JsonElement propItems = DressingArray(root, "props", Simulation.DressingMaximumProps);
                JsonElement landmarkItems = DressingArray(root, "landmarks", Simulation.DressingMaximumLandmarks);
                List<CityDressingPatch> patches = new();
                // The cell cap applies to the running total across all patches, not just per
                // patch. For example, patches of 60 and 50 cells total 110 and fail whenever the
                // cap is below 110.
                int cellCount = 0;
                foreach (JsonElement item in patchItems.EnumerateArray()) {
                    DressingKeys(item, "id", "cells");
                    JsonElement cellItems = DressingArray(item, "cells", Simulation.DressingMaximumCells);
                    cellCount += cellItems.GetArrayLength();
                    if (cellCount > Simulation.DressingMaximumCells) throw new FormatException();
                    List<CityDressingCell> cells = new();
                    foreach (JsonElement row in cellItems.EnumerateArray()) {
                        // A cell must be a five-element array whose fourth entry is a ground name
                        // that CityGrounds accepts. A non-string there throws
                        // InvalidOperationException from GetString, which is also caught.
                        if (row.ValueKind != JsonValueKind.Array
                            || row.GetArrayLength() != 5
                            || !CityGrounds.TryParse(row[3].GetString(), out CityGround value)) {
                            throw new FormatException();
                        }
                        // Entries 0, 1, 2 and 4 are read as integers in that order, with the
                        // parsed ground placed between them.
                        cells.Add(new CityDressingCell(row[0].GetInt32(), row[1].GetInt32(),
                            row[2].GetInt32(), value, row[4].GetInt32()));
                    }
                    patches.Add(new CityDressingPatch(item.GetProperty("id").GetString(),
                        cells.ToArray()));
                }
                List<CityDressingProp> props = new();
                foreach (JsonElement row in propItems.EnumerateArray()) {
                    // Props and landmarks use integer coordinates. Verge props below use floats
                    // checked to be finite.
                    DressingKeys(row, "kind", "x", "z", "variant", "turns");
                    props.Add(new CityDressingProp(
                        row.GetProperty("kind").GetString(),
                        row.GetProperty("x").GetInt32(), row.GetProperty("z").GetInt32(),
                        row.GetProperty("variant").GetInt32(), row.GetProperty("turns").GetInt32()));
                }
                List<CityDressingLandmark> landmarks = new();
                foreach (JsonElement row in landmarkItems.EnumerateArray()) {
                    DressingKeys(row, "model", "x", "z", "turns");
                    landmarks.Add(new CityDressingLandmark(row.GetProperty("model").GetString(),
                        row.GetProperty("x").GetInt32(), row.GetProperty("z").GetInt32(),
                        row.GetProperty("turns").GetInt32()));
                }
                // Buildings reuse the landmark record and are optional. When the key is absent, an
                // empty array goes into the recipe.
                List<CityDressingLandmark> buildings = new();
                if (hasBuildings) {
                    JsonElement buildingItems = DressingArray(root, "buildings", Simulation.DressingMaximumBuildings);
                    foreach (JsonElement row in buildingItems.EnumerateArray()) {
                        DressingKeys(row, "model", "x", "z", "turns");
                        buildings.Add(new CityDressingLandmark(
                            row.GetProperty("model").GetString(),
                            row.GetProperty("x").GetInt32(), row.GetProperty("z").GetInt32(),
                            row.GetProperty("turns").GetInt32()));
                    }
                }
                // Verge is the one group passed as null when absent rather than as an empty array,
                // so the recipe can tell "not supplied" from "supplied empty".
                List<CityDressingVergeProp> verge = new();
                if (hasVerge) {
                    JsonElement vergeItems = DressingArray(root, "verge", Simulation.DressingMaximumVerge);
                    foreach (JsonElement row in vergeItems.EnumerateArray()) {
                        // Accepts only JSON numbers that fit a finite float. Strings holding
                        // numbers and values that overflow to infinity both throw FormatException.
                        float Coordinate(string name) {
                            JsonElement value = row.GetProperty(name);
                            if (value.ValueKind != JsonValueKind.Number) throw new FormatException();
                            float result = value.GetSingle();
                            if (!float.IsFinite(result)) throw new FormatException();
                            return result;
                        }
                        DressingKeys(row, "kind", "x", "z", "variant", "turns");
                        verge.Add(new CityDressingVergeProp(
                            row.GetProperty("kind").GetString(), Coordinate("x"), Coordinate("z"),
                            row.GetProperty("variant").GetInt32(), row.GetProperty("turns").GetInt32()));
                    }
                }
                List<CityDressingReplacement> replacements = new();
                List<CityDressingExpectedRoad> roads = new();
                // Each replacement pairs a full snapshot of the expected existing prop with the
                // target road id, kind and variant. The engine can then match what is actually
                // placed before replacing it.
                if (hasReplacements) {
                    JsonElement replacementItems = DressingArray(root, "replacements", Simulation.DressingMaximumReplacements);
                    foreach (JsonElement row in replacementItems.EnumerateArray()) {
                        DressingKeys(row, "expected", "roadId", "kind", "variant");
                        JsonElement expected = row.GetProperty("expected");
                        DressingKeys(expected, "id", "kind", "variant",
                            "studX", "plateY", "studZ", "turns");
                        replacements.Add(new CityDressingReplacement(
                            new CityDressingExpectedProp(expected.GetProperty("id").GetInt32(),
                                expected.GetProperty("kind").GetString(),
                                expected.GetProperty("variant").GetInt32(),
                                expected.GetProperty("studX").GetInt32(),
                                expected.GetProperty("plateY").GetInt32(),
                                expected.GetProperty("studZ").GetInt32(),
                                expected.GetProperty("turns").GetInt32()),
                            row.GetProperty("roadId").GetInt32(),
                            row.GetProperty("kind").GetString(),
                            row.GetProperty("variant").GetInt32()));
                    }
                    // streetRoads is required with replacements and has its own cap. Each road
                    // entry must have exactly its ten fields, with green as a JSON boolean.
                    JsonElement roadItems = DressingArray(root, "streetRoads", Simulation.DressingMaximumStreetRoads);
                    foreach (JsonElement row in roadItems.EnumerateArray()) {
                        DressingKeys(row, "id", "kind", "shape", "x0", "z0",
                            "x1", "z1", "bendX", "bendZ", "green");
                        roads.Add(new CityDressingExpectedRoad(row.GetProperty("id").GetInt32(),
                            row.GetProperty("kind").GetString(),
                            row.GetProperty("shape").GetString(),
                            row.GetProperty("x0").GetInt32(), row.GetProperty("z0").GetInt32(),
                            row.GetProperty("x1").GetInt32(), row.GetProperty("z1").GetInt32(),
                            row.GetProperty("bendX").GetInt32(), row.GetProperty("bendZ").GetInt32(),
                            row.GetProperty("green").GetBoolean()));
                    }
                }
                // Optional groups that were absent arrive as empty arrays, except verge, which
                // arrives as null.
                CityDressingRecipe recipe = new(root.GetProperty("key").GetString(),
                    patches.ToArray(), props.ToArray(), landmarks.ToArray(),
                    replacements.ToArray(), roads.ToArray(), buildings.ToArray(),
                    hasVerge ? verge.ToArray() : null);
                // The hash covers the exact request text, as in the swap path, so identical
                // resubmissions produce the same value.
                string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
                report = _engine.ApplyCityDressing(recipe, hash);
                if (report.Changed) InvalidateBrowserUi();
            } catch (Exception exception) when (exception is JsonException
                                                || exception is FormatException
                                                || exception is InvalidOperationException
                                                || exception is OverflowException
                                                || exception is ArgumentException) {
                report = Fail("Dit kustbestand heeft ongeldige of onbekende gegevens; niets is toegepast.");
            }
            return DressingJson(report);
        }
        /// <summary>
        /// Requires value to be an object whose property names are exactly the allowed set. Each
        /// name must appear once, and nothing outside the set may appear.
        /// </summary>
        private static void DressingKeys(JsonElement value, params string[] allowed) {
            if (value.ValueKind != JsonValueKind.Object) throw new FormatException();
            HashSet<string> names = new(StringComparer.Ordinal);
            foreach (JsonProperty property in value.EnumerateObject()) {
                if (!allowed.Contains(property.Name, StringComparer.Ordinal)
                    || !names.Add(property.Name)) throw new FormatException();
            }
            // After the loop every seen name is allowed and unique, so equal counts mean all are
            // present. For example, allowed {a, b, c} with only {a, b} seen gives 2 against 3 and
            // throws.
            if (names.Count != allowed.Length) throw new FormatException();
        }

        /// <summary>
        /// Fetches a required array property and rejects it if it is not an array or holds more
        /// than maximum elements. Callers run DressingKeys first, so the property is known to
        /// exist.
        /// </summary>
        private static JsonElement DressingArray(JsonElement parent, string name, int maximum) {
            JsonElement value = parent.GetProperty(name);
            if (value.ValueKind != JsonValueKind.Array || value.GetArrayLength() > maximum) throw new FormatException();
            return value;
        }

        /// <summary>
        /// Serialises a dressing report, with a constant support flag for buildings and for verge,
        /// and the per-category counts.
        /// </summary>
        private static string DressingJson(CityDressingReport report) {
            using MemoryStream stream = new();
            using (Utf8JsonWriter writer = new(stream)) {
                writer.WriteStartObject();
                writer.WriteBoolean("ok", report.Ok);
                writer.WriteBoolean("changed", report.Changed);
                writer.WriteBoolean("alreadyApplied", report.AlreadyApplied);
                writer.WriteString("message", report.Message);
                writer.WriteNumber("buildingSupport", 1);
                writer.WriteNumber("vergeSupport", 1);
                writer.WriteNumber("verge", report.Verge);
                writer.WriteNumber("cells", report.Cells);
                writer.WriteNumber("patches", report.Patches);
                writer.WriteNumber("props", report.Props);
                writer.WriteNumber("landmarks", report.Landmarks);
                writer.WriteNumber("replaced", report.Replaced);
                writer.WriteNumber("buildings", report.Buildings);
                writer.WriteStartArray("skipped");
                // A null skip list is written as an empty array, so "skipped" is always present.
                foreach (CityDressingSkip skip in report.Skipped ?? []) {
                    writer.WriteStartObject(); writer.WriteString("id", skip.Id);
                    writer.WriteString("reason", skip.Reason); writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            // GetBuffer avoids copying, but the buffer can be longer than the data, so only the
            // first Length bytes are decoded.
            return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
        }

        /// <summary>The named citizens near local ground under the town camera.</summary>
        public string CityLifeText(float radius) =>
            SharedRoom || _engine == null ? "" : _engine.CityLifeText(radius);

        /// <summary>
        /// Returns "" in a shared room or without an engine, as CityLifeText does.
        /// </summary>
        public string CityPickText() => SharedRoom || _engine == null ? "" : _engine.CityPickText();

        /// <summary>
        /// Same strict float read as the verge Coordinate helper. It rejects non-numbers and
        /// anything that is not finite.
        /// </summary>
        private static float LandscapeNumber(JsonElement row, string name) {
            JsonElement value = row.GetProperty(name);
            if (value.ValueKind != JsonValueKind.Number) throw new FormatException();
            float result = value.GetSingle();
            if (!float.IsFinite(result)) throw new FormatException();
            return result;
        }

        /// <summary>
        /// Serialises a landscape-ops report. It uses the same GetBuffer slicing and the same
        /// empty-array handling of null skips as DressingJson.
        /// </summary>
        private static string LandscapeOpsJson(CityLandscapeOpsReport report) {
            using MemoryStream stream = new();
            using (Utf8JsonWriter writer = new(stream)) {
                writer.WriteStartObject();
                writer.WriteBoolean("ok", report.Ok);
                writer.WriteBoolean("changed", report.Changed);
                writer.WriteBoolean("alreadyApplied", report.AlreadyApplied);
                writer.WriteString("message", report.Message);
                writer.WriteNumber("landscapeOpsSupport", 1);
                writer.WriteNumber("cells", report.Cells);
                writer.WriteNumber("ops", report.Ops);
                writer.WriteNumber("props", report.Props);
                // The undo label is the fixed Simulation constant, not a value taken from the
                // report.
                writer.WriteString("undoLabel", Simulation.LandscapeOpsLabel);
                writer.WriteStartArray("skipped");
                foreach (CityLandscapeOpsSkip skip in report.Skipped ?? []) {
                    writer.WriteStartObject(); writer.WriteString("id", skip.Id);
                    writer.WriteString("reason", skip.Reason); writer.WriteEndObject();
                }
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
        }

        /// <summary>
        /// Collider state is only queried on a local engine. Otherwise a failure object with a
        /// fixed message is serialised through the same OwnColliderJson writer.
        /// </summary>
        public string CityOwnModelCollidersState() => OwnColliderJson(_engine == null || SharedRoom
            ? OwnColliderFailure("Eigen modelvormen zijn alleen lokaal beschikbaar.")
            : _engine.CityOwnModelCollidersState());
    }
}
