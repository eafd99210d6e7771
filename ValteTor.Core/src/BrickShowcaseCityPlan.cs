/*
 * Defines a showcase district of freestanding building lots and trees, with a walking route for
 * each lot and a paving-colour rule for the lanes between them. Lots turn local room coordinates
 * into world positions by rotating by their quarter turns and offsetting from the city centre.
 * Routes and entrance offsets are computed once during static initialisation from Lots, so Lots
 * must be declared above them. The layout version decides whether these lots or the compact plan's
 * lots apply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using ValteTor.Core;

namespace ValteTor.Core;

public sealed record BrickShowcaseLot(
    string Id,
    string Name,
    int X,
    int Z,
    int QuarterTurns,
    int Width,
    int Storeys,
    int Colour,
    int Style)
{
    public BrickIconicRoom Room => new(-2, -7, Width, 15, Storeys);
    /// <summary>
    /// Subtracting .5 before the rotation and adding it back afterwards makes the rotation pivot on
    /// the lot cell's centre rather than its corner.
    /// </summary>
    public Vector3 ToWorld(float x, float y, float z) =>
        BrickPartPlacement.Rotate(new Vector3(x - .5f, y, z - .5f), QuarterTurns) +
        new Vector3(BrickCityPlan.Centre + X + .5f, BrickCityPlan.GroundLevel, BrickCityPlan.Centre + Z + .5f);
    public Vector3 Entrance => ToWorld(Room.CentreX, 1.3f, 9.5f);
    /// <summary>
    /// This is a cached lookup; it throws KeyNotFoundException for any lot whose Id is not among
    /// Lots.
    /// </summary>
    public IReadOnlyList<BrickIconicWaypoint> ExploreRoute => BrickShowcaseCityPlan.RouteFor(this);
}
public readonly record struct BrickShowcaseTree(int X, int Z, int Style);

/// <summary>Showcase: losstaande gebouwen, rechthoekig geordend in het lege rooster
/// ten noorden van het bestaande stadsblok.</summary>
public static class BrickShowcaseCityPlan
{
    public static BrickCityPlan.Bounds ShowcaseBounds => new(-68, -466, 68, -394);
    /// <summary>
    /// Layouts below CompactLayoutVersion use the lots defined here.
    /// </summary>
    public static IReadOnlyList<BrickShowcaseLot> LotsForLayout(int layout) =>
        layout < BrickCityPlan.CompactLayoutVersion ? Lots : BrickCompactCityPlan.ShowcaseLots;
    /// <summary>
    /// These are patio centre x offsets; TryPavingColour paves three cells to each side of each
    /// one.
    /// </summary>
    private static readonly int[] PatioXs = [-32, -6, 20, 46];
    public static IReadOnlyList<BrickShowcaseLot> Lots { get; } =
    [
        new BrickShowcaseLot("showcase-florist", "Bloemenatelier", -38, -455, 0, 5, 2, 222, 0),
        new BrickShowcaseLot("showcase-studio", "Kunstwerkplaats", -13, -455, 0, 5, 3, 322, 1),
        new BrickShowcaseLot("showcase-cafe", "Koffiehuis", 13, -455, 0, 5, 2, 5, 2),
        new BrickShowcaseLot("showcase-toys", "Speelgoedwinkel", 39, -455, 0, 5, 3, 21, 3),
        new BrickShowcaseLot("showcase-tailor", "Kleermaker", -38, -405, 2, 5, 2, 28, 1),
        new BrickShowcaseLot("showcase-bakery", "Buurtbakker", -14, -405, 2, 5, 3, 194, 0),
        new BrickShowcaseLot("showcase-kiosk", "Tijdschriftenkiosk", 41, -405, 2, 4, 1, 222, 2)
    ];
    public static IReadOnlyList<BrickShowcaseTree> Trees { get; } =
    [
        new(-61, -440, 0), new(-45, -440, 1), new(-20, -440, 2), new(6, -440, 0), new(32, -440, 1),
        new(61, -440, 2), new(-60, -420, 1), new(-31, -420, 0), new(-5, -420, 2), new(23, -420, 1),
        new(57, -420, 0)
    ];

    /// <summary>
    /// ToDictionary throws if two lots share an Id.
    /// </summary>
    private static readonly Dictionary<string, IReadOnlyList<BrickIconicWaypoint>> Routes =
        Lots.ToDictionary(p => p.Id, BuildRoute, StringComparer.Ordinal);
    internal static IReadOnlyList<BrickIconicWaypoint> RouteFor(BrickShowcaseLot p) => Routes[p.Id];
    /// <summary>
    /// The route starts at the ground-floor entrance and adds five waypoints for each storey above
    /// it, each climbing 3.2. For example, Storeys 3 gives 1 + 2×5 = 11 waypoints ending at y 7.6,
    /// and Storeys 1 gives just the entrance.
    /// </summary>
    private static IReadOnlyList<BrickIconicWaypoint> BuildRoute(BrickShowcaseLot p)
    {
        BrickIconicRoom room = p.Room;
        List<BrickIconicWaypoint> route = [new("winkelentree", room.CentreX, 1.2f, room.GalleryZ)];
        for (int level = 0; level < p.Storeys - 1; level++)
        {
            float baseY = 1.2f + level * 3.2f;
            route.Add(new("rechte trapvoet", room.X + 1.75f, baseY, room.GalleryZ));
            route.Add(new("rechte trap en bovenbordes", room.X + 1.75f, baseY + 3.2f, room.StairFront - 8.6f));
            route.Add(new("vrije zijgang", room.X + 3.25f, baseY + 3.2f, room.StairFront - 8.6f));
            route.Add(new("voorste galerij", room.X + 3.25f, baseY + 3.2f, room.GalleryZ));
            route.Add(new("verdiepingskamer", room.CentreX, baseY + 3.2f, room.GalleryZ));
        }
        return Array.AsReadOnly(route.ToArray());
    }

    /// <summary>
    /// These are the centre-relative entrance x values of unrotated buildings, which front the
    /// north paving band; SouthEntries does the same for half-turned ones.
    /// </summary>
    private static readonly float[] NorthEntries =
        BrickSpectacleBuildingPlan.Buildings.Where(p => p.QuarterTurns == 0).Select(p => p.Entrance.X - BrickCityPlan.Centre).Concat(Lots.Where(p => p.QuarterTurns == 0).Select(p => p.Entrance.X - BrickCityPlan.Centre)).ToArray();
    private static readonly float[] SouthEntries =
        BrickSpectacleBuildingPlan.Buildings.Where(p => p.QuarterTurns == 2).Select(p => p.Entrance.X - BrickCityPlan.Centre).Concat(Lots.Where(p => p.QuarterTurns == 2).Select(p => p.Entrance.X - BrickCityPlan.Centre)).ToArray();
    public static bool ContainsWorld(int x, int z) => ShowcaseBounds.Contains(x - BrickCityPlan.Centre, z - BrickCityPlan.Centre);
    public static bool TryPavingColour(int worldX, int worldZ, out int colour)
    {
        int x = worldX - BrickCityPlan.Centre, z = worldZ - BrickCityPlan.Centre;
        // Only two bands are paved, north rows -447..-438 and south rows -423..-412, within x
        // -67..67; anything outside them returns false.
        if (x is < -67 or > 67 || z is not (>= -447 and <= -438 or >= -423 and <= -412))
        {
            colour = 28; return false;
        }
        // A 3×3 square around each tree gets colour 28.
        foreach (BrickShowcaseTree t in Trees)
            if (x >= t.X - 1 && x <= t.X + 1 && z >= t.Z - 1 && z <= t.Z + 1) { colour = 28; return true; }
        bool north = z < -430;
        // A cell is in a main lane when its centre x+.5 lies within 1.6 of an entrance.
        bool inMainLane = (north ? NorthEntries : SouthEntries).Any(m => Math.Abs(x + .5 - m) < 1.6);
        // The lane stones are the three rows at each outer edge of a band.
        bool inLaneStone = north ? z >= -440 || z <= -446 : z <= -421 || z >= -413;
        bool inPatio = PatioXs.Any(pX => Math.Abs(x - pX) <= 3 && (north ? z >= -446 && z <= -442 : z >= -418 && z <= -415));
        if (!inLaneStone && !inMainLane && !inPatio) { colour = 28; return true; }
        if (inPatio && !inMainLane) { colour = 5; return true; }
        // The band's outer rows and every 13th column get colour 1, for example x=-55, since
        // (-55+68)%13 is 0; all other cells get 194.
        colour = z is -447 or -438 or -423 or -412 || (x + 68) % 13 == 0 ? 1 : 194;
        return true;
    }
}
