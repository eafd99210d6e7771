/*
 * Describes a fixed set of walkable buildings placed around the town centre and answers spatial
 * lookups against them. Each BrickSpectacleBuilding record holds a town-relative position, a
 * quarter-turn rotation and stud dimensions, and derives world positions from them.
 * BrickSpectacleBuildingPlan holds the building list, picks which list a layout version uses, and
 * precomputes one rotated rectangular footprint per building. World coordinates are turned into
 * town-relative ones by subtracting BrickCityPlan.Centre before they are tested against those
 * footprints and the street list.
 */
using System.Linq;
using System.Numerics;
namespace ValteTor.Core;

/// <summary>
/// A LEGO set placed in Brick Town as a walkable building. X/Z are relative
/// to the town's centre, and QuarterTurns rotates the building in quarter turns.
/// </summary>
public sealed record BrickSpectacleBuilding(
    string Id,
    string Name,
    int SetNumber,
    string ReferenceName,
    int X,
    int Z,
    int QuarterTurns,
    int WidthStuds,
    int DepthStuds,
    int Style,
    int Colour,
    string Description,
    string SourceUrl)
{
    public const double FloorTop = 1.2;
    public const double StoreyRise = 3.2;

    /// <summary>
    /// The Space Base is recognised only by its set number, which matches the SpaceBase entry
    /// below; Footprint uses this check to swap in fixed dimensions.
    /// </summary>
    public bool IsSpaceBase => SetNumber == 60434;
    /// <summary>
    /// Two studs make one world unit, so the half-width is the stud count divided by four: 40 studs
    /// gives 10.
    /// </summary>
    public double HalfWidth => WidthStuds / 4.0;
    public double HalfDepth => DepthStuds / 4.0;

    /// <summary>The real ground point under the building's centre.</summary>
    public Vector3 WorldOrigin => new(BrickCityPlan.Centre + X, BrickCityPlan.GroundLevel, BrickCityPlan.Centre + Z);

    /// <summary>Maps a building-local point (before rotation) to the world.</summary>
    public Vector3 ToWorld(float x, float y, float z)
        => BrickPartPlacement.Rotate(new Vector3(x - 0.5f, y, z - 0.5f), QuarterTurns) + WorldOrigin + new Vector3(0.5f, 0, 0.5f);

    /// <summary>A marked kerbside entrance in front of the façade.</summary>
    public Vector3 Entrance => ToWorld(0, 1.3f, (float)HalfDepth + 1.5f);

    /// <summary>The stair column along the front face.</summary>
    public double StairX => -HalfWidth + 1.0;
    /// <summary>
    /// This sits two units behind the local +z edge, so a 32-stud depth (HalfDepth 8) puts it at 6.
    /// </summary>
    public double StairFront => HalfDepth - 2.0;

    /// <summary>The footprint occupied on the map, relative to the town centre.</summary>
    public BrickCityPlan.Bounds RelativeBounds => BrickSpectacleBuildingPlan.Footprint(this);
}

/// <summary>The sets placed in Brick Town plus the Space Base, with their
/// footprints and the streets beside them.</summary>
public static class BrickSpectacleBuildingPlan
{
    /// <summary>
    /// Each SourceUrl is built by joining this prefix with a per-set slug.
    /// </summary>
    private const string Product = "https://www.lego.com/en-us/product/";

    /// <summary>The sets a world layout places.</summary>
    public static System.Collections.Generic.IReadOnlyList<BrickSpectacleBuilding> ForLayout(int layout) => layout switch
    {
        >= BrickCityPlan.CompactLayoutVersion => BrickCompactCityPlan.SpectacleBuildings,
        >= BrickCityPlan.SpectacleLayoutVersion => All,
        _ => System.Array.Empty<BrickSpectacleBuilding>()
    };

    public static readonly System.DateOnly SourcesCheckedOn = new(2026, 10, 18);
    /// <summary>
    /// Footprints in studs, the longer axis facing the avenue.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BrickSpectacleBuilding> Buildings { get; } = System.Array.AsReadOnly(new[]
    {
        new BrickSpectacleBuilding("set10224", "Klokkentoren en stadhuis", 10224, "Town Hall", -52, -455, 0, 40, 32, 0, 21, "Drie verdiepingen, witte entreezuilen, raadzaal en een hoge kloktoren.", Product + "town-hall-10224"),
        new BrickSpectacleBuilding("set10243", "Parijs restaurant", 10243, "Parisian Restaurant", -26, -455, 0, 32, 32, 1, 28, "Restaurant met keuken, ingerichte eetkamers, terras en een mansardedak.", Product + "parisian-restaurant-10243"),
        new BrickSpectacleBuilding("set10246", "Detective en kapper", 10246, "Detective’s Office", 0, -455, 0, 32, 32, 2, 322, "Twee gevels, een open passage, kapperszaak, detectivebureau en een watertoren.", Product + "detectives-office-10246"),
        new BrickSpectacleBuilding("set10251", "Bank met kluis", 10251, "Brick Bank", 26, -455, 0, 32, 32, 3, 194, "Witte zuilen en boogramen, een bankbalie, kluis en kleine wasserette.", Product + "brick-bank-10251"),
        new BrickSpectacleBuilding("set10260", "Retro diner", 10260, "Downtown Diner", 52, -455, 0, 32, 32, 4, 222, "Roze gestroomlijnde gevel, dinerbalie, gym en muziekstudio.", Product + "downtown-diner-10260"),
        new BrickSpectacleBuilding("set10264", "Hoekgarage", 10264, "Corner Garage", -52, -405, 2, 40, 32, 5, 21, "Open werkplaats met pomp, een behandelkamer en dakterras.", Product + "corner-garage-10264"),
        new BrickSpectacleBuilding("set10270", "Boekwinkel en leeshuis", 10270, "Bookshop", -26, -405, 2, 32, 32, 6, 5, "Twee smalle gevels, boekenkasten, leeshoek, erker en boom.", Product + "bookshop-10270"),
        new BrickSpectacleBuilding("set10297", "Boetiekhotel", 10297, "Boutique Hotel", 0, -405, 2, 40, 32, 7, 222, "Afgeschuinde hoek, galerij, hotelkamers, terras en een ronde daktoren.", Product + "boutique-hotel-10297"),
        new BrickSpectacleBuilding("set10326", "Natuurhistorisch museum", 10326, "Natural History Museum", 26, -405, 2, 48, 32, 8, 5, "Zuilengevel, atrium met een gebouwd skelet, galerijen en een beloopbaar curatorhuis op het dak.", Product + "natural-history-museum-10326"),
        new BrickSpectacleBuilding("set10218", "Dierenwinkel en stadswoning", 10218, "Pet Shop", 52, -405, 2, 32, 32, 9, 322, "Twee smalle panden, winkelbakken, bovenwoning en een getrapte gevel.", Product + "pet-shop-10218")
    });

    /// <summary>The Space Base (48x48 studs) on its own block beside the row.</summary>
    public static BrickSpectacleBuilding SpaceBase { get; } = new("set60434", "Ruimtebasis en lanceerterrein", 60434, "Space Base and Rocket Launchpad", 168, -455, 0, 48, 48, 10, 1, "Beloopbare commandobasis, laboratorium, centrale kraan, luchtsluis en lanceerplatform; de rover staat aan de straat.", Product + "space-base-and-rocket-launchpad-60434");

    /// <summary>
    /// SpaceBase is appended after Buildings, so it is always the last entry. Footprints and
    /// TryFindWorld rely on this index order.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<BrickSpectacleBuilding> All { get; }
        = System.Array.AsReadOnly(Buildings.Append(SpaceBase).ToArray());

    /// <summary>The central spawn point in world coordinates.</summary>
    public static Vector3 CentralSpawn => new(8192.5f, 41.2f, 7762.5f);
    /// <summary>
    /// Static initializers run in textual order, so this line must stay below Buildings, SpaceBase
    /// and All. Footprints[i] is always the footprint of All[i].
    /// </summary>
    private static readonly BrickCityPlan.Bounds[] Footprints = All.Select(Footprint).ToArray();
    /// <summary>The streets kept clear beside the sets.</summary>
    public static System.Collections.Generic.IReadOnlyList<BrickCityPlan.Street> Roads { get; }
        = System.Array.AsReadOnly(new[]
        {
            new BrickCityPlan.Street(false, -164, -430, -226),
            new BrickCityPlan.Street(true, -430, -164, 200)
        });

    /// <summary>
    /// Builds the four corners of a rectangle in building-local space, rotates each by QuarterTurns
    /// and shifts it by X and Z. It keeps the minimum and maximum on each axis, so the result is an
    /// axis-aligned box in town-relative coordinates.
    /// </summary>
    public static BrickCityPlan.Bounds Footprint(BrickSpectacleBuilding building)
    {
        // Ordinary buildings get one unit of margin beyond their half-width on each side; the
        // Space Base uses a fixed half-size of 24.
        int half = building.IsSpaceBase ? 24 : (int)building.HalfWidth + 1;
        // Local z runs from this value to 16. With HalfDepth 8 it is -10, so before rotation the
        // box spans -10 to 16 along the depth.
        int front = building.IsSpaceBase ? -18 : -(int)building.HalfDepth - 2;
        int minX = int.MaxValue, minZ = int.MaxValue, maxX = int.MinValue, maxZ = int.MinValue;
        for (var corner = 0; corner < 4; corner++)
        {
            // Corners 0 and 2 take -half and corners 1 and 3 take +half; corners 0 and 1 take
            // front and corners 2 and 3 take 16. Together they cover all four combinations.
            Vector3 local = BrickPartPlacement.Rotate(new Vector3(corner is 0 or 2 ? -half : half, 0, corner < 2 ? front : 16), building.QuarterTurns);
            // Town Hall, with X -52, Z -455, no turn, half 11 and front -10, yields x from -63 to
            // -41 and z from -465 to -439. The int casts truncate the rotated floats toward zero.
            minX = System.Math.Min(minX, building.X + (int)local.X);
            maxX = System.Math.Max(maxX, building.X + (int)local.X);
            minZ = System.Math.Min(minZ, building.Z + (int)local.Z);
            maxZ = System.Math.Max(maxZ, building.Z + (int)local.Z);
        }
        return new BrickCityPlan.Bounds(minX, minZ, maxX, maxZ);
    }

    /// <summary>
    /// Reports whether a world cell lies on any building footprint or on either street, and returns
    /// at the first hit.
    /// </summary>
    public static bool ContainsWorld(int x, int z)
    {
        // Footprints and Roads are both expressed in town-relative coordinates, so the world cell
        // is converted first.
        int wx = x - BrickCityPlan.Centre;
        int wz = z - BrickCityPlan.Centre;
        for (var i = 0; i < Footprints.Length; i++)
            if (Footprints[i].Contains(wx, wz)) return true;
        // The value 4 is passed through as Street.Contains's third argument, unlike the footprint
        // test above, which takes no extra argument.
        for (var i = 0; i < Roads.Count; i++)
            if (Roads[i].Contains(wx, wz, 4)) return true;
        return false;
    }

    /// <summary>
    /// Works like ContainsWorld but ignores streets and hands back the building whose footprint
    /// holds the cell. Where footprints overlap, the earliest entry in All wins.
    /// </summary>
    public static bool TryFindWorld(int x, int z, out BrickSpectacleBuilding building)
    {
        int wx = x - BrickCityPlan.Centre;
        int wz = z - BrickCityPlan.Centre;
        for (var i = 0; i < Footprints.Length; i++)
            if (Footprints[i].Contains(wx, wz))
            {
                building = All[i];
                return true;
            }
        // Null is assigned only to satisfy the out parameter, so callers should read it only when
        // the method returns true.
        building = null!;
        return false;
    }

    /// <summary>
    /// Scans All by Id with a case-sensitive equality check and returns the first match; an id that
    /// matches nothing returns false.
    /// </summary>
    public static bool TryFind(string id, out BrickSpectacleBuilding building)
    {
        for (var i = 0; i < All.Count; i++)
            if (All[i].Id == id) { building = All[i]; return true; }
        building = null!;
        return false;
    }
}
