using System;
using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// A thing a player placed in the city, such as a tree, a rock, a fence or a lantern.
/// </summary>
/// <param name="Id">Permanent id.</param>
/// <param name="Kind">What it is.</param>
/// <param name="Variant">Which variant of the kind.</param>
/// <param name="StudX">The pivot on the ground, in world studs.</param>
/// <param name="PlateY">The height, in plates.</param>
/// <param name="StudZ">Same as StudX, along Z.</param>
/// <param name="Turn">The rotation.</param>
public readonly record struct CityProp(
    int Id, CityPropKind Kind, byte Variant, int StudX, int PlateY, int StudZ, byte Turn);

/// <summary>
/// Names are part of the save format and must never change; new kinds go on
/// the end.
/// </summary>
public static class CityProps
{
    /// <summary>
    /// A kind's byte value is its index here, so the order may not change and new names only go on
    /// the end.
    /// </summary>
    private static readonly string[] Names =
    {
        "tree-round", "tree-birch", "tree-blossom", "tree-autumn", "tree-poplar",
        "tree-fir", "tree-palm", "tree-fruit", "tree-willow", "bush", "flower-red",
        "flower-yellow", "flower-white", "flower-blue", "grass", "fern", "rock-small",
        "rock-large", "fence-wood", "fence-white", "hedge", "lantern", "bench"
    };

    public static string Name(CityPropKind kind) =>
        IsValid(kind) ? Names[(byte)kind] : throw new ArgumentOutOfRangeException(nameof(kind));

    public static bool IsValid(CityPropKind kind) => (byte)kind < Names.Length;

    /// <summary>The kind a save line names; false when it names none we know.</summary>
    public static bool TryParse(string name, out CityPropKind kind)
    {
        // The out value is the first kind even on failure; only the return value tells whether a
        // name was found.
        kind = CityPropKind.TreeRound;
        var index = Array.IndexOf(Names, name);
        if (index < 0) return false;
        kind = (CityPropKind)(byte)index;
        return true;
    }

    /// <summary>
    /// Relies on every kind from the first up to Bush being a tree or bush, which matches the order
    /// of the names above.
    /// </summary>
    public static bool IsTree(CityPropKind kind) => kind <= CityPropKind.Bush;
}
