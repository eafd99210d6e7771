/*
 * Holds a session's display preferences, the fixed lookup tables the browser side reads (games,
 * achievements, avatar labels, city tile sets), and small helpers that build failure reports, read
 * numbers out of JSON requests, write a JSON result for own city models and format pipe-separated
 * text rows. The static caches and the mesher lock are shared by every session in the process. The
 * failure builders only fill in a message, so callers can return them directly when a request is
 * rejected.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Numerics;
using System.Collections.Generic;
using ValteTor.Core;

namespace ValteTor.Common.Browser;

/// <summary>Transport-neutral browser game session backed by the shared core engine.</summary>
public sealed partial class BrowserGameSession
{
    /// <summary>
    /// Mutable display settings for one session, with their defaults set by the field initializers.
    /// Atlas is always set by the constructor, while Assets and VisualCapture start null until
    /// something assigns them.
    /// </summary>
    private sealed class DisplayState
    {
        public bool HighContrastUi;
        public bool ChristmasDecor;
        public bool DepthOfFieldEnabled;
        public int ViewDistance = 3;
        public int Sensitivity = 1;
        public int FovDeg = 70;
        public int UiScalePct = 100;
        public int RenderScalePct = 100;
        public int TextureQuality = 1;
        public int GraphicsPreset = 1;
        public int MapZoom = 1;
        public bool AutoViewDistance = true;
        public bool LightEffectsEnabled = true;
        public bool DistantTerrain = true;
        public bool BloomEnabled = true;
        public bool SoftEdgesEnabled = true;
        public bool WaterEffectsEnabled = true;
        public bool ColorGradingEnabled = true;
        public int FrameLimit = 60;
        public int BloomResolutionPct = 100;
        public int MapRange = 160;
        public TextureAtlas Atlas;
        public BrowserAssets Assets;
        public BrowserVisualCapture VisualCapture;
        /// <summary>
        /// The dictionary reference is readonly but its contents are not, so previews can be added
        /// and removed while the session lives.
        /// </summary>
        public readonly Dictionary<int, BrowserItemPreview> Previews = new();

        /// <summary>
        /// A fresh atlas is built for the requested edition, which is Classic when the caller
        /// passes none.
        /// </summary>
        public DisplayState(WorldEdition edition = WorldEdition.Classic) => Atlas = new TextureAtlas(1, edition);
    }

    /// <summary>
    /// A readonly record struct, so it is copied on assignment and two values compare equal when
    /// all four members match.
    /// </summary>
    private readonly record struct StreamDiagnosticStart(
        Simulation Engine,
        double Milliseconds,
        double LoadMilliseconds,
        long GeneratedColumns);

    /// <summary>Current browser coverage contract.</summary>
    public static BrowserFeature[] FeatureCoverage { get; } =
    [
        new("world", "Bouwen, dieren en fysica", "Simulation.Update / PlaceableRegistry", "shared", "Core beweging, zwemmen, vliegen, bouwen, undo, alle categorieën"),
        new("vehicles", "Voertuigen en zitplaatsen", "FrameInput.MountToggle / CycleCameraView", "shared", "Core varen, vliegen, rijden, landen en veilig uitstappen"),
        new("games", $"{22 + GardenVenuePlan.All.Length} spelletjes", "Simulation.FollowGameVenue / MiniGameRules",
            "shared", "Fysieke startplekken, 3D Sterrenrunner en Karttijdrit, dammen, vier op een rij, levensgroot schaken; arcade en bordspellen solo buiten LAN; tien levensgrote tuinspellen, ook met z'n tweeën"),
        new("figures", "3 figurenseries", "FigureCatalog / RequestFigureAction", "shared", "38 figuren, persoonlijke ontmoeting, zoeken en acties 1/2/3"),
        new("treasures", "Schattenalbum", "FollowAlbumTreasure / TreasureGuidance", "shared", "Core hints, opgraven en verzamelen"),
        new("goals", "Kaart en doelen", "GetActionTargets / ChoosePointOfInterest", "shared", "Live voertuigen, missies, kompas en tijdelijke figurenpijl"),
        new("quests", "Dagopdrachten en avontuur", "SelectQuest / AdventureBook.Build", "shared", "32 opdrachtkeuzes, inclusief 10 fysieke verhaalmissies in de LEGO-stad"),
        new("craft", "Recepten en werkplaats", "TryCraftPair / TakeCraftedToHand", "shared", "210 Core recepten, echte grondstoffen en werkplaatsbonus"),
        new("storage", "Kisten, trein, fruit en taart", "Chest* / FruitBakeryWorkflow / CakeCarry", "shared", "Core voorraad, bakken, dragen en exact resterende punten"),
        new("circuits", "Schakelaars en machines", "TrySetCircuit* / CaptureCircuitDevices", "shared", "Radius, draadkeuze, 38 apparaten en beweging"),
        new("animals", "Dierenvrienden", "FrameInput.Tame / Untame / PetWhistle", "shared", "Temmen, loslaten, roepen en veilig opzij sturen"),
        new("progress", "Prestaties en statistieken", "Simulation.Achieved / Score", "shared", "Bestaande Core beloningen en counters"),
        new("notes", "Dagboek en notities", "Simulation.Diary / SelectDiaryEntry", "shared", "Opgeslagen wereldnotities en dagelijkse Core herinneringen"),
        new("backups", "Wereld terugzetten", "SaveGame / BrowserGameSession.Save", "adapter", "Iedere 15 speelminuten, maximaal 6 herstelpunten en 48 MiB tekst"),
        new("settings", "Wereldinstellingen", "FrameInput settings / Weather / WorldTime", "shared", "Tijd, weer en Core HUD/comfortvoorkeuren"),
        new("photos", "Foto's", "FrameInput.PhotoTaken", "adapter", "Core fotovoortgang; browser maakt de afbeelding"),
        new("online", "Samen spelen", "Update + UpdatePlayer2/3/4", "shared", "Eén authoritative roomwereld, maximaal 4 stabiele lokale slots"),
        new("avatar", "Je eigen karakter", "Core Player* palettes / DoEmoteFor", "shared", "Echte lichaamsdelen, kleuren en gedeelde gebaren"),
        new("npc", "Praten met bewoners", "OpenChatWith / ApplyChatAction", "shared", "Bestaande lokale antwoorden en echte Core acties zonder service-account"),
    ];

    /// <summary>
    /// Twenty-two fixed games followed by one entry per garden venue, so the length is 22 plus
    /// GardenVenuePlan.All.Length. That is the same sum shown in the "games" coverage label.
    /// </summary>
    private static readonly (string Id, string Name)[] BrowserGames =
        [
            ("parcours", "Parcours"),
            ("top", "Race naar de top"),
            ("collect", "Edelstenenrace"),
            ("king", "Koning van de heuvel"),
            ("sprint", "Sterren verzamelen"),
            ("leaf", "Blaadjes vangen"),
            ("balloon", "Ballonnen vangen"),
            ("hop", "Springpad"),
            ("firefly", "Vuurvliegjes zoeken"),
            ("treasure", "Warm en koud"),
            ("simon", "Doe me na"),
            ("coop", "Samen verzamelen"),
            ("race", "Hardlooprace"),
            ("hide", "Verstoppertje"),
            ("build", "Bouwwedstrijd"),
            ("tag", "Tikkertje"),
            ("switches", "Samen schakelen"),
            ("chess", "Levensgroot schaken"),
            ("lane-runner", "Sterrenrunner · 3D"),
            ("kart-time-trial", "Karttijdrit · 3D"),
            ("draughts", "Dammen"),
            ("four-in-row", "Vier op een rij"),
            .. GardenVenuePlan.All.Select(garden => (garden.Id, garden.Name))
        ];

    /// <summary>
    /// Pairs an achievement id with its Dutch display name. The lookup is by Id, so the order here
    /// matters only for how lists are displayed.
    /// </summary>
    private static readonly (string Id, string Name)[] AchievementNames =
        [
            ("star1", "Eerste ster"), ("star10", "Tien sterren"), ("star50", "Sterrenkampioen"),
            ("place1", "Eerste blok"), ("place100", "Honderd blokken"), ("break1", "Eerste blok weggehaald"),
            ("craft1", "Eerste combinatie"), ("craft10", "Tien recepten geprobeerd"), ("disc20", "Twintig recepten ontdekt"), ("disc100", "Honderd recepten ontdekt"),
            ("tame1", "Eerste dierenvriend"), ("family1", "Huisdierfamilie"), ("buds3", "Drie diersoorten getemd"),
            ("aurora1", "Noorderlicht gezien"), ("treasure1", "Eerste schatkaart"),
            ("glider", "Zweven als een vogel"), ("whistler", "Dieren geroepen"), ("pilot1", "Eerste vlucht"), ("pilot500", "Vijfhonderd meter gevlogen"), ("plane2", "Tweede vliegtuig ontdekt"), ("rings10", "Alle vliegringen"),
            ("rainbow_unicorn", "Regenboogeenhoorn"), ("treasure_island", "Eilandschat"), ("birthday1", "Verjaardagsfeest"), ("story5", "Verhaal compleet"), ("wp1", "Eerste markering"),
            ("day3", "Drie speeldagen"), ("snow10", "Tien sneeuwballen"), ("snow50", "Vijftig sneeuwballen"), ("fish1", "Eerste vis"), ("fish10", "Tien vissen"),
            ("photo1", "Eerste foto"), ("photo10", "Tien foto's"), ("dist500", "Vijfhonderd meter gelopen"),
            ("zoo20", "Twintig dieren gespot"), ("zoo30", "Dertig dieren gespot"), ("house1", "Eerste huis"), ("house5", "Vijf huizen"), ("figuren16", "Figurenkampioen"), ("figuren_nijntje", "Vriend van Nijntje"), ("figuren_cars", "Radiator Springs kampioen"),
        ];

    /// <summary>
    /// Seven label rows of differing lengths (16, 6, 8, 8, 8, 6 and 8), in the same order as the
    /// first seven entries of AvatarPartNames. The last two part names have no row here, and an
    /// index past a row's length has no label.
    /// </summary>
    private static readonly string[][] AvatarLabels =
    [
        ["Roze", "Rood", "Oranje", "Geel", "Groen", "Blauw", "Paars", "Wit", "Regenboog", "Goud", "Diamant", "Smaragd", "Robijn", "Snoep roze", "Snoep blauw", "Chocolade"],
        ["Heel licht", "Licht", "Roze", "Geel", "Bruin", "Donker"], ["Kaal", "Bruin", "Blond", "Rood", "Blauw", "Paars", "Roze", "Wit"],
        ["Zwart", "Blauw", "Groen", "Bruin", "Paars", "Goud", "Rood", "Smaragd"], ["Geen", "Goud", "Ster", "Rood", "Stro", "Diamant", "Smaragd", "Regenboog"],
        ["Geen", "Glazen", "Diamant", "Zonnebril", "Goud", "Robijn"], ["Geen", "Rood", "Blauw", "Paars", "Regenboog", "Groen", "Goud", "Roze"],
    ];

    /// <summary>
    /// Thirteen emote names where index 0, "Geen", stands for no emote.
    /// </summary>
    private static readonly string[] AvatarEmoteNames = ["Geen", "Zwaaien", "Dansen", "Hartje", "Slapen", "Duim omhoog", "Huilen", "Lachen", "Toveren", "Zwaard zwaaien", "Schouders ophalen", "Verbaasd", "Boos"];
    private static readonly string[] AvatarPartNames = ["Kleding", "Huid", "Haar", "Ogen", "Hoed", "Bril", "Cape", "Extra vorm", "Extra kleur"];
    private static readonly string[] CityOfferedTools = ["bridge", "rail"];
    /// <summary>
    /// Built once when the type initializes: one tile comes from a brick palette colour and the
    /// other from the top face of the Water block.
    /// </summary>
    private static readonly int[] CityWaterTiles =
    [
        (int)BrickPalette.TileForColour(23),
        (int)BlockRegistry.Get(BlockType.Water).Top,
    ];
    /// <summary>
    /// The top-face tiles of sand, marble, snow and ice, cast to int so they can be compared
    /// against stored tile numbers.
    /// </summary>
    private static readonly int[] CityReliefTiles =
    [
        (int)BlockRegistry.Get(BlockType.Sand).Top,
        (int)BlockRegistry.Get(BlockType.Marble).Top,
        (int)BlockRegistry.Get(BlockType.Snow).Top,
        (int)BlockRegistry.Get(BlockType.Ice).Top,
    ];
    /// <summary>
    /// Static, so one cache of offset arrays is shared across all sessions. ConcurrentDictionary
    /// lets several threads read and fill it without an outer lock.
    /// </summary>
    private static readonly ConcurrentDictionary<int, (int Dx, int Dz)[]> InterestOffsets = new();
    /// <summary>
    /// Static lock object, so every session that locks it is serialized against all the others, not
    /// just against itself.
    /// </summary>
    private static readonly object BrowserMesherGate = new();
    /// <summary>
    /// One shared empty mesh with zero counts and empty arrays, which can be returned in place of
    /// allocating a new empty result.
    /// </summary>
    private static readonly BrowserChunkMesh EmptyDistantTerrain = new(0, 0, 0, 0, Array.Empty<float>(), Array.Empty<uint>(), Array.Empty<float>(), Array.Empty<uint>());
    /// <summary>
    /// The outer keys compare ordinally. The inner dictionaries are created elsewhere and use
    /// whatever comparer they are given there.
    /// </summary>
    private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, string>> BrowserMapIcons =
        new(StringComparer.Ordinal);


    /// <summary>
    /// The world point is converted through the venue runtime into global coordinates, made
    /// relative to the frame origin, and then has its Z negated. A relative point (1, 2, 3) is
    /// encoded as [1, 2, -3].
    /// </summary>
    private static float[] EncodePoint(Vector3 world, ref GameVenueAxisFrame a)
    {
        Vector3 relative = a.runtime.Legacy.ToGlobalSmooth(world).RelativeTo(a.origin);
        return [relative.X, relative.Y, -relative.Z];
    }

    /// <summary>
    /// Every report flag is false and every count is zero; only the message carries information.
    /// </summary>
    internal static CityBuildingSwapReport CityBuildingSwapFailure(string message)
        => new(false, false, false, message, 0);

    internal static CityDressingReport CityDressingFailure(string message)
        => new(false, false, false, message, 0, 0, 0, 0, null, 0, 0, 0);

    /// <summary>
    /// GetProperty throws KeyNotFoundException when the property is absent. A value that is not a
    /// JSON number, or a result that is NaN or infinite, throws FormatException, so a caller only
    /// ever receives a finite float.
    /// </summary>
    private static float RequiredSingle(string name, ref CityBuildingSwapRequest request)
    {
        JsonElement value = request.Value.GetProperty(name);
        if (value.ValueKind != JsonValueKind.Number)
            throw new FormatException();
        float result = value.GetSingle();
        if (!float.IsFinite(result))
            throw new FormatException();
        return result;
    }

    internal static CityLandscapeOpsReport CityLandscapeOpsFailure(string message)
        => new(false, false, false, message, 0, 0, 0, null);

    /// <summary>
    /// The with-expression keeps the engine's current collider data and overrides only Ok, Changed
    /// and Message. A failure therefore still reports the present state.
    /// </summary>
    private CityOwnModelColliderState CityOwnModelCollidersFailure(string message)
        => _engine.CityOwnModelCollidersState() with { Ok = false, Changed = false, Message = message };

    /// <summary>
    /// Builds the JSON reply for own-model requests. alreadyDeclared is true only when ok is true,
    /// added is false and an id is given: for example ok=true, added=false, id="a" gives true, but
    /// the same call without an id gives false. The id field is left out when id is null, and
    /// parked falls back to 0 when there is no engine or world.
    /// </summary>
    private string CityOwnModelsResult(bool ok, string message, bool added = false, string id = null,
        int boxes = 0, int unparked = 0) {
        using MemoryStream stream = new();
        // The writer sits in its own using block so that it is disposed, and so flushed into the
        // stream, before the buffer is read below.
        using (Utf8JsonWriter writer = new(stream))
        {
            writer.WriteStartObject();
            writer.WriteBoolean("ok", ok);
            writer.WriteBoolean("added", added);
            writer.WriteBoolean("alreadyDeclared", ok && !added && id is not null);
            writer.WriteString("message", message);
            writer.WriteNumber("ownSceneSupport", 1);
            writer.WriteNumber("ownSceneMaximum", 16);
            if (id is not null) writer.WriteString("id", id);
            writer.WriteNumber("boxes", boxes);
            writer.WriteNumber("unparked", unparked);
            writer.WriteNumber("parked", _engine?.World?.ParkedPlacedTownSets.Count ?? 0);
            writer.WriteStartArray("scenes");
            // Lists every declared scene id, whatever the outcome of the request.
            foreach (string scene in ValteTor.Core.CityOwnModels.DeclaredIds) writer.WriteStringValue(scene);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // GetBuffer can return more bytes than were written, so only the first stream.Length bytes
        // are decoded.
        return Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>
    /// All three flags are false and both counts are zero.
    /// </summary>
    internal static CityRoadBuildReport CityRoadBuildFailure(string text)
        => new(false, false, false, text, 0, 0);

    /// <summary>
    /// A road coordinate in whole half-units shifted by 16384, as ReadRoadEdit stores it. The
    /// checked context turns an int overflow into an OverflowException instead of a wrapped
    /// coordinate. The float-to-int cast truncates toward zero, so a value of 2.4 gives 16388.
    /// </summary>
    private static int RoadBuildCoordinate(string name, ref CityRoadBuildRequest request)
        => checked(16384 + (int)(RoadEditNumber(request.row, name) * 2f));

    /// <summary>
    /// All flags are false and the count is zero; only the text explains the rejection.
    /// </summary>
    internal static CityRoadEditReport CityRoadEditFailure(string text)
        => new(false, false, false, text, 0);

    /// <summary>
    /// The same road coordinate for an edit request: 16384 plus twice the value, with an
    /// overflow check.
    /// </summary>
    private static int RoadEditCoordinate(string name, ref CityRoadEditRequest request)
        => checked(16384 + (int)(RoadEditNumber(request.row, name) * 2f));

    /// <summary>
    /// Three false flags and three zero counts alongside the message.
    /// </summary>
    internal static CityTerrainFeatureReport CityTerrainFeatureFailure(string message)
        => new(false, false, false, message, 0, 0, 0);

    /// <summary>
    /// Makes free text fit one pipe-separated field: null becomes empty, '|' becomes '/' and '\n'
    /// becomes a space, so "a|b\nc" is written as "a/b c".
    /// </summary>
    internal static string RowField(string text) => (text ?? "").Replace('|', '/').Replace('\n', ' ');

    /// <summary>
    /// Appends one row of twelve '|'-separated fields: kind, building, figure, three text fields,
    /// then x, y and z for at and for goal. Each coordinate is shifted so it is relative to the
    /// town origin on X and Z and to 41 on Y, then written with up to three decimals in
    /// rows.culture. An X of OriginX + 1.5 is written as "1.5".
    /// </summary>
    private static void Row(string kind, int building, int figure, string name, string doing, string destination, in Vector3 at, in Vector3 goal, ref FigureRows rows)
    {
        rows.lines.Append(kind).Append('|')
            .Append(building).Append('|').Append(figure).Append('|').Append(RowField(name)).Append('|')
            .Append(RowField(doing)).Append('|').Append(RowField(destination));
        // The two-element array fixes the order: the position comes first and the goal second.
        foreach (Vector3 coordinate in (Vector3[])[at, goal])
        {
            rows.lines.Append('|')
                .Append((coordinate.X - BrickRealTownPlan.OriginX).ToString("0.###", rows.culture)).Append('|')
                .Append((coordinate.Y - 41f).ToString("0.###", rows.culture)).Append('|')
                .Append((coordinate.Z - BrickRealTownPlan.OriginZ).ToString("0.###", rows.culture));
        }
        // Every row ends in '\n'. The text fields have their newlines stripped, so this is the only
        // line break in a row.
        rows.lines.Append('\n');
    }

    /// <summary>
    /// The value text is "Aan" or "Uit" and the number is 1 or 0, following the flag. The fourth
    /// argument is always true, and the hint defaults to an empty string.
    /// </summary>
    internal static BrowserSetting Setting(string id, string label, bool on, string hint = "")
        => new(id, label, on ? "Aan" : "Uit", on ? 1 : 0, true, hint);

    /// <summary>
    /// Formats with up to four decimals and no trailing zeros, using the rows' culture, so 1f
    /// becomes "1" and 2.5f becomes "2.5".
    /// </summary>
    private static string N(float value, ref VisibleRows rows) => value.ToString("0.####", rows.culture);
}
