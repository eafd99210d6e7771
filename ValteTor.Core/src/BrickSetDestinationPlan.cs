/*
 * Describes extra destinations attached to an existing parent lot, and works out each entrance by
 * rotating local offsets into world space. The static plan holds four fixed entries. It exposes
 * them only from the quality layout version onward and finds them by a linear scan on Id.
 */
using System.Numerics;

namespace ValteTor.Core;

/// <summary>A named side building, slope, or roof belonging to an existing Set City model.</summary>
public sealed record BrickSetDestination(
    string Id,
    string Name,
    string Icon,
    int SetNumber,
    string ParentId,
    int X,
    int Z,
    int QuarterTurns,
    int Raise,
    bool WalkIn,
    string Description,
    string Hint,
    string SourceUrl)
{
    /// <summary>
    /// First, a door offset is rotated by the destination's own turns: 11 units forward for walk-in
    /// models and 12 otherwise, at a height of 1.3. Next, the (X, Raise, Z) offset is added, and
    /// the sum is rotated by the parent's turns. Finally, the result is moved onto the parent
    /// block, where the 0.5 on X and Z targets the centre of the block. Rotating before adding the
    /// offset makes the door swing with the building's own heading.
    /// </summary>
    public Vector3 EntranceFor(WorldAttractionSite parent) =>
        BrickPartPlacement.Rotate(
            BrickPartPlacement.Rotate(new Vector3(0, 1.3f, WalkIn ? 11 : 12), QuarterTurns) +
            new Vector3(X, Raise, Z), parent.QuarterTurns) +
        new Vector3(parent.X + 0.5f, parent.BaseY, parent.Z + 0.5f);

    /// <summary>
    /// Builds a temporary parent site from the lot's centre-relative position at ground level, then
    /// reuses EntranceFor.
    /// </summary>
    public Vector3 Entrance
    {
        get
        {
            BrickCityPlan.Lot lot = BrickCityPlan.Find(ParentId);
            return EntranceFor(new(ParentId, ParentId, default, BrickCityPlan.Centre + lot.X, BrickCityPlan.GroundLevel, BrickCityPlan.Centre + lot.Z, lot.QuarterTurns));
        }
    }
}

/// <summary>Verified destinations placed beside existing Set City models.</summary>
public static class BrickSetDestinationPlan
{
    /// <summary>
    /// Prefix that each entry joins with a product slug to form its source link.
    /// </summary>
    private const string Product = "https://www.lego.com/en-us/product/";

    public static readonly System.DateOnly SourcesCheckedOn = new(2026, 10, 18);

    public static IReadOnlyList<BrickSetDestination> All { get; } = System.Array.AsReadOnly<BrickSetDestination>(
    [
        new("village10325", "Alpenlodge", "🏔", 10325, "brickski", -31, -3, 3, 0, true,
            "Een houten alpenlodge met sneeuwkap, schoorsteen, open ontvangstkamer, echte trap en balkon naast de werkende skihelling.",
            "Volg het sneeuwpad naar het grote houten chalet. De voordeur is open; rechts binnen loopt de trap naar het balkon.",
            Product + "alpine-lodge-10325"),
        new("village41756", "Friends · Skicafé", "☕", 41756, "brickski", 32, 1, 1, 0, true,
            "Een lager skicafé met diep sneeuwroofdak, veranda, open haard en skirekken. De bestaande lift en slalom liggen ernaast.",
            "Het blauwe gevelbord markeert het café aan de rechterkant van de piste. De slalom start met X bovenaan de bestaande helling.",
            Product + "holiday-ski-slope-and-cafe-41756"),
        new("fairground41130", "Friends · Reuzenradplein", "🎡", 41130, "brickpark", 38, -7, 0, 0, false,
            "Een reuzenrad van echte onderdelen met acht gekleurde gondels, slanke spaken en een betegeld kermisplein. Het rad is een kijkmodel.",
            "Bekijk het reuzenrad naast de werkende achtbaan. Via het betegelde zijpad bereik je de echte race- en botsauto’s; het rad zelf heeft nog geen rit.",
            Product + "amusement-park-roller-coaster-41130"),
        new("fairground10257", "Creator · Carrouselplein", "🎠", 10257, "brickpark", -38, -7, 0, 0, false,
            "Een blauw-witte carrousel met gestreepte kap, verhoogd bordes en kleine opgebouwde dieren. De carrousel is een kijkmodel; achter de achtbaan ligt een beloopbaar doolhof.",
            "Loop rond de carrousel en zoek het tuinlabyrint achter de achtbaan. De carrousel draait nog niet en heeft geen instapfunctie.",
            Product + "carousel-10257")
    ]);

    /// <summary>
    /// Layouts below QualityLayoutVersion get an empty list, so none of these destinations appear
    /// in them.
    /// </summary>
    public static IReadOnlyList<BrickSetDestination> ForLayout(int layout) =>
        layout >= BrickCityPlan.QualityLayoutVersion ? All : [];

    /// <summary>
    /// A linear scan over the four entries with ordinal, case-sensitive ==. The first match wins. A
    /// null id matches nothing and returns false, with destination set to null.
    /// </summary>
    public static bool TryFind(string id, out BrickSetDestination destination)
    {
        foreach (BrickSetDestination candidate in All)
            if (candidate.Id == id) { destination = candidate; return true; }
        destination = null!;
        return false;
    }
}
