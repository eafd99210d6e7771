/*
 * Builds the brick-part geometry of city venue buildings and holds the static plan data this
 * terrain source draws on. CityRoom, CityInfillBuilding and CityUpperWing stack floors 3.8 units
 * apart, making each floor from CityWalls, CityCornice and CityGallery and capping the stack with
 * CityRoof, while CityVenueArchitecture adds fixed pieces for named venues. Pieces are placed
 * through Part, Floor and Pillar against a WorldAttractionSite. Facade and roof colours depend on
 * the layout version and on a StableHash of the site's Id and position, so a site gets the same
 * accents on every build. CityWalls stores the wall colour in _facadeWall before it calls
 * CityWindowFrame, which reads it back, and RecordArcadeGreenery notes generated part slots that
 * IsRetiredArcadeGreenery later matches.
 */
namespace ValteTor.Core;

public sealed partial class BrickPartsTerrainSource
{
	/// <summary>
	/// Palette that FacadeAccent cycles through. Its eight entries are distinct, so at most one of
	/// them can equal a given wall colour.
	/// </summary>
	static readonly int[] FacadeAccents = [21, 23, 24, 28, 192, 222, 322, 324];
	static readonly float AuthoredSkiRunLength = RunLength(BrickRealTownPlan.SkiRun);
	static readonly Dictionary<(int, int), int> BakedFigureGroundColumns = new();
	static readonly (int X0, int Z0, int X1, int Z1)[] CanyonVenueCuts = [];
	public static readonly int[] ChessBenchX = [-9, -5, -1, 3, 7];
	public const int ChessBenchZ = 10;
	bool _nextIsLantern;
	/// <summary>
	/// Ids of plan regions whose Ground is exactly 40. RaisedRegions below takes the regions whose
	/// Ground is above 40.
	/// </summary>
	static readonly string[] GentleRegionIds = [.. BrickRealTownPlan.Regions.Where(r => r.Ground == 40).Select(r => r.Id)];
	/// <summary>
	/// Static initializers run top to bottom, so this must stay below GentleRegionIds. Moved above
	/// it, it would read that array before the array is filled.
	/// </summary>
	static readonly BrickCityPlan.Bounds[] GentleRegions = [.. BrickRealTownPlan.Regions.Where(r => GentleRegionIds.Contains(r.Id)).Select(r => r.Bounds)];
	const float HillsideFade = 200f;
	static readonly BrickCityPlan.Bounds[] RaisedRegions = [.. BrickRealTownPlan.Regions.Where(r => r.Ground > 40).Select(r => r.Bounds)];
	const float QuayEast = 522f;
	const float QuayTop = 196f;
	/// <summary>
	/// Regions chosen by Colour 5, plus the "strandresort" region whatever its colour.
	/// </summary>
	static readonly BrickCityPlan.Bounds[] SandyRegions = [.. BrickRealTownPlan.Regions.Where(r => r.Colour == 5 || r.Id == "strandresort").Select(r => r.Bounds)];

	readonly int _seed;
	readonly Noise _noise;
	readonly World _world;
	readonly CityLandscape _ownCity;
	public const int Centre = 8192;
	public const int EarthRelief = 24;
	public const int RockRelief = 50;
	public const int SnowRelief = 80;
	Dictionary<long, List<PlatformReach>>? _platformCells;

	const int PlatformCell = 200;
	WorldAttractionSite[]? _configuredSites;
	bool _configuredReferenceScenes;
	const float DisneyHistoryFade = 48f;
	static readonly int[] FlowerColours = [322, 23, 222, 324, 194, 21, 1];
	bool _recordPublishedFireFountain;

	public const float CanyonX0 = -1720f;
	public const float CanyonX1 = -1016f;
	public const float CanyonZ0 = -360f;
	public const float CanyonZ1 = 360f;
	public const int CanyonRim = 92;
	public const int CanyonBanks = 36;
	public const int CanyonBed = 32;
	public const float CanyonMouthZ = 20f;
	public const float CanyonLakeX = -1052f;
	public const float CanyonLakeRadius = 26f;
	/// <summary>
	/// (y, block) pairs listed in rising y order.
	/// </summary>
	static readonly (int y, int block)[] CanyonStrata =
	[
		(20, Apple), (28, 5), (38, Apple), (40, 194), (48, 5), (54, Apple),
		(56, 194), (66, 5), (72, Apple), (86, 5), (92, Apple), (108, 5),
	];
	static readonly Noise CanyonNoise = new(950_233);
	static readonly (float x0, float z0, float x1, float z1) CanyonRoadBox = RoadBox();

	const int IndyFoundationX = -1436, IndyFoundationZ = -72, IndyFoundationColumns = 3, IndyFoundationRows = 5;
	const int IndyFoundationStudWidth = 24, IndyFoundationStudDepth = 12, IndyFoundationPlate = 169;
	static readonly int[] RainbowBands = [21, 24, 23, 28, 194, 1, 26];
	/// <summary>
	/// Each (shape, w, l) list here and in the two below is ordered from largest footprint to
	/// smallest.
	/// </summary>
	static readonly (string shape, int w, int l)[] BrickFill = [("3001", 4, 2), ("3002", 3, 2), ("4216", 2, 1), ("3004", 2, 1), ("3005", 1, 1)];
	static readonly (string shape, int w, int l)[] TallFill = [("30144", 4, 2), ("30145", 2, 2), ("14716", 1, 1)];
	static readonly (string shape, int w, int l)[] PlateFill = [("3034", 8, 2), ("3795", 6, 2), ("3020", 4, 2), ("3021", 3, 2), ("3022", 2, 2), ("3023", 2, 1), ("3024", 1, 1)];

	const float FaceZ0 = -234, FaceZ1 = -340;
	static readonly float SkiRunLength = RunLength(BrickRealTownPlan.SkiRun);
	static readonly float TrailLength = RunLength(BrickRealTownPlan.ForestTrail);
	static readonly float CreekLength = RunLength(BrickRealTownPlan.ForestCreek);
	static readonly (float, float, float, float)[] CastleStreets = [];
	static readonly (float, float)[][] ForestPaths = [];
	const float NewDistrictFade = 48f;
	static readonly (int, int)[] NeighbourColumns = [(2, 0), (-2, 0), (0, 2), (0, -2)];
	const int OvergangCell = 32;
	static readonly (float, float, float)[] OvergangClearList = [];
	static Dictionary<long, int[]>? _overgangCells;
	const int RiserPlates = 9;
	const int SandRiserPlates = 3;
	const int SandRiserLimit = 6;

	public static bool ReferenceScenes;
	public const int ReferenceSquareX = 700, ReferenceForestX = 800, ReferenceBridgeX = 900, ReferenceVillageX = 1000, ReferenceTreesX = 1450, ReferenceTreesZ = 600, ReferenceStreetX = 1100;

	/// <summary>
	/// Glyphs five rows tall, with '#' as a filled cell and '.' as empty. Letters are three cells
	/// wide, while space, '!' and the apostrophe are one cell wide.
	/// </summary>
	static readonly Dictionary<char, string[]> SignFont = new()
	{
		['A'] = [".#.", "#.#", "###", "#.#", "#.#"], ['B'] = ["##.", "#.#", "##.", "#.#", "##."], ['C'] = [".##", "#..", "#..", "#..", ".##"],
		['D'] = ["##.", "#.#", "#.#", "#.#", "##."], ['E'] = ["###", "#..", "##.", "#..", "###"], ['F'] = ["###", "#..", "##.", "#..", "#.."],
		['G'] = [".##", "#..", "#.#", "#.#", ".##"], ['H'] = ["#.#", "#.#", "###", "#.#", "#.#"], ['I'] = ["###", ".#.", ".#.", ".#.", "###"],
		['J'] = ["..#", "..#", "..#", "#.#", ".#."], ['K'] = ["#.#", "#.#", "##.", "#.#", "#.#"], ['L'] = ["#..", "#..", "#..", "#..", "###"],
		['M'] = ["#.#", "###", "###", "#.#", "#.#"], ['N'] = ["##.", "#.#", "#.#", "#.#", "#.#"], ['O'] = [".#.", "#.#", "#.#", "#.#", ".#."],
		['P'] = ["##.", "#.#", "##.", "#..", "#.."], ['Q'] = [".#.", "#.#", "#.#", "#.#", ".##"], ['R'] = ["##.", "#.#", "##.", "#.#", "#.#"],
		['S'] = [".##", "#..", ".#.", "..#", "##."], ['T'] = ["###", ".#.", ".#.", ".#.", ".#."], ['U'] = ["#.#", "#.#", "#.#", "#.#", ".#."],
		['V'] = ["#.#", "#.#", "#.#", "#.#", ".#."], ['W'] = ["#.#", "#.#", "###", "###", "#.#"], ['X'] = ["#.#", "#.#", ".#.", "#.#", "#.#"],
		['Y'] = ["#.#", "#.#", ".#.", ".#.", ".#."], ['Z'] = ["###", "..#", ".#.", "#..", "###"], [' '] = [".", ".", ".", ".", ".",],
		['!'] = [".", "#", "#", ".", "#"], ['’'] = [".", "#", "#", ".", "."],
	};
	/// <summary>The castle hill's underground ground levels, row by row from Z0, columns from X0; -1 is no cell.</summary>
	static readonly sbyte[][] RidderburchtRows =
	[
		[12, 13, 14, 15, 16, 17, 18, 19, 20],
		[-1, -1, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23],
		[-1, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23],
		[9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22, 23],
		[8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 20, 21, 22],
		[8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 18, 19, 21, 22, 23],
		[-1, 7, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 19, 20, 21],
	];
	/// <summary>
	/// Flattens RidderburchtRows into absolute cells and drops the -1 entries. For example, row 1,
	/// column 2 holds 11 and becomes (X -5, Z 221, U 11).
	/// </summary>
	static readonly (int X, int Z, int U)[] RidderburchtCells =
		[.. RidderburchtRows.SelectMany((row, r) => row.Select((u, c) => (X: RidderburchtX0 + c, Z: RidderburchtZ0 + r, U: (int)u))).Where(cell => cell.U >= 0)];
	static readonly sbyte[] RidderburchtGrid = BuildRidderburchtGrid();
	const int RidderburchtX0 = -7, RidderburchtZ0 = 220, RidderburchtW = 24, RidderburchtD = 7;

	const float ScienceNorth = 440f;
	const float ScienceRise = 220f;
	const float ScienceWest = -870f;
	const float ScienceEast = -120f;
	const float ScienceSides = 40f;
	IReadOnlyList<BrickAuthoredSkylineRegion>? _skylineRegions;
	IReadOnlyList<BrickAuthoredSkylineBuilding>? _skylineBuildings;
	Dictionary<(int, int), float>? _skylineGroundTops;
	static readonly Dictionary<char, string[]> SetLetters = BuildSetLetters();

	static readonly BrickCityPlan.Street[] CityStreets = [.. BrickCityPlan.Streets];
	/// <summary>
	/// Each street list extends the one above it, so the four must keep this order. RecentStreets
	/// ends up holding the city, spectacle, iconic and recent roads together.
	/// </summary>
	static readonly BrickCityPlan.Street[] SpectacleStreets = [.. CityStreets, .. BrickSpectacleBuildingPlan.Roads];
	static readonly BrickCityPlan.Street[] IconicStreets = [.. SpectacleStreets, .. BrickIconicSetPlan.Roads];
	static readonly BrickCityPlan.Street[] RecentStreets = [.. IconicStreets, .. BrickRecentSetPlan.Roads];

	bool _collectToyStoryLandscape;
	static readonly TreePalette[] LeafGreens = [new(141, 28, 37, 119), new(28, 37, 119, 24), new(141, 28, 119, 37)];
	static readonly TreePalette[] AutumnLeaves = [new(154, 106, 24, 21), new(192, 21, 106, 24), new(308, 192, 106, 24)];
	static readonly TreePalette PinkBlossom = new(28, 222, 9, 1);
	static readonly TreePalette PaleBlossom = new(28, 9, 1, 222);
	const int Bark = 192;
	const int DarkBark = 308;
	const int Apple = 21;
	static readonly Noise VolcanoNoise = new(731_409);
	const float VolcanoAreaX0 = -860f;
	const float VolcanoAreaX1 = -240f;
	const float VolcanoAreaZ0 = -810f;
	const float VolcanoAreaZ1 = -280f;
	static readonly float VolcanoPathLength = RunLength(BrickRealTownPlan.VolcanoPath);
	static readonly float VolcanoPathFlat = VolcanoPathApron();
	static readonly float ResortRoadLength = RunLength(BrickRealTownPlan.ResortRoad);
	static readonly float LookoutBearing = VolcanoLookoutBearing();
	const float PathHalf = 2.2f;
	const float LavaHalf = 2.6f;
	const float RoadHalf = 5f;
	static readonly BrickCityPlan.Bounds WinterBounds = BrickRealTownPlan.Regions[BrickRealTownPlan.WinterRegion].Bounds;
	const float WinterFringe = 26f;

	/// <summary>
	/// True inside either of two rectangles in town-local units: x 170–306 by z -47 to -16, or x
	/// 269–331 by z -106 to -58.
	/// </summary>
	static bool ArcadeClearingTree(float localX, float localZ) =>
		localX >= 170f && localX <= 306f && localZ >= -47f && localZ <= -16f
		|| localX >= 269f && localX <= 331f && localZ >= -106f && localZ <= -58f;

	/// <summary>
	/// Remembers the slot range [first, end) of one chunk as arcade greenery when the tree lies in
	/// a clearing rectangle. This only happens at DetailLayoutVersion or later, so on older layouts
	/// nothing is recorded and nothing is retired.
	/// </summary>
	void RecordArcadeGreenery(int chunkX, int chunkZ, int first, int end, float localX, float localZ)
	{
		if (_world.PartsLayoutVersion < BrickCityPlan.DetailLayoutVersion || !ArcadeClearingTree(localX, localZ))
			return;
		// Creates the chunk's slot set on first use. A duplicate slot is absorbed by the HashSet.
		if (!_arcadeGreenerySlots.TryGetValue((chunkX, chunkZ), out HashSet<int>? slots))
			_arcadeGreenerySlots[(chunkX, chunkZ)] = slots = new HashSet<int>();
		for (int slot = first; slot < end; slot++)
			slots.Add(slot);
	}

	/// <summary>
	/// Matches a part against the slots RecordArcadeGreenery stored, so it only finds something
	/// after recording has run for that chunk.
	/// </summary>
	bool IsRetiredArcadeGreenery(BrickPartPlacement part)
	{
		// Only part ids below zero are checked, and TryGeneratedAddress turns such an id back into
		// a chunk and slot.
		if (_arcadeGreenerySlots.Count == 0 || part.Id >= 0)
			return false;
		// StudX / 2 puts the part in the same units as the clearing rectangles, relative to the
		// town origin. Integer division truncates toward zero.
		int localX = part.StudX / 2 - BrickRealTownPlan.OriginX;
		int localZ = part.StudZ / 2 - BrickRealTownPlan.OriginZ;
		// A cheap reject before decoding the id. The box encloses both clearing rectangles with
		// about 20 units of margin on each side.
		if (localX < 150 || localX > 350 || localZ < -126 || localZ > 4)
			return false;
		if (!BrickPartWorld.TryGeneratedAddress(part.Id, out int chunkX, out int chunkZ, out int slot))
			return false;
		return _arcadeGreenerySlots.TryGetValue((chunkX, chunkZ), out HashSet<int>? slots) && slots.Contains(slot);
	}

	bool CityArchitecture => _world.PartsLayoutVersion >= BrickCityPlan.CityLayoutVersion;
	bool FacadeDetail => _world.PartsLayoutVersion >= BrickCityPlan.DetailLayoutVersion;

	/// <summary>
	/// Wall colours that get a hashed accent for trim and top course instead of colour 1, and a 192
	/// plinth instead of 194.
	/// </summary>
	static bool LightWall(int colour) => colour is 1 or 5 or 24 or 194 or 222 or 324;

	/// <summary>
	/// FNV-1a over the characters, then a and b are mixed in with large multipliers and a final
	/// shift-multiply-shift scramble. Masking with int.MaxValue keeps the result non-negative, so
	/// callers can use % as an index directly.
	/// </summary>
	static int StableHash(string text, int a, int b)
	{
		uint hash = 2166136261u;
		foreach (char c in text)
		{
			hash ^= c;
			hash *= 16777619u;
		}
		hash ^= (uint)(a * 73856093);
		hash *= 16777619u;
		hash ^= (uint)(b * 19349663);
		hash ^= hash >> 15;
		hash *= 2246822519u;
		hash ^= hash >> 13;
		return (int)hash & int.MaxValue;
	}

	/// <summary>
	/// Walks FacadeAccents from a hashed start and returns the first entry that differs from the
	/// wall. For example, hash 10 starts at index 2 (24); if the wall is 24, the next index gives
	/// 28.
	/// </summary>
	int FacadeAccent(WorldAttractionSite s, int wall)
	{
		int hash = StableHash(s.Id, s.X, s.Z);
		for (int i = 0; i < FacadeAccents.Length; i++)
		{
			int accent = FacadeAccents[(hash + i) % FacadeAccents.Length];
			if (accent != wall)
				return accent;
		}
		return 1;
	}

	/// <summary>
	/// With detail on, the bottom course of a ground floor becomes a plinth, and the top course
	/// becomes accent for light walls and 1 otherwise. The plinth test comes first, so a
	/// single-course ground wall gets the plinth.
	/// </summary>
	int FacadeCourseColour(WorldAttractionSite s, int wall, int course, int courses, bool ground)
	{
		if (!FacadeDetail)
			return wall;
		if (ground && course == 0)
			return LightWall(wall) ? 192 : 194;
		if (course == courses - 1)
			return LightWall(wall) ? FacadeAccent(s, wall) : 1;
		return wall;
	}

	/// <summary>
	/// Without detail, a red roof is 21 and any other roof is 26. With detail, one red roof in
	/// three by hash becomes 192; other roofs take 194, 23 or 28 for hash % 5 of 0, 1 or 2, and 26
	/// for 3 or 4.
	/// </summary>
	int FacadeRoofColour(WorldAttractionSite s, bool red)
	{
		if (!FacadeDetail)
			return red ? 21 : 26;
		int hash = StableHash(s.Id, s.X, s.Z);
		if (red)
			return hash % 3 == 0 ? 192 : 21;
		return (hash % 5) switch
		{
			0 => 194,
			1 => 23,
			2 => 28,
			_ => 26,
		};
	}

	/// <summary>
	/// Uses one "3001" when the catalog offers it in this colour. Otherwise it places two "3003"
	/// parts one unit apart, along x for turn 0 and along z otherwise, to fill the same run.
	/// </summary>
	void CityWallBrick(WorldAttractionSite s, int colour, double x, double y, double z, int turn = 0)
	{
		if (BrickPartCatalog.GetPart("3001").SupportsColour(colour))
		{
			Part(s, "3001", colour, x, y, z, turn);
			return;
		}
		Part(s, "3003", colour, x, y, z, 0);
		Part(s, "3003", colour, x + (turn == 0 ? 1 : 0), y, z + (turn != 0 ? 1 : 0), 0);
	}

	/// <summary>
	/// Windows fall every second bay when there are at most six bays, else every third, and never
	/// in the first or last bay. For 5 bays that is bays 1 and 3; for 8 bays it is 1 and 4, since 7
	/// is last.
	/// </summary>
	static bool CityWindowBay(int index, int count) => index % (count <= 6 ? 2 : 3) == 1 && index > 0 && index < count - 1;

	/// <summary>
	/// Open-interval overlap test between the bay [from, to] and the door span centre ± width/2.
	/// </summary>
	static bool CityDoorBay(double from, double to, double centre, double width = 4) => from < centre + width * 0.5 && to > centre - width * 0.5;

	/// <summary>
	/// Draws a window surround on one of four sides. Sides 0 and 1 run along x, and sides 2 and 3
	/// run along z, with the coordinates swapped and the turn advanced by one. Its colour comes
	/// from _facadeWall, so CityWalls must have set that field first.
	/// </summary>
	void CityWindowFrame(WorldAttractionSite s, double along, double wall, double y, int side, bool balcony = false)
	{
		bool horizontal = side < 2;
		int frameColour = FacadeDetail && LightWall(_facadeWall) ? FacadeAccent(s, _facadeWall) : 1;
		// Sides 0 and 2 place their posts on the wall line, and sides 1 and 3 place them half a
		// unit inward.
		double depth = wall + (side is 0 or 2 ? 0 : -0.5);

		void Place(string shape, int colour, double a, double py, double across, int turn)
		{
			if (horizontal)
				Part(s, shape, colour, a, py, across, turn);
			else
				Part(s, shape, colour, across, py, a, turn + 1);
		}

		void Frame(string shape, double a, double py, double across, int turn) => Place(shape, frameColour, a, py, across, turn);

		// Three courses of posts at along - 0.5 and along + 2, with plates just below the opening
		// and 1.8 above it.
		for (int course = 0; course < 3; course++)
			foreach (double post in new[] { along - 0.5, along + 2 })
				Frame("3005", post, y + course * 0.6, depth, 0);
		Frame("3020", along, y - 0.2, wall - 0.5, 0);
		Frame("3020", along, y + 1.8, wall - 0.5, 0);
		// Only QualityLayoutVersion adds the "60581" insert, turned to face out from whichever
		// side it is on.
		if (_world.PartsLayoutVersion >= BrickCityPlan.QualityLayoutVersion)
		{
			if (horizontal)
				Part(s, "60581", 40, along, y, wall - 0.5, side == 0 ? 0 : 2);
			else
				Part(s, "60581", 40, wall - 0.5, y, along, side == 2 ? 3 : 1);
		}
		if (!balcony)
		{
			// Windows at or below height 1.5 get no window box.
			if (FacadeDetail && y > 1.5)
				FacadeWindowBox(s, Place, along, y);
			return;
		}
		// A balcony adds a lower plate, two short posts and a "3010" in front of the opening
		// instead of a window box.
		Frame("3020", along, y - 0.4, wall - 0.5, 0);
		foreach (double post in new[] { along, along + 1.5 })
			Frame("3005", post, y - 0.2, depth, 0);
		Frame("3010", along, y + 0.4, depth, 0);
	}

	/// <summary>
	/// Lays the walls course by course, 0.6 apart, along x at z0 and z1 - 1 and along z at x0 and
	/// x1 - 1. Window bays are left open on the chosen courses. Detail depth and window frames are
	/// added after all courses.
	/// </summary>
	void CityWalls(WorldAttractionSite s, int x0, int z0, int x1, int z1, int colour, int courses, double bottom, bool ground, int stairDoorX = int.MinValue, bool entrance = false)
	{
		// Front bays step by 2 from x0. For x0 = -5, x1 = 5 that gives x = -5, -3, -1, 1, 3, which
		// is five bays, matching (11) / 2.
		int frontBays = (x1 - x0 + 1) / 2;
		int sideBays = (z1 - z0) / 2;
		double centre = (x0 + x1) * 0.5;
		_facadeWall = colour;
		int trim = FacadeDetail ? LightWall(colour) ? FacadeAccent(s, colour) : 1 : colour;
		// The "brickfire" and "brickpolice" ground floors are garages: their front windows are
		// bricked up and their doors are wider.
		bool garage = ground && s.Id is "brickfire" or "brickpolice";

		// A door at stairDoorX opens the bottom 8 courses on any floor. Other doors exist only on
		// ground or entrance walls, below course 5 (6 for garages). They are centred, with width 6
		// for garages, 2 for facades up to 10 wide and 4 otherwise; garages add two width-5 doors
		// at centre ± 11.
		bool FrontDoor(int x, int course)
		{
			if (stairDoorX != int.MinValue && course < 8 && CityDoorBay(x, x + 2, stairDoorX, 4))
				return true;
			if (!ground && !entrance)
				return false;
			if (course >= (garage ? 6 : 5))
				return false;
			return CityDoorBay(x, x + 2, centre, garage ? 6 : x1 - x0 <= 10 ? 2 : 4)
				|| garage && (CityDoorBay(x, x + 2, centre - 11, 5) || CityDoorBay(x, x + 2, centre + 11, 5));
		}

		for (int course = 0; course < courses; course++)
		{
			// Ground floors open windows on courses 2–4 and upper floors on courses 1–3. This
			// matches windowY below, which is 1.2 or 0.6 above the bottom.
			bool windowCourse = course >= (ground ? 2 : 1) && course <= (ground ? 4 : 3);
			int courseColour = FacadeCourseColour(s, colour, course, courses, ground);
			bool quoins = FacadeDetail && course % 2 == 0;
			double y = bottom + course * 0.6;
			for (int bay = 0, x = x0; x < x1; x += 2, bay++)
			{
				bool window = windowCourse && CityWindowBay(bay, frontBays);
				// On even courses with detail, the corner bricks take the trim colour, giving
				// alternating quoins.
				int brick = quoins && (x == x0 || x + 2 >= x1) ? trim : courseColour;
				if (!window)
					CityWallBrick(s, brick, x, y, z0);
				// The z1 - 1 wall is left open for doors, and for windows except on garages.
				if (!FrontDoor(x, course) && (!window || garage))
					CityWallBrick(s, brick, x, y, z1 - 1);
			}
			for (int bay = 0, z = z0 + 1; z < z1 - 1; z += 2, bay++)
			{
				if (windowCourse && CityWindowBay(bay, sideBays))
					continue;
				int brick = quoins && (z == z0 + 1 || z + 2 >= z1 - 1) ? trim : courseColour;
				CityWallBrick(s, brick, x0, y, z, 1);
				CityWallBrick(s, brick, x1 - 1, y, z, 1);
			}
		}
		if (FacadeDetail)
			FacadeWallDepth(s, x0, z0, x1, z1, courses, bottom, trim, ground || entrance, centre, garage, x1 - x0 <= 10 ? 2 : 4);

		double windowY = bottom + (ground ? 1.2 : 0.6);
		for (int bay = 0, x = x0; x < x1; x += 2, bay++)
		{
			if (!CityWindowBay(bay, frontBays))
				continue;
			CityWindowFrame(s, x, z0, windowY, 1);
			// Front frames are skipped over a door bay and on garages. On upper floors, every
			// other window bay gets a balcony.
			if (!FrontDoor(x, 0) && !garage)
				CityWindowFrame(s, x, z1, windowY, 0, !ground && bay % 2 == 1);
		}
		for (int bay = 0, z = z0 + 1; z < z1 - 1; z += 2, bay++)
		{
			if (!CityWindowBay(bay, sideBays))
				continue;
			CityWindowFrame(s, z, x0, windowY, 3);
			CityWindowFrame(s, z, x1, windowY, 2);
		}
	}

	/// <summary>
	/// Runs a ring of plates round the footprint, doubled 0.4 higher when heavy.
	/// </summary>
	void CityCornice(WorldAttractionSite s, int x0, int z0, int x1, int z1, double bottom, bool heavy = true)
	{
		foreach (double y in heavy ? new[] { bottom, bottom + 0.4 } : new[] { bottom })
		{
			for (int x = x0; x < x1; x += 2)
			{
				Part(s, "3020", 1, x, y, z0 - 0.5, 0);
				// For "brickhome", the front at z1 10 below height 8 keeps its plates only from x
				// 7 on. This is the front where CityVenueArchitecture places pillars and plates at
				// z 10.
				if (s.Id != "brickhome" || z1 != 10 || bottom >= 8 || x < 7)
					Part(s, "3020", 1, x, y, z1 - 0.5, 0);
			}
			for (int z = z0 + 1; z < z1 - 1; z += 2)
			{
				Part(s, "3020", 1, x0 - 0.5, y, z, 1);
				Part(s, "3020", 1, x1 - 0.5, y, z, 1);
			}
		}
	}

	/// <summary>
	/// Four Floor strips three units deep along the edges leave the centre open, forming a
	/// ring-shaped floor between storeys.
	/// </summary>
	void CityGallery(WorldAttractionSite s, int x0, int z0, int x1, int z1, double top, int colour = 1)
	{
		Floor(s, x0, z0, x1, z0 + 3, colour, top);
		Floor(s, x0, z1 - 3, x1, z1, colour, top);
		Floor(s, x0, z0 + 3, x0 + 3, z1 - 3, colour, top);
		Floor(s, x1 - 3, z0 + 3, x1, z1 - 3, colour, top);
	}

	/// <summary>
	/// Puts a cornice at bottom, then either a stepped gable or a flat roof with a one-course
	/// parapet, a light cornice at bottom + 0.8 and, with detail, FacadeRoofDetails.
	/// </summary>
	void CityRoof(WorldAttractionSite s, int x0, int z0, int x1, int z1, double bottom, bool red, bool gable = false)
	{
		CityCornice(s, x0, z0, x1, z1, bottom);
		int roof = FacadeRoofColour(s, red);
		if (gable)
		{
			// Each step moves one unit in from both long sides and stacks step + 1 courses before
			// a "3037" cap. Step 2, for example, stacks bricks at bottom, +0.6 and +1.2 and caps
			// them at +1.8.
			for (int step = 0; step < 3; step++)
			{
				for (int x = x0; x < x1; x += 2)
				{
					for (int h = 0; h <= step; h++)
					{
						CityWallBrick(s, roof, x, bottom + h * 0.6, z0 + step);
						CityWallBrick(s, roof, x, bottom + h * 0.6, z1 - 1 - step);
					}
					Part(s, "3037", roof, x, bottom + 0.6 + step * 0.6, z0 + step, 0);
					Part(s, "3037", roof, x, bottom + 0.6 + step * 0.6, z1 - 1 - step, 2);
				}
			}
			// The flat ridge sits at bottom + 2.4, above the third step. End walls four courses
			// high close the gable, and the method returns before any flat-roof parts are placed.
			Floor(s, x0, z0 + 3, x1, z1 - 3, roof, bottom + 2.4);
			for (int z = z0 + 3; z < z1 - 3; z += 2)
				foreach (int x in new[] { x0, x1 - 1 })
					for (int h = 0; h < 4; h++)
						CityWallBrick(s, roof, x, bottom + h * 0.6, z, 1);
			return;
		}
		Floor(s, x0, z0, x1, z1, roof, bottom + 0.2);
		for (int x = x0; x < x1; x += 2)
			foreach (int z in new[] { z0, z1 - 1 })
				CityWallBrick(s, roof, x, bottom + 0.2, z);
		for (int z = z0 + 1; z < z1 - 1; z += 2)
			foreach (int x in new[] { x0, x1 - 1 })
				CityWallBrick(s, roof, x, bottom + 0.2, z, 1);
		CityCornice(s, x0, z0, x1, z1, bottom + 0.8, false);
		if (FacadeDetail)
			FacadeRoofDetails(s, x0, z0, x1, z1, bottom + 0.2);
	}

	/// <summary>
	/// Tries TryRichRoom first when RichArchitecture is on. Otherwise it builds a walled room whose
	/// ground level counts as bottom &lt; 1.01. Large ground rooms then get two 3.8-unit upper
	/// floors before the roof.
	/// </summary>
	void CityRoom(WorldAttractionSite s, int x0, int z0, int x1, int z1, int colour, bool roof, int courses, double bottom, int stairDoorX)
	{
		if (RichArchitecture && TryRichRoom(s, x0, z0, x1, z1, colour, roof, courses, bottom))
			return;
		// Some ground-floor shopfronts with a shallow z1 (4 or 5, or 7 for "brickshops") are
		// stretched to z1 18 and given an awning.
		bool streetFront = bottom < 1.01 && roof
			&& (s.Id is "friendscafe" or "friendsbakery" or "friendsvet" or "friendsworkshop" or "friendscinema" && z1 is 4 or 5
				|| s.Id == "brickshops" && z1 == 7);
		if (streetFront)
			z1 = 18;
		if (s.Id == "brickhome")
			colour = 21;
		int floorColour = s.Id switch
		{
			"brickfire" or "brickpolice" or "friendsworkshop" => 194,
			"friendsvet" => 1,
			"friendscinema" => 23,
			_ => 5,
		};
		if (bottom < 1.01)
			Floor(s, x0 + 1, z0 + 1, x1 - 1, z1 - 1, floorColour, bottom);
		CityWalls(s, x0, z0, x1, z1, colour, courses, bottom, bottom < 1.01, stairDoorX, true);
		if (streetFront)
		{
			// Alternating "3022" plates form an awning two rows deep that steps down 0.2 and out
			// one unit, held up by two pillars at z 19.
			for (int x = x0 + 2; x < x1 - 2; x++)
				for (int row = 0; row < 2; row++)
					Part(s, "3022", (x & 1) == 0 ? 1 : s.Id == "friendscafe" ? 23 : 21, x, 4.8 - row * 0.2, 18 + row, 0);
			foreach (int x in new[] { x0 + 2, x1 - 3 })
				Pillar(s, x, 19, 6, 1, 1);
		}
		CityCornice(s, x0, z0, x1, z1, bottom + courses * 0.6 - 0.2);
		if (!roof)
			return;
		// The roof plate overhangs the walls by one unit on every side.
		double top = bottom + courses * 0.6 + 0.2;
		Floor(s, x0 - 1, z0 - 1, x1 + 1, z1 + 1, 1, top);
		// Upper floors are added only for ground rooms at least 12 by 10 whose venue is not in the
		// excluded list.
		bool upperFloors = bottom < 1.01 && x1 - x0 >= 12 && z1 - z0 >= 10
			&& s.Id is not ("brickpark" or "brickspace" or "brickairport" or "brickheli" or "friendscamp" or "friendsanimals" or "friendspool" or "friendsmarina");
		if (!upperFloors)
		{
			CityRoof(s, x0, z0, x1, z1, top, false);
			return;
		}
		for (int floor = 0; floor < 2; floor++)
		{
			double floorBottom = top + floor * 3.8;
			// Colour 1 becomes 222 for "friendsworkshop" and 5 for other venues on upper floors.
			// Any other colour carries up unchanged.
			int upperColour = colour == 1 ? s.Id == "friendsworkshop" ? 222 : 5 : colour;
			CityWalls(s, x0, z0, x1, z1, upperColour, 6, floorBottom, false);
			CityCornice(s, x0, z0, x1, z1, floorBottom + 3.4);
			CityGallery(s, x0, z0, x1, z1, floorBottom + 3.8);
		}
		// Two upper floors of 3.8 each put the roof at top + 7.6.
		CityRoof(s, x0, z0, x1, z1, top + 7.6, s.Id is "brickshops" or "friendsbakery", s.Id is "brickshops" or "friendscafe" or "friendsbakery");
	}

	/// <summary>
	/// Clamps the facade to half-width 3–5 and the height to 2–3 floors over a fixed depth from z
	/// -12 to 6. Galleries go between floors but not under the roof, so with 3 floors the roof sits
	/// at 1 + 3 × 3.8 = 12.4.
	/// </summary>
	void CityInfillBuilding(WorldAttractionSite s, int colour, int floors, int halfWidth = 5)
	{
		if (RichArchitecture)
		{
			RichInfillBuilding(s, colour, floors, halfWidth);
			return;
		}
		halfWidth = Math.Clamp(halfWidth, 3, 5);
		floors = Math.Clamp(floors, 2, 3);
		Floor(s, -halfWidth, -12, halfWidth, 6, 5, 1);
		for (int floor = 0; floor < floors; floor++)
		{
			double floorBottom = 1 + floor * 3.8;
			CityWalls(s, -halfWidth, -12, halfWidth, 6, colour, 6, floorBottom, floor == 0);
			CityCornice(s, -halfWidth, -12, halfWidth, 6, floorBottom + 3.4);
			if (floor < floors - 1)
				CityGallery(s, -halfWidth, -12, halfWidth, 6, floorBottom + 3.8);
		}
		// C# remainder keeps the sign, so a negative X + Z still gables unless it divides by 3.
		CityRoof(s, -halfWidth, -12, halfWidth, 6, 1 + floors * 3.8, colour is 5 or 21, (s.X + s.Z) % 3 != 0);
		for (int x = -2; x < 2; x++)
			Part(s, "3022", (x & 1) == 0 ? 1 : 21, x, 4.4, 6, 0);
	}

	/// <summary>
	/// Stacks plain upper floors from bottom. Unlike CityInfillBuilding, it puts a gallery on every
	/// floor. The roof is always gabled and red only for colour 21.
	/// </summary>
	void CityUpperWing(WorldAttractionSite s, int x0, int z0, int x1, int z1, int colour, double bottom, int floors)
	{
		for (int floor = 0; floor < floors; floor++)
		{
			double floorBottom = bottom + floor * 3.8;
			CityWalls(s, x0, z0, x1, z1, colour, 6, floorBottom, false);
			CityGallery(s, x0, z0, x1, z1, floorBottom + 3.8);
			CityCornice(s, x0, z0, x1, z1, floorBottom + 3.4);
		}
		CityRoof(s, x0, z0, x1, z1, bottom + floors * 3.8, colour == 21, true);
	}

	/// <summary>
	/// Adds fixed extra parts for a few named venues and does nothing for the rest. When the rich
	/// architecture handles "brickairport" or a RichMainLayout venue, it adds nothing.
	/// </summary>
	void CityVenueArchitecture(WorldAttractionSite s)
	{
		if (RichArchitecture && (s.Id == "brickairport" || RichMainLayout(s.Id, out _)))
			return;
		switch (s.Id)
		{
			case "brickhome":
				foreach (int x in new[] { -4, 3 })
					Pillar(s, x, 10, 7, 1, 1);
				for (int x = -5; x < 5; x += 2)
					Part(s, "3020", 1, x, 5.2, 10, 0);
				Part(s, "3659", 1, -1, 4.6, 10, 0);
				foreach (int x in new[] { -8, 0, 8 })
				{
					for (int course = 0; course < 3; course++)
						foreach (double offset in new[] { 0, 1.5 })
							Part(s, "3005", 1, x + offset, 13.8 + course * 0.6, 7.5, 0);
					Part(s, "3020", 1, x, 15.6, 7.5, 0);
					Part(s, "3037", 26, x, 15.8, 7.5, 0);
				}
				// Two columns of six courses, colour 21, starting at height 17.4 at z -7.
				foreach (int x in new[] { -10, 10 })
					for (int course = 0; course < 6; course++)
						Part(s, "3003", 21, x, 17.4 + course * 0.6, -7, 0);
				break;
			case "brickfire":
			case "brickpolice":
				bool fire = s.Id == "brickfire";
				// Two wing floors from 6.8 put this wing's roof at 14.4.
				CityUpperWing(s, -17, -13, 18, 11, fire ? 21 : 1, 6.8, 2);
				foreach (int x in new[] { -12, -9, -1, 2, 10, 13 })
					Pillar(s, x, 11, 6, 1, 1);
				for (int x = -17; x < 18; x++)
					Part(s, "3003", fire ? 21 : 23, x, 5.8, 11, 0);
				for (int x = -4; x <= 4; x++)
					Part(s, "3022", fire ? 24 : 23, x, 6.4, 12, 0);
				break;
			case "friendslibrary":
				CityUpperWing(s, -19, -17, 20, 5, 324, 8.2, 2);
				break;
			case "friendshotel":
				CityUpperWing(s, -18, -16, -3, 1, 222, 11.8, 1);
				CityUpperWing(s, 4, -16, 19, 1, 322, 11.8, 1);
				break;
			case "bricktrain":
				// An 18-course column from height 1 at (-5, -9), with a "4150" at 10.8 and a
				// "6141" at 11 placed on the same spot.
				for (int course = 0; course < 18; course++)
					Part(s, "3003", 21, -5, 1 + course * 0.6, -9, 0);
				Part(s, "4150", 1, -5, 10.8, -9, 0);
				Part(s, "6141", 24, -4.75, 11, -8.75, 0);
				break;
		}
	}
}
