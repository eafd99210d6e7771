using ValteTor.Core;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>How the places book groups the play spots and set buildings of the Parts world.</summary>
    private static class ThemeRules
    {
        /// <summary>The curated iconic sets, older and recent.</summary>
        internal static bool IsIconic(BrickWorldSet set) =>
            BrickIconicSetPlan.TryFind(set.Id, out _) || BrickRecentSetPlan.TryFind(set.Id, out _);

        /// <summary>The release label of a recent set ("2026" or "2025–2026"); "" for every other place.</summary>
        internal static string Theme(BrickWorldSet set) => BrickRecentSetPlan.ReleaseYear(set.Id) switch
        {
            2026 => "2026",
            2025 => "2025–2026",
            _ => "",
        };

        internal static bool IsAirport(BrickWorldSet set) => set.Id == "airport";

        /// <summary>The set buildings with their own block: the named big sets and the spectacle row with the space base.</summary>
        internal static bool IsSetBuilding(BrickWorldSet set) =>
            set.Id is "castle" or "ninja-lair" or "pirate-isle" or "dragon-isle" or "dino-buildable" or "city-skyscraper" or "airport"
            || BrickSpectacleBuildingPlan.TryFind(set.Id, out _);

        /// <summary>The twelve set houses around the town square of the quality city.</summary>
        internal static bool IsTownSquare(BrickWorldSet set) => BrickQualityCityPlan.All.Any(building => building.Id == set.Id);

        internal static bool IsFriends(BrickWorldSet set) => set.Id.StartsWith("friends", StringComparison.Ordinal);
    }
}
