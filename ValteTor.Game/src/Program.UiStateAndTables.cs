/*
 * Holds the shared static tables and per-world UI state for the game's panels, menus and route
 * data. Panel state that belongs to one world is kept in ConditionalWeakTable instances keyed by
 * Simulation, so each entry lives only as long as its Simulation is reachable and a new world
 * starts without stale panel state. Plain static fields such as the button lists, bitmap caches
 * and kit keys are shared by every Simulation and keep their contents across worlds. The remaining
 * readonly arrays are fixed tables: achievements, play-screen launchers, walk routes, cube-face
 * geometry for previews, range presets and filter labels.
 */
using System.Drawing;
using System.Numerics;
using System.Runtime.CompilerServices;
using ValteTor.Core;

namespace ValteTor.Game;

static partial class Program
{
    /// <summary>
    /// Weak-keyed per-world state: an entry is dropped once its Simulation can be collected, so it
    /// never keeps a finished world alive.
    /// </summary>
    static readonly ConditionalWeakTable<Simulation, CircuitDevicePanelState> CircuitDevicePanels = new();
    /// <summary>
    /// Four direction labels in a fixed order; code that picks a direction by index depends on this
    /// order.
    /// </summary>
    static readonly string[] CircuitDeviceDirections = { "Zuid", "Oost", "Noord", "West" };
    /// <summary>
    /// The offered lengths are 2, 4 and 6; adding a value here adds an option wherever this array
    /// is enumerated.
    /// </summary>
    static readonly int[] CircuitDeviceLengths = { 2, 4, 6 };

    /// <summary>
    /// Button lists shared across all worlds; each is a mutable list that can be refilled in place.
    /// </summary>
    static List<UiButton> _settingsButtons = new();
    static List<UiButton> _pauseButtons = new();
    static List<UiButton> _helpButtons = new();
    static List<UiButton> _welcomeButtons = new();
    static List<UiButton> _craftPickerButtons = new();
    static List<UiButton> _chestButtons = new();
    static List<UiButton> _charEdButtons = new();
    static List<UiButton> _infoButtons = new();

    /// <summary>
    /// The log file is placed in the application's base directory, next to the executable, not in
    /// the working directory.
    /// </summary>
    static readonly string LogFile = Path.Combine(AppContext.BaseDirectory, "valtetor-log.txt");

    /// <summary>
    /// Each entry is (id, title, icon, hint). The id is the key for the achievement, so ids must
    /// stay unique and unchanged.
    /// </summary>
    static readonly (string, string, string, string)[] AllAchievements =
    {
        ("star1", "Eerste ster verzameld", "⭐", "pak een ster op die in de wereld zweeft"),
        ("star10", "Tien sterren verzameld", "🌟", "pak tien sterren op"),
        ("star50", "Vijftig sterren — kampioen!", "🏆", "pak vijftig sterren op"),
        ("place1", "Eerste blok geplaatst", "🧱", "rechtsklik om een blok neer te zetten"),
        ("place100", "Honderd blokken bouwer", "🧰", "zet honderd blokken neer"),
        ("break1", "Eerste blok weggehaald", "⛏", "linksklik om een blok weg te halen"),
        ("craft1", "Eerste keer gecombineerd", "🧪", "open R en combineer twee dingen"),
        ("craft10", "Tien recepten geprobeerd", "🥣", "combineer tien keer iets"),
        ("disc20", "Twintig verschillende recepten", "📖", "ontdek twintig verschillende recepten"),
        ("disc100", "Honderd recepten ontdekt", "📚", "ontdek honderd recepten"),
        ("tame1", "Eerste vriendje gemaakt", "🐾", "loop naar een dier en druk T"),
        ("wp1", "Eerste markering geplaatst", "📍", "druk M om deze plek te markeren"),
        ("day3", "Drie dagen overleefd", "📅", "speel drie dagen door"),
        ("snow10", "Tien sneeuwballen gegooid", "⛄", "gooi tien sneeuwballen"),
        ("snow50", "Vijftig sneeuwballen!", "❄", "gooi vijftig sneeuwballen"),
        ("fish1", "Eerste visje gevangen", "🐟", "ga bij water staan en vis"),
        ("fish10", "Tien visjes — meester-visser", "🎣", "vang tien visjes"),
        ("photo1", "Eerste foto gemaakt", "📷", "druk P voor de fotostand"),
        ("photo10", "Tien foto's gemaakt", "🖼", "maak tien foto's"),
        ("dist500", "Vijfhonderd meter gelopen", "📏", "loop vijfhonderd meter"),
        ("zoo20", "Twintig diersoorten gespot", "🦓", "kom twintig soorten dieren tegen"),
        ("house1", "Eerste huisje gebouwd", "🏠", "bouw vier muren met een dak erop"),
        ("house5", "Vijf huisjes gebouwd", "🏡", "bouw vijf huisjes"),
        ("zoo30", "Dertig diersoorten gespot", "🦒", "kom dertig soorten dieren tegen"),
        ("family1", "Familie! Je allerbeste huisdier", "👑", "aai en voer één huisdier heel vaak"),
        ("buds3", "Drie verschillende vriendjes", "🐕", "tem drie verschillende dieren"),
        ("aurora1", "Aurora borealis gezien", "🌌", "kijk 's nachts omhoog in de winter"),
        ("treasure1", "Eerste schat gevonden", "💎", "loop naar een ✦ in de wereld"),
        ("glider", "Glide-meester — zweven!", "🕊", "spring van hoog en houd spatie vast"),
        ("whistler", "Eerste keer huisdieren gefloten", "🎵", "fluit je huisdier naar je toe"),
        ("birthday1", "Eerste verjaardags-feestje", "🎂", "vier een feestje in je huisje"),
        ("story5", "Verhaal compleet!", "📕", "lees het avonturenboek uit"),
        ("pilot1", "Eerste vlucht in het vliegtuig", "✈", "stap in een vliegtuig en geef gas met R"),
        ("pilot500", "500 meter gevlogen — echte piloot", "🛫", "vlieg vijfhonderd meter"),
        ("plane2", "Tweede vliegtuig gevonden", "🛬", "zoek een tweede vliegtuig in de wereld"),
        ("rings10", "Tien ringen op een rij", "🎯", "vlieg door tien ringen op een rij"),
        ("rainbow_unicorn", "De regenboog-eenhoorn getemd", "🦄", "zoek de regenboog-eenhoorn en tem hem"),
        ("treasure_island", "Eiland-schat gevonden", "🏝", "vaar met een boot naar een eiland"),
        ("figuren16", "Figurenkampioen", "🏆", "vind alle 16 Disney-figuren"),
        ("figuren_nijntje", "Vriend van Nijntje", "🐰", "vind Nijntje en alle 9 vriendjes"),
        ("figuren_cars", "Radiator Springs kampioen", "🚗", "vind alle 12 Cars-auto's"),
    };

    /// <summary>
    /// Mutable seed, starting at 12345, that persists for the whole process and is shared by every
    /// world.
    /// </summary>
    static int _demoRng = 12345;

    /// <summary>
    /// Each entry pairs a tab label with an action that opens its panel by setting a flag on the
    /// Simulation. Order here is the order of the launchers.
    /// </summary>
    static readonly (string, Action<Simulation>)[] PlayScreens =
    {
        ("🎯 Doelen", s =>
        {
            s.GamesOpen = true;
            // Of all the entries, only the first also sets GamesDirty besides its open flag.
            s.GamesDirty = true;
        }),
        ("📋 Opdrachten", s => { s.QuestsOpen = true; }),
        ("🐾 Dieren", s => { s.BestiaryOpen = true; }),
        ("💎 Verzamel", s => { s.CollectionOpen = true; }),
        ("🏆 Mijlpalen", s => { s.AchievementsOpen = true; }),
        ("📖 Recepten", s => { s.RecipesOpen = true; }),
        ("📊 Stats", s => { s.StatsOpen = true; }),
    };

    /// <summary>
    /// A plain static dictionary, not a weak table, so icons built for one world stay cached for
    /// later worlds.
    /// </summary>
    static readonly Dictionary<Tile, Bitmap> _bookIconCache = new();

    /// <summary>
    /// Each route is (name, one float for the whole route, list of X/Z waypoints). Points are
    /// listed in walking order, so consecutive pairs form the segments.
    /// </summary>
    static readonly (string, float, (float X, float Z)[])[] BeachWalks =
    {
        ("weg-naar-strand", 41f, new[] { (537f, 240f), (556f, 245f), (570f, 248f), (580f, 249f), (596f, 250f), (597f, 257f), (597f, 262f), (597f, 268f) }),
        ("waterpark-poort", 35f, new[] { (724f, 250f), (724f, 256f), (724f, 260f), (724f, 266f), (724f, 272f), (730f, 279f) }),
    };

    static readonly (string, float, (float X, float Z)[])[] ConnectionWalks =
    {
        ("ridderpad-oost", 53f, new[] { (69f, 452f), (69f, 469f), (100f, 472f), (128f, 471f), (146f, 466f), (158f, 457f), (162f, 446f), (166f, 434f), (184f, 433f), (200f, 430f) }),
        ("ridderpad-west", 53f, new[] { (69f, 452f), (69f, 469f), (30f, 472f), (-20f, 472f), (-62f, 470f), (-88f, 466f), (-106f, 458f), (-120f, 448f), (-128f, 438f), (-128f, 330f), (-136f, 325f) }),
        ("cultuurpad", 41f, new[] { (286f, 5.75f), (330f, 5.75f), (362f, 5.75f) }),
        ("havenpad", 41f, new[] { (786f, -24f), (812f, -24f), (818f, -21.6f), (828f, -21.6f), (840f, -24f) }),
        ("cultuur-havenweg", 41f, new[] { (576f, 14f), (576f, 52f), (576f, 90f) }),
        ("rivierkade", 38f, new[] { (300f, 172f), (330f, 174f), (400f, 180f), (440f, 182f), (440f, 200f) }),
        ("zakenpark", 41f, new[] { (300f, 300f), (331f, 300f), (331f, 312f), (485f, 312f), (485f, 232f), (485f, 216f) }),
        ("westbaai", 41f, new[] { (-112f, 140f), (-90f, 130f) }),
    };

    /// <summary>
    /// Same (name, float, points) shape as the other walk tables, but the point tuples have no X/Z
    /// element names.
    /// </summary>
    static readonly (string, float, (float, float)[])[] DisneyWalks =
    {
        ("ingang", 41f, new[] { (806f, -224f), (880f, -224f), (950f, -224f), (985f, -224f), (1013f, -224f), (1100f, -224f), (1226f, -224f), (1262f, -224f) }),
        ("kasteel-beneden", 41f, new[] { (1262f, -223f), (1312f, -223f), (1331f, -223f), (1345f, -223f), (1366f, -223f), (1400f, -223f), (1428f, -223f), (1436f, -223f), (1443f, -223f) }),
        ("kasteel-trap", 44.8f, new[] { (1334f, -223f), (1331.7f, -214f), (1331.7f, -207f), (1336f, -207f), (1350f, -207f), (1356f, -207f), (1358f, -204f), (1358f, -198f), (1367.6f, -198f), (1367.6f, -191f) }),
        ("kasteel-kelder", 41f, new[] { (1446f, -184f), (1430f, -184f), (1420f, -184f), (1400f, -196f), (1390f, -210f) }),
    };

    /// <summary>
    /// Several routes join at shared end points, for example (870, -226) ends one entry and starts
    /// the next.
    /// </summary>
    static readonly (string, float, (float, float)[])[] JoinWalks =
    {
        ("havendorp-sprookjesland", 41f, new[] { (868f, -22f), (868f, -46f), (868f, -80f), (870f, -90f), (870f, -174f), (904f, -174f), (922f, -174f), (930f, -196f), (960f, -218f) }),
        ("piratenbrug", 41f, new[] { (930f, 46f), (930f, 63f), (938f, 64f), (938f, 90f), (938f, 114f), (938f, 121f) }),
        ("sprookjesland-parkeren-zuid", 41f, new[] { (922f, -274f), (904f, -274f), (870f, -274f), (870f, -250f), (870f, -226f) }),
        ("oprit-noord", 41f, new[] { (870f, -226f), (870f, -200f), (870f, -170f) }),
        ("havenweg", 41f, new[] { (59f, 207f), (59f, 196f), (59f, 186f), (59f, 177f), (46f, 176f), (46f, 171.4f), (44f, 169.2f) }),
    };

    static readonly (string, float, (float X, float Z)[])[] ToverWalks =
    {
        ("poort-plein", 45f, new[] { (1046f, 258f), (1046f, 266f), (1046f, 280f), (1046f, 289f), (1070f, 290f), (1070f, 305f), (1070f, 318f), (1090f, 332f) }),
        ("kasteelpad", 45f, new[] { (1070f, 364f), (1070f, 400f), (1070f, 422f), (1070f, 440f), (1070f, 458f), (1069f, 468f), (1070f, 482f), (1077f, 492f), (1085f, 499f), (1094f, 505f), (1100f, 507f), (1110f, 512f), (1125f, 513f), (1134f, 513f), (1140f, 513f), (1150f, 513f), (1170f, 513f) }),
    };

    /// <summary>
    /// Routes here share points on X = 560, the first route's line, so the later entries branch off
    /// it.
    /// </summary>
    static readonly (string, float, (float X, float Z)[])[] WinterWalks =
    {
        ("winterweg", 41f, new[] { (560f, -394f), (560f, -430f), (560f, -470f), (560f, -500f), (560f, -548f) }),
        ("bakkerij", 61f, new[] { (560f, -494f), (552f, -494f), (547f, -494f), (545f, -496f) }),
        ("kerstwerkplaats", 61f, new[] { (560f, -560f), (575f, -578f), (590f, -578f), (605f, -578f), (616f, -578f), (624f, -578f), (632f, -578f) }),
        ("berghotel", 61f, new[] { (560f, -598f), (560f, -612f), (560f, -620f), (560f, -628f) }),
        ("station", 61f, new[] { (558f, -517f), (540f, -517f), (500f, -517f), (470f, -517f), (470f, -524f), (470f, -529f), (470f, -533f) }),
    };

    static readonly ConditionalWeakTable<Simulation, StoryMissionMenuState> StoryMissionMenuStates = new();
    static readonly ConditionalWeakTable<Simulation, GameCatalogState> GameCatalogStates = new();

    /// <summary>
    /// Built once at type initialization: 22 fixed ids, then one id per garden from
    /// GardenVenuePlan.All in that order. Gardens added to that list appear here without any change
    /// to this array.
    /// </summary>
    static readonly string[] GameCatalogIds = new[]
        {
            "parcours", "top", "collect", "king", "sprint", "leaf", "balloon", "hop", "firefly", "treasure", "simon",
            "coop", "race", "hide", "build", "tag", "switches", "lane-runner", "kart-time-trial", "draughts",
            "four-in-row", "chess",
        }
        .Concat(GardenVenuePlan.All.Select(garden => garden.Id))
        .ToArray();

    static readonly ConditionalWeakTable<Simulation, BuildBookViewState> BuildBookViews = new();
    /// <summary>
    /// String-keyed preview cache shared across all worlds; entries are never removed by the code
    /// in this file.
    /// </summary>
    static readonly Dictionary<string, Bitmap> BuildModelPreviews = new();

    /// <summary>
    /// Six cube faces, four corner indices each, into a cube's eight corners. Read together with
    /// SetPreviewNormals at the same index, the indices encode x in bit 0, y in bit 1 and z in bit
    /// 2. For example face 0 uses corners 0, 2, 3, 1, which all have bit 2 clear, and is paired
    /// with -Z.
    /// </summary>
    static readonly int[][] SetPreviewFaces =
    {
        new[] { 0, 2, 3, 1 },
        new[] { 4, 5, 7, 6 },
        new[] { 0, 1, 5, 4 },
        new[] { 2, 6, 7, 3 },
        new[] { 0, 4, 6, 2 },
        new[] { 1, 3, 7, 5 },
    };

    /// <summary>
    /// Parallel to SetPreviewFaces: the normal at index i belongs to face i, so reordering one
    /// array requires reordering the other.
    /// </summary>
    static readonly Vector3[] SetPreviewNormals =
    {
        -Vector3.UnitZ, Vector3.UnitZ, -Vector3.UnitY, Vector3.UnitY, -Vector3.UnitX, Vector3.UnitX,
    };

    /// <summary>
    /// Each preset is (range in meters, label); the number in every label matches its integer
    /// value.
    /// </summary>
    static readonly (int, string)[] CircuitRangePresets =
    {
        (4, "Klein · 4 m"),
        (8, "Kamer · 8 m"),
        (12, "Grote kamer · 12 m"),
        (18, "Huis · 18 m"),
        (32, "Gebouw · 32 m"),
        (64, "Kasteel · 64 m"),
    };

    static readonly ConditionalWeakTable<Simulation, FigureActionUiState> FigureActionUiStates = new();
    static readonly ConditionalWeakTable<Simulation, HelpPanelState> HelpPanels = new();

    /// <summary>
    /// Mutable and internal, so code elsewhere in the assembly can replace or change these
    /// settings.
    /// </summary>
    internal static Settings KitSettings = new();
    static string _kitFocusTooltip = "";
    /// <summary>
    /// Fixed switches that are always true, since they are readonly and set here.
    /// </summary>
    internal static readonly bool EscFirstReleasesMouse = true;
    internal static readonly bool EscAgainOpensMenu = true;
    internal static readonly bool ClickInWorldGivesMouseBack = true;
    internal static readonly bool KitChristmasAvailable = true;

    /// <summary>
    /// Four weather kinds that can be chosen, in this fixed order.
    /// </summary>
    static readonly Weather.Kind[] KitWeather =
    {
        Weather.Kind.Clear, Weather.Kind.Rain, Weather.Kind.Snow, Weather.Kind.Rainbow,
    };

    /// <summary>
    /// Four fixed time values that can be chosen; all lie between 0 and 1.
    /// </summary>
    static readonly float[] KitDayParts = { 0.3f, 0.5f, 0.72f, 0.9f };

    /// <summary>
    /// Maps each string key to the appearance part it edits. Note that "clothing" maps to Shirt.
    /// </summary>
    static readonly (string, AppearancePart)[] KitLookParts =
    {
        ("clothing", AppearancePart.Shirt),
        ("skin", AppearancePart.Skin),
        ("hair", AppearancePart.Hair),
        ("eyes", AppearancePart.Eyes),
        ("hat", AppearancePart.Hat),
        ("glasses", AppearancePart.Glasses),
        ("cape", AppearancePart.Cape),
    };

    /// <summary>
    /// Each key string is paired with the button list below it and shared by all worlds.
    /// </summary>
    static string _kitBarKey = "";
    static string _kitQualityKey = "";
    static readonly List<UiButton> _kitBarButtons = new();
    static readonly List<UiButton> _kitQualityButtons = new();

    static readonly ConditionalWeakTable<Simulation, LanPanelState> LanPanelStates = new();
    static readonly ConditionalWeakTable<Simulation, MemoryPanelState> MemoryPanels = new();
    /// <summary>
    /// The value type is object, so any reference can be bound per world here.
    /// </summary>
    static readonly ConditionalWeakTable<Simulation, object> PanelHistoryBindings = new();
    static readonly ConditionalWeakTable<Simulation, AdventurePanelState> AdventurePanels = new();
    static readonly ConditionalWeakTable<Simulation, PanelState> PanelStates = new();

    /// <summary>
    /// Built once: "Alles" at index 0, then one name per BrickPartCatalog build group, then "Ramen
    /// &amp; glas" last. Any code that indexes this array must account for these two extra entries
    /// around the groups.
    /// </summary>
    static readonly string[] PartBookCategories = new[] { "Alles" }
        .Concat(BrickPartCatalog.BuildGroups.Select(g => g.Name))
        .Append("Ramen & glas")
        .ToArray();

    /// <summary>
    /// Previews keyed by (string, int); static, so they persist across worlds.
    /// </summary>
    static readonly Dictionary<(string, int), Bitmap> PartBookPreviews = new();
    static readonly ConditionalWeakTable<Simulation, AnimalBuilderFeedback> AnimalBuilderMessages = new();

    /// <summary>
    /// Filter and group labels in fixed order; selection indices refer to these positions.
    /// </summary>
    static readonly string[] RecipeFilters = { "Alles", "Ontdekt", "Te ontdekken", "Kan maken" };
    static readonly string[] RecipeGroups = { "Alle materialen", "Bouwmaterialen", "Natuur", "Edelstenen", "Eten" };

    static readonly ConditionalWeakTable<Simulation, RecipePanelState> RecipePanelStates = new();
    static readonly ConditionalWeakTable<Simulation, UpdatesPageState> UpdatesPages = new();
    static readonly ConditionalWeakTable<Simulation, WorldBackupsPageState> WorldBackupsPages = new();
    /// <summary>
    /// Per-world backup session, kept separately from the page state above so each can exist
    /// without the other.
    /// </summary>
    static readonly ConditionalWeakTable<Simulation, WorldBackupSession> WorldBackupSessions = new();
}
