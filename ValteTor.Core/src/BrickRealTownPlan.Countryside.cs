namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>Whether <paramref name="building"/> indexes one of the countryside transitions between the towns.</summary>
    public static bool IsCountrysideTransitionPlacement(int building)
    {
        // Reading Buildings first makes sure the list has been built, so the recorded range holds
        // its value from that build and not its default. The range is half-open.
        _ = Buildings;
        return building >= _countrysideFirst && building < _countrysideFirst + _countrysideCount;
    }
}
