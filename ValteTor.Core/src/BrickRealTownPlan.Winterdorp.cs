/*
 * Holds the winter village part of the town plan: a point test against the WinterPaving
 * rectangles, and a list of named buildings, each with an x and z position and a Level. The point
 * test needs only the rectangle bounds X0, X1, Z0 and Z1. The building list is built by a separate
 * method that takes no input.
 */
namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>
    /// Reports whether the point falls inside at least one paving rectangle. Returns true on the
    /// first match and false if none match or WinterPaving is empty.
    /// </summary>
    public static bool WinterPavedAt(float x, float z)
    {
        foreach (var c in WinterPaving)
        {
            // Each range includes its low edge and excludes its high edge. For a rectangle with X0
            // = 540 and X1 = 580, x = 540 matches and x = 580 does not, so two rectangles sharing
            // an edge never both claim that edge. A NaN coordinate fails every comparison and
            // never matches.
            if (x >= c.X0 && x < c.X1 && z >= c.Z0 && z < c.Z1) return true;
        }

        // Reached when no rectangle contains the point, including when WinterPaving is empty.
        return false;
    }

    /// <summary>
    /// Each call builds and returns a new array, so changing the result does not affect later
    /// calls. Names can repeat: "561412" appears at six positions. "winter-plein" and
    /// "winter-kerstmarkt" share the point (560, -578). Most Level values are 60.604, but some
    /// differ, such as 95.604 for "winter-berghut". Some entries pass a third integer argument to
    /// the constructor.
    /// </summary>
    private static Building[] WinterdorpMore() =>
    [
        new Building("winter-poort", 560f, -515f) { Level = 60.604f },
        new Building("verbind-winterdorp", 560.0f, -397.0f) { Level = 40.604f },
        new Building("winter-bakkerij", 541f, -494f) { Level = 60.604f },
        new Building("winter-postkantoor", 541f, -508f) { Level = 60.604f },
        new Building("winter-speelgoed", 541f, -526f) { Level = 60.604f },
        new Building("winter-muziek", 541f, -540f) { Level = 60.604f },
        new Building("winter-brandweer", 579f, -496f) { Level = 60.604f },
        new Building("winter-cafe", 579f, -511f) { Level = 60.604f },
        new Building("winter-elfenclub", 579f, -525f) { Level = 60.604f },
        new Building("winter-snoepwinkel", 579f, -539f) { Level = 60.604f },
        new Building("winter-station", 470, -525f) { Level = 60.604f },
        new Building("winter-kerstwerkplaats", 632f, -578f) { Level = 60.604f },
        new Building("winter-berghotel", 560f, -800f) { Level = 60.604f },
        new Building("winter-plein", 560f, -578f) { Level = 60.604f },
        new Building("winter-kerstmarkt", 560f, -578f) { Level = 60.604f },
        new Building("winter-plaveisel", 560f, -560f) { Level = 60.604f },
        new Building("winter-ijsbaan", 450f, -560f) { Level = 60.604f },
        new Building("winter-sneeuwpret", 660f, -506f) { Level = 60.604f },
        new Building("winter-kerstmanserf", 610f, -606f) { Level = 60.604f },
        new Building("winter-skivoet", 600f, -668f) { Level = 60.604f },
        new Building("winter-piste", 610f, -750f) { Level = 60.604f },
        new Building("winter-berghut", 557f, -827f) { Level = 95.604f },
        new Building("winter-bos-west", 420f, -660f) { Level = 60.604f },
        new Building("winter-bos-oost", 700f, -520f) { Level = 60.604f },
        new Building("winter-bos-midden", 560f, -700f) { Level = 60.604f },
        new Building("winter-trein", 450f, -565f) { Level = 60.604f },
        new Building("winter-stoeltjeslift", 520f, -750f) { Level = 60.404f },
        new Building("winter-rodelbaan", 470f, -735f) { Level = 61.604f },
        new Building("winter-skiers", 620f, -750f) { Level = 62.604f },
        new Building("40353", 655f, -602f, 3) { Level = 61f },
        new Building("10267", 655f, -545f, 3) { Level = 61f },
        new Building("40274", 609f, -554f, 3) { Level = 61f },
        new Building("40425", 547.0f, -483.5f, 2) { Level = 61f },
        new Building("40425", 573.0f, -483.5f, 2) { Level = 61f },
        new Building("30027", 608.0f, -586f, 3) { Level = 61f },
        new Building("30027", 611.0f, -590f, 3) { Level = 61f },
        new Building("30027", 608.0f, -594f, 3) { Level = 61f },
        new Building("561412", 550.5f, -501f) { Level = 61f },
        new Building("561412", 550.5f, -530f) { Level = 61f },
        new Building("561412", 569.5f, -503f) { Level = 61f },
        new Building("561412", 569.5f, -532f) { Level = 61f },
        new Building("561412", 524f, -610f) { Level = 61f },
        new Building("561412", 596f, -610f) { Level = 61f },
        new Building("60083", 596f, -488f, 1) { Level = 61f },
        new Building("349", 420f, -700f, 2) { Level = 67f },
        new Building("31025", 681f, -705f, 2) { Level = 60.604f },
        new Building("31048", 410f, -760f, 2) { Level = 81f },
        new Building("5766", 698f, -770f, 2) { Level = 83f },
        new Building("1472", 701f, -810f, 2) { Level = 94f },
    ];
}
