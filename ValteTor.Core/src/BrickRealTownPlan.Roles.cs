namespace ValteTor.Core;

public static partial class BrickRealTownPlan
{
    /// <summary>What a placement is for in the town: a plain set, ground that is walked over
    /// rather than entered, or one of the town's services.</summary>
    public enum Role : byte { Building, Ground, FireStation, Airport, Restaurant, TownHall }

    /// <summary>
    /// The role of a model: the services by their set numbers (the same ones the residents name
    /// as their station), the joining pieces and countryside transitions as ground, anything else
    /// a plain set.
    /// </summary>
    public static Role RoleOf(string model) => model switch
    {
        "10197" => Role.FireStation,
        "10159" => Role.Airport,
        "10243" => Role.Restaurant,
        "10224" => Role.TownHall,
        _ when model.StartsWith("verbind-", System.StringComparison.Ordinal)
            || model.StartsWith("overgang-", System.StringComparison.Ordinal) => Role.Ground,
        _ => Role.Building,
    };
}
