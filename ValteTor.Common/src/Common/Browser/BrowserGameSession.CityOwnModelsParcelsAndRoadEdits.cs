/*
 * Turns browser JSON requests into changes to the local city, and reports the city's current state
 * back as JSON. Each apply or declare method does the same steps in order. It bounds the input
 * size, parses with a depth limit and checks exact key sets. It then builds a typed request for
 * the engine or for CityOwnModels, and writes the resulting state or report back as JSON. Listed
 * parse and format exceptions become an ok=false reply, and InvalidateBrowserUi runs only when
 * something actually changed. The read-only methods return parcel-prep and road-build snapshots, a
 * prop revision key and a sorted text dump of props.
 */
using ValteTor.Core;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Numerics;
using System.Security.Cryptography;

namespace ValteTor.Common.Browser
{
public sealed partial class BrowserGameSession
{
        /// <summary>Applies exact owner colliders only after their digests verify against the current simulation.</summary>
public string ApplyCityOwnModelColliders(string? json)
{
// Builds the failure reply from the engine's current collider state, so a refusal still carries
// the current token, revision, instances and models. It dereferences _engine, so it may only run
// after the null and shared-room check below; that check uses OwnColliderFailure instead.
CityOwnModelColliderState Fail(string message)
    => _engine!.CityOwnModelCollidersState() with { Ok = false, Changed = false, Message = message };
if (_engine == null || SharedRoom)
    return OwnColliderJson(OwnColliderFailure("Eigen modelvormen zijn alleen lokaal beschikbaar."));
// The character length is checked before counting UTF-8 bytes, because one character can take
// several bytes; both counts must stay within the limit.
if (string.IsNullOrEmpty(json) || json.Length > OwnColliderMaximumJsonBytes || Encoding.UTF8.GetByteCount(json) > OwnColliderMaximumJsonBytes)
    return OwnColliderJson(Fail("Het bestand met eigen modelvormen is leeg of te groot."));
try
{
    using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 8 });
    var root = document.RootElement;
    // The root must hold exactly these five keys, each once; an extra, missing or repeated key
    // throws FormatException, which the filter below turns into a failure reply.
    OwnColliderKeys(root, "format", "worldToken", "expectedRevision", "expectedInstances", "models");
    if (root.GetProperty("format").GetString() != "funcraft-own-model-colliders-v1")
        throw new FormatException();
    var modelsElement = root.GetProperty("models");
    // At most 16 models are accepted per request.
    if (modelsElement.ValueKind != JsonValueKind.Array || modelsElement.GetArrayLength() > 16)
        throw new FormatException();
    var models = new List<CityOwnModelColliderDefinition>();
    var boxes = 0;
    foreach (var element in modelsElement.EnumerateArray())
    {
        var hasOwners = element.TryGetProperty("owners", out var ownersElement);
        OwnColliderKeys(element, hasOwners
            ? new[] { "id", "rowCount", "rowsSha256", "boxes", "owners" }
            : new[] { "id", "rowCount", "rowsSha256", "boxes" });
        var boxesElement = element.GetProperty("boxes");
        // The += inside the condition keeps a running box total across all models, capped at 8192.
        // For example, models with 5000 and then 4000 boxes reach 9000 on the second model and are
        // rejected.
        if (boxesElement.ValueKind != JsonValueKind.Array || (boxes += boxesElement.GetArrayLength()) > 8192)
            throw new FormatException();
        var parsed = new List<CityOwnModelColliderBox>();
        foreach (var box in boxesElement.EnumerateArray())
        {
            // Each box is six numbers: min x, y, z, then max x, y, z. A non-numeric entry makes
            // GetSingle throw, and the filter below catches that.
            if (box.ValueKind != JsonValueKind.Array || box.GetArrayLength() != 6)
                throw new FormatException();
            parsed.Add(new CityOwnModelColliderBox(
                new Vector3(box[0].GetSingle(), box[1].GetSingle(), box[2].GetSingle()),
                new Vector3(box[3].GetSingle(), box[4].GetSingle(), box[5].GetSingle())));
        }
        int[]? owners = null;
        if (hasOwners)
        {
            // When owners is present it must have exactly one entry per box, in box order.
            if (ownersElement.ValueKind != JsonValueKind.Array || ownersElement.GetArrayLength() != parsed.Count)
                throw new FormatException();
            owners = ownersElement.EnumerateArray().Select(value => value.GetInt32()).ToArray();
        }
        models.Add(new CityOwnModelColliderDefinition(
            element.GetProperty("id").GetString()!, element.GetProperty("rowCount").GetInt32(),
            element.GetProperty("rowsSha256").GetString()!, parsed.ToArray(), owners));
    }
    var request = new CityOwnModelColliderRequest(
        root.GetProperty("worldToken").GetString()!, root.GetProperty("expectedRevision").GetString()!,
        root.GetProperty("expectedInstances").GetString()!, models.ToArray());
    // The engine compares the tokens, revision, instances and row digests against the running
    // simulation. Only a reported change refreshes the UI.
    var state = _engine.ApplyCityOwnModelColliders(request);
    if (state.Changed)
        InvalidateBrowserUi();
    return OwnColliderJson(state);
}
catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or OverflowException or ArgumentException)
{
    // Only the listed exception types become this reply; any other exception propagates to the
    // caller.
    return OwnColliderJson(Fail("Ongeldige, dubbele of onbekende eigen modelgegevens; niets is toegepast."));
}
}
/// <summary>
/// A refusal with no engine data: null token, revision and instances, and an empty model list.
/// </summary>
private static CityOwnModelColliderState OwnColliderFailure(string message) =>
    new(false, false, message, null, null, null, Array.Empty<CityOwnModelColliderDefinition>());
/// <summary>
/// Rejects a non-object value, any name not in allowed, and any repeated name, since JsonDocument
/// itself keeps duplicate properties. The final count check catches missing keys. For example, with
/// four allowed keys, an object holding only id, rowCount and boxes leaves seen at 3, so it throws.
/// </summary>
private static void OwnColliderKeys(JsonElement value, params string[] allowed)
{
if (value.ValueKind != JsonValueKind.Object)
    throw new FormatException();
var seen = new HashSet<string>(StringComparer.Ordinal);
foreach (var property in value.EnumerateObject())
    if (!allowed.Contains(property.Name, StringComparer.Ordinal) || !seen.Add(property.Name))
        throw new FormatException();
if (seen.Count != allowed.Length)
    throw new FormatException();
}
/// <summary>
/// Writes the state in the request's shape. Null string fields are written as JSON null, and owners
/// is written only when a model has them.
/// </summary>
private static string OwnColliderJson(CityOwnModelColliderState state)
{
using var stream = new MemoryStream();
using (var writer = new Utf8JsonWriter(stream))
{
    writer.WriteStartObject();
    writer.WriteBoolean("ok", state.Ok);
    writer.WriteBoolean("changed", state.Changed);
    writer.WriteString("message", state.Message);
    writer.WriteString("worldToken", state.WorldToken);
    writer.WriteString("revision", state.Revision);
    writer.WriteString("instances", state.Instances);
    writer.WriteStartArray("models");
    foreach (var model in state.Models)
    {
        writer.WriteStartObject();
        writer.WriteString("id", model.Id);
        writer.WriteNumber("rowCount", model.RowCount);
        writer.WriteString("rowsSha256", model.RowsSha256);
        writer.WriteStartArray("boxes");
        foreach (var box in model.Boxes)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(box.Min.X); writer.WriteNumberValue(box.Min.Y); writer.WriteNumberValue(box.Min.Z);
            writer.WriteNumberValue(box.Max.X); writer.WriteNumberValue(box.Max.Y); writer.WriteNumberValue(box.Max.Z);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        if (model.Owners != null)
        {
            writer.WriteStartArray("owners");
            foreach (var owner in model.Owners)
                writer.WriteNumberValue(owner);
            writer.WriteEndArray();
        }
        writer.WriteEndObject();
    }
    writer.WriteEndArray();
    writer.WriteEndObject();
}
// The writer is disposed (and so flushed) before this line, at the end of the using block.
// GetBuffer can be longer than the data, so only stream.Length bytes are decoded.
return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
}

/// <summary>
/// The JSON reply of DeclareCityOwnScene. A null id is written as JSON null, for a probe or a
/// refused declaration.
/// </summary>
private static string OwnSceneJson(bool ok, string message, bool changed, string? id, int boxes, int unparked)
{
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
        writer.WriteStartObject();
        writer.WriteBoolean("ok", ok);
        writer.WriteBoolean("changed", changed);
        writer.WriteString("message", message);
        if (id is null) writer.WriteNull("id");
        else writer.WriteString("id", id);
        writer.WriteNumber("boxes", boxes);
        writer.WriteNumber("unparked", unparked);
        writer.WriteEndObject();
    }
    return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
}

/// <summary>Declares one owner scene definition with its boxes and optional family.</summary>
public string DeclareCityOwnScene(string? json)
{
// A failed declaration always reports a null id and zero counts.
string Fail(string message) => OwnSceneJson(false, message, false, null, 0, 0);
if (string.IsNullOrEmpty(json) || json.Length > OwnSceneMaximumJsonBytes || Encoding.UTF8.GetByteCount(json) > OwnSceneMaximumJsonBytes)
    return Fail("Deze scène is leeg of te groot.");
try
{
    using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
    var root = document.RootElement;
    // format is read before any key check, so a missing format raises KeyNotFoundException; that
    // is why this method's filter also lists that type.
    if (root.ValueKind != JsonValueKind.Object || root.GetProperty("format").GetString() != "funcraft-city-own-scene-v1")
        throw new FormatException();
    // A capability probe only reports support and declares nothing.
    if (root.TryGetProperty("probe", out var probe))
    {
        // A probe may hold only format and probe, and probe must be the literal true; "probe":
        // false is rejected.
        DressingKeys(root, "format", "probe");
        if (probe.ValueKind != JsonValueKind.True)
            throw new FormatException();
        return OwnSceneJson(true, "Scènes kunnen uit gegevens worden gedeclareerd.", false, null, 0, 0);
    }
    var hasFamily = root.TryGetProperty("family", out var familyElement);
    // family is optional, so the required key set depends on whether it is present.
    DressingKeys(root, hasFamily
        ? new[] { "format", "id", "family", "boxes" }
        : new[] { "format", "id", "boxes" });
    var id = root.GetProperty("id").GetString()!;
    string? family = null;
    if (hasFamily)
    {
        // A family that is JSON null or a non-string is rejected rather than treated as absent.
        if (familyElement.ValueKind is not JsonValueKind.String)
            throw new FormatException();
        family = familyElement.GetString();
    }
    // The boxes array is read with CityOwnModels.MaximumDeclaredBoxes passed as its bound.
    var boxesElement = DressingArray(root, "boxes", CityOwnModels.MaximumDeclaredBoxes);
    var boxes = new List<(Vector3 Min, Vector3 Max)>(boxesElement.GetArrayLength());
    foreach (var row in boxesElement.EnumerateArray())
    {
        if (row.ValueKind != JsonValueKind.Array || row.GetArrayLength() != 6)
            throw new FormatException();
        var values = new float[6];
        var index = 0;
        foreach (var value in row.EnumerateArray())
        {
            // Every coordinate must be a JSON number with a finite single value, so NaN and
            // infinity never reach TryDeclare.
            if (value.ValueKind != JsonValueKind.Number)
                throw new FormatException();
            values[index] = value.GetSingle();
            if (!float.IsFinite(values[index]))
                throw new FormatException();
            index++;
        }
        // No min/max ordering is checked here; the first three values become Min and the last
        // three Max.
        boxes.Add((new Vector3(values[0], values[1], values[2]), new Vector3(values[3], values[4], values[5])));
    }
    // TryDeclare decides acceptance. A repeat of an existing declaration returns true with changed
    // false, and is reported as success.
    if (!CityOwnModels.TryDeclare(id, boxes, family, out var changed, out var message))
        return Fail(message);
    // This method never checks for an engine or a shared room; without an engine or world it still
    // declares and reports zero unparked sets. The UI refreshes only when at least one town set
    // was unparked.
    var unparked = _engine?.World?.UnparkPlacedTownSets() ?? 0;
    if (unparked > 0)
        InvalidateBrowserUi();
    return OwnSceneJson(true, changed ? "Scène gedeclareerd." : "Deze scène was al gedeclareerd.", changed, id, boxes.Count, unparked);
}
catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or OverflowException or ArgumentException or KeyNotFoundException)
{
    return Fail("Deze scène heeft ongeldige of onbekende gegevens; niets is gedeclareerd.");
}
}
/// <summary>Returns the ground revision and parcel scene snapshot as JSON.</summary>
public string CityParcelPrepState()
{
// Outside a local engine, a fixed refusal is returned with a null token, revision 0 and a null
// snapshot.
var state = _engine == null || SharedRoom
    ? new CityParcelPrepState(false, "Terreinvoorbereiding werkt alleen in je eigen lokale stad.", null, 0, null)
    : _engine.GetCityParcelPrepState();
return ParcelPrepJson(writer =>
{
    writer.WriteBoolean("ok", state.Ok);
    writer.WriteString("message", state.Message);
    writer.WriteString("worldToken", state.WorldToken);
    writer.WriteNumber("terrainRevision", state.TerrainRevision);
    writer.WriteString("sceneSnapshot", state.SceneSnapshot);
}); }
/// <summary>Applies one same-world terrain package after validating it.</summary>
public string ApplyCityParcelPrep(string? json)
{
// A failure reports no change, not already applied, and zero cells, props and forest regions.
CityParcelPrepReport Fail(string error) => new(false, false, false, error, 0, 0, 0);
CityParcelPrepReport report;
if (_engine == null || SharedRoom)
    report = Fail("Terreinvoorbereiding werkt alleen in je eigen lokale stad.");
else if (string.IsNullOrEmpty(json) || json.Length > 16_384 || Encoding.UTF8.GetByteCount(json) > 16_384)
    report = Fail("Dit terreinbestand is leeg of te groot.");
else
{
    try
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
        var root = document.RootElement;
        // Exact key sets are enforced at all three levels (root, area and corridor) before any
        // value is read.
        DressingKeys(root, "format", "key", "worldToken", "expectedTerrainRevision", "expectedScene", "area", "corridor");
        if (root.GetProperty("format").GetString() != "funcraft-city-parcel-prep-v1") throw new FormatException();
        var area = root.GetProperty("area");
        DressingKeys(area, "x0", "z0", "x1", "z1", "height");
        var corridor = root.GetProperty("corridor");
        DressingKeys(corridor, "x0", "z0", "x1", "z1", "startHeight", "endHeight", "width");
        // Area and corridor coordinates and heights must be whole 32-bit integers, while width is
        // a single. The engine checks the world token, expected terrain revision and expected
        // scene.
        report = _engine!.ApplyCityParcelPrep(new CityParcelPrepRequest(
            root.GetProperty("key").GetString()!,
            root.GetProperty("worldToken").GetString()!,
            root.GetProperty("expectedTerrainRevision").GetInt64(),
            root.GetProperty("expectedScene").GetString()!,
            new CityParcelArea(
                area.GetProperty("x0").GetInt32(), area.GetProperty("z0").GetInt32(),
                area.GetProperty("x1").GetInt32(), area.GetProperty("z1").GetInt32(), area.GetProperty("height").GetInt32()),
            new CityParcelCorridor(
                corridor.GetProperty("x0").GetInt32(), corridor.GetProperty("z0").GetInt32(),
                corridor.GetProperty("x1").GetInt32(), corridor.GetProperty("z1").GetInt32(),
                corridor.GetProperty("startHeight").GetInt32(), corridor.GetProperty("endHeight").GetInt32(), corridor.GetProperty("width").GetSingle())));
        if (report.Changed)
            InvalidateBrowserUi();
    }
    catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or OverflowException or ArgumentException)
    {
        report = Fail("Dit terreinbestand bevat ongeldige of onbekende gegevens; niets is aangepast.");
    }
}
// Every path sets report, so the reply always has the same shape, whether it was refused, failed
// to parse or was applied.
return ParcelPrepJson(writer =>
{
    writer.WriteBoolean("ok", report.Ok);
    writer.WriteBoolean("changed", report.Changed);
    writer.WriteBoolean("alreadyApplied", report.AlreadyApplied);
    writer.WriteString("message", report.Message);
    writer.WriteNumber("cells", report.Cells);
    writer.WriteNumber("removedProps", report.RemovedProps);
    writer.WriteNumber("forestRegions", report.ForestRegions);
});
}
/// <summary>
/// The callback's fields go first, and then the fixed support marker and the height-semantics
/// string are appended. Every parcel reply therefore ends with the same two fields.
/// </summary>
private static string ParcelPrepJson(Action<Utf8JsonWriter> write)
{
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
        writer.WriteStartObject();
        write(writer);
        writer.WriteNumber("parcelPrepSupport", 1);
        writer.WriteString("heightSemantics", "cell-height; surface=height+1");
        writer.WriteEndObject();
    }
    // ToArray copies exactly the written bytes, so no length slice is needed here.
    return Encoding.UTF8.GetString(stream.ToArray());
}
/// <summary>Revision key of the city's props: scenery identity, world seed, scenery revision and prop count.</summary>
public string CityPropRevision()
{
    var world = _engine?.World;
    // Without an engine, world or scenery, the key is the empty string.
    if (world?.Scenery is not { } scenery)
        return "";
    // Invariant formatting keeps the key the same across cultures. It changes whenever identity,
    // seed, revision or prop count changes.
    return FormattableString.Invariant($"{scenery.Identity}|{world.Seed}|{scenery.Revision}|{scenery.Count}");
}
/// <summary>Complete deterministic visual record of city-owned props, including adjacent exact duplicates.</summary>
public string CityPropKeys(string? kindPrefix)
{
    var world = _engine?.World;
    // Returns empty unless scenery has at least one prop, no more than 32768 props, and the world
    // seed equals 94071.
    if (world?.Scenery is not { } scenery || scenery.Count <= 0 || world.Seed != 94071 || scenery.Count > 32768)
        return "";
    // A null prefix becomes empty, which matches every prop name.
    kindPrefix ??= "";
    // The capacity guesses about 28 characters per row and caps the estimate at 4096 rows, so a
    // large scenery does not pre-allocate too much.
    var rows = new StringBuilder(Math.Min(scenery.Count, 4096) * 28);
    // Sorting by Id makes the output deterministic. Every matching prop gets its own
    // newline-terminated row, so exact duplicates appear as adjacent repeated rows.
    foreach (var prop in scenery.All.OrderBy(prop => prop.Id))
    {
        var name = CityProps.Name(prop.Kind);
        if (name.StartsWith(kindPrefix, StringComparison.Ordinal))
            rows.Append(FormattableString.Invariant($"{name}|{prop.Variant}|{prop.StudX}|{prop.PlateY}|{prop.StudZ}|{prop.Turn}")).Append('\n');
    }
    return rows.ToString();
}
/// <summary>Digest-shaped JSON so future browsers can detect support before requesting an edit.</summary>
public string CityRoadBuildState()
{
    // Outside a local engine, a refusal is returned with null token and snapshot and zero revision
    // and road count.
    var state = _engine == null || SharedRoom
        ? new CityRoadBuildState(false, "Nieuwe wegen zijn alleen lokaal beschikbaar.", null, null, 0, 0)
        : _engine.GetCityRoadBuildState();
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
        writer.WriteStartObject();
        writer.WriteBoolean("ok", state.Ok);
        writer.WriteString("message", state.Message);
        // Both support markers are constant 1, whether or not the state is ok.
        writer.WriteNumber("roadBuildSupport", 1);
        writer.WriteNumber("roadBuildStarterPropSupport", 1);
        writer.WriteString("worldToken", state.WorldToken);
        writer.WriteString("roadSnapshot", state.RoadSnapshot);
        writer.WriteNumber("terrainRevision", state.TerrainRevision);
        writer.WriteNumber("roadCount", state.RoadCount);
        writer.WriteEndObject();
    }
    return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
}
private static string RoadBuildJson(CityRoadBuildReport report)
{
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
        writer.WriteStartObject();
        writer.WriteBoolean("ok", report.Ok);
        writer.WriteBoolean("changed", report.Changed);
        writer.WriteBoolean("alreadyApplied", report.AlreadyApplied);
        writer.WriteString("message", report.Message);
        writer.WriteNumber("roads", report.Roads);
        writer.WriteNumber("removedProps", report.RemovedProps);
        writer.WriteNumber("roadBuildSupport", 1);
        writer.WriteNumber("roadBuildStarterPropSupport", 1);
        writer.WriteEndObject();
    }
    return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
}
/// <summary>Applies one bounded, same-world local road recipe and its optional starter-prop support.</summary>
public string ApplyCityRoadEdits(string? json)
{
    // A failure reports no change, not already applied, and zero roads.
    CityRoadEditReport Fail(string text) => new(false, false, false, text, 0);
    if (_engine == null || SharedRoom)
        return RoadEditsJson(Fail("Wegen aanpassen kan alleen in je eigen lokale startstad."));
    if (string.IsNullOrEmpty(json) || json.Length > RoadEditsMaximumJsonBytes || Encoding.UTF8.GetByteCount(json) > RoadEditsMaximumJsonBytes)
        return RoadEditsJson(Fail("Dit wegenbestand is leeg of te groot."));
    CityRoadEditReport report;
    try
    {
        using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 7 });
        var root = document.RootElement;
        // support and worldToken are optional, so the exact key list is built from the keys that
        // are present.
        var hasSupport = root.TryGetProperty("support", out var supportJson);
        var hasWorldToken = root.TryGetProperty("worldToken", out var worldTokenJson);
        var roadKeys = new List<string> { "format", "key", "roads" };
        if (hasSupport) roadKeys.Add("support");
        if (hasWorldToken) roadKeys.Add("worldToken");
        DressingKeys(root, roadKeys.ToArray());
        if (root.GetProperty("format").GetString() != "funcraft-city-road-edits-v1")
            throw new FormatException();
        // The roads array is read with 8 passed as its bound.
        var rows = DressingArray(root, "roads", 8);
        var replacements = new CityRoadReplacement[rows.GetArrayLength()];
        var index = 0;
        foreach (var row in rows.EnumerateArray())
        {
            // Each row must hold exactly an expected road and a desired road. The array is filled
            // in document order.
            DressingKeys(row, "expected", "desired");
            replacements[index++] = new CityRoadReplacement(
                ReadRoadEdit(row.GetProperty("expected")),
                ReadRoadEdit(row.GetProperty("desired")));
        }
        CityRoadEditSupport? support = null;
        if (hasSupport)
        {
            // Support coordinates go through RoadEditNumber, so they obey the same half-unit grid
            // and 4096 bound as road points.
            DressingKeys(supportJson, "model", "x", "y", "z", "turns");
            support = new CityRoadEditSupport(
                supportJson.GetProperty("model").GetString()!,
                RoadEditNumber(supportJson, "x"),
                RoadEditNumber(supportJson, "y"),
                RoadEditNumber(supportJson, "z"),
                supportJson.GetProperty("turns").GetInt32());
        }
        // The digest covers the raw request text, so only byte-identical resubmissions give the
        // same value; whitespace or key order changes it. The hex is uppercase.
        var requestDigest = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(json)));
        report = _engine!.ApplyCityRoadEdits(
            new CityRoadEditRecipe(
                root.GetProperty("key").GetString()!, replacements, support,
                hasWorldToken ? worldTokenJson.GetString()! : null),
            requestDigest);
        if (report.Changed)
            InvalidateBrowserUi();
    }
    catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or OverflowException or ArgumentException)
    {
        report = Fail("Dit wegenbestand heeft ongeldige of onbekende gegevens; niets is aangepast.");
    }
    return RoadEditsJson(report);
}
/// <summary>
/// Accepts only finite values within ±4096 that are whole multiples of 0.5. For example, 2.5
/// doubles to 5, which equals its truncation, so it passes. 2.25 doubles to 4.5, which truncates to
/// 4, so it is rejected. Values this small convert to float exactly.
/// </summary>
private static float RoadEditNumber(JsonElement row, string name)
{
    var value = row.GetProperty(name).GetDouble();
    if (!double.IsFinite(value) || Math.Abs(value) > 4096 || value * 2 != Math.Truncate(value * 2))
        throw new FormatException();
    return (float)value;
}
private static CityRoad ReadRoadEdit(JsonElement row)
{
    // Road coordinates are stored as whole half-units shifted by 16384, so a
    // negative input still yields a positive int; for example x = -1.5 becomes
    // 16384 - 3.
    int Coordinate(string name) => 16384 + (int)(RoadEditNumber(row, name) * 2f);
    // The key set is fixed for every shape, so a straight road must still send bendX and bendZ.
    DressingKeys(row, "id", "kind", "shape", "x0", "z0", "x1", "z1", "bendX", "bendZ", "green");
    // Unknown kind or shape names are rejected, and SignalArm roads cannot be written through this
    // path.
    if (!CityRoadNames.TryParse(row.GetProperty("kind").GetString(), out CityRoadKind kind) ||
        !CityRoadNames.TryParse(row.GetProperty("shape").GetString(), out CityRoadShape shape) ||
        shape == CityRoadShape.SignalArm)
        throw new FormatException();
    // Both bends are validated for every shape, so an out-of-range bend fails even when it is
    // unused. A straight road must send zero bends.
    var rawBendX = RoadEditNumber(row, "bendX");
    var rawBendZ = RoadEditNumber(row, "bendZ");
    if (shape == CityRoadShape.Straight && (rawBendX != 0f || rawBendZ != 0f))
        throw new FormatException();
    // With inputs within ±4096, each stored coordinate lies between 8192 and 24576. Only curves
    // keep their bend point; every other shape stores 0 for both bend values.
    return new CityRoad(
        row.GetProperty("id").GetInt32(), kind, shape, Coordinate("x0"), Coordinate("z0"), Coordinate("x1"),
        Coordinate("z1"), shape == CityRoadShape.Curve ? Coordinate("bendX") : 0,
        shape == CityRoadShape.Curve ? Coordinate("bendZ") : 0, row.GetProperty("green").GetBoolean());
}
private static string RoadEditsJson(CityRoadEditReport report)
{
    using var stream = new MemoryStream();
    using (var writer = new Utf8JsonWriter(stream))
    {
        writer.WriteStartObject();
        writer.WriteBoolean("ok", report.Ok);
        writer.WriteBoolean("changed", report.Changed);
        writer.WriteBoolean("alreadyApplied", report.AlreadyApplied);
        writer.WriteString("message", report.Message);
        // roadEditSupport is always 1, even in failure replies.
        writer.WriteNumber("roadEditSupport", 1);
        writer.WriteNumber("roads", report.Roads);
        writer.WriteEndObject();
    }
    return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
}
}
}
