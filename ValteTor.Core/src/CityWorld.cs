using System.Numerics;

namespace ValteTor.Core;

/// <summary>
/// Names, top parts, colours and far blocks of the city's ground kinds.
/// </summary>
public static class CityGrounds
{
    /// <summary>
    /// The index in this list is the enum's byte value, so the order must match CityGround, and
    /// Name, TryParse and IsValid all depend on it.
    /// </summary>
    private static readonly string[] Names = { "grass", "darkgrass", "sand", "snow", "rock", "earth", "gravel", "paving", "asphalt" };

    public static string Name(CityGround ground) =>
        (byte)ground < Names.Length ? Names[(byte)ground] : throw new ArgumentOutOfRangeException(nameof(ground));

    public static bool TryParse(string name, out CityGround ground)
    {
        int at = Array.IndexOf(Names, name);
        // An unknown name gives Grass as the output together with false, so callers must check the
        // result.
        ground = at < 0 ? CityGround.Grass : (CityGround)(byte)at;
        return at >= 0;
    }

    /// <summary>Whether a ground value names a known ground.</summary>
    public static bool IsValid(CityGround ground) => (byte)ground < Names.Length;

    /// <summary>The part a ground draws its top from.</summary>
    public static string TopPart(CityGround ground) => ground switch
    {
        CityGround.DarkGrass or CityGround.Gravel => "3022",
        CityGround.Paving or CityGround.Asphalt => "3068b",
        _ => "3031",
    };

    /// <summary>
    /// Colour codes for the top part; every kind not listed, Grass among them, takes 28.
    /// </summary>
    public static int TopColour(CityGround ground) => ground switch
    {
        CityGround.DarkGrass => 141,
        CityGround.Sand => 5,
        CityGround.Snow => 1,
        CityGround.Rock => 194,
        CityGround.Earth => 192,
        CityGround.Gravel => 199,
        CityGround.Paving => 194,
        CityGround.Asphalt => 26,
        _ => 28,
    };

    /// <summary>
    /// Only Rock is drawn far away in a colour different from its top.
    /// </summary>
    public static int FarColour(CityGround ground) => ground switch
    {
        CityGround.Rock => 199,
        _ => TopColour(ground),
    };

    /// <summary>The full block a ground is drawn as far away.</summary>
    public static BlockType FarBlock(CityGround ground) => ground switch
    {
        CityGround.Sand => BlockType.Sand,
        CityGround.Snow => BlockType.WoolWhite,
        CityGround.Earth => BlockType.Chocolate,
        CityGround.Gravel or CityGround.Paving => BlockType.StoneBricks,
        CityGround.Rock or CityGround.Asphalt => BlockType.Leisteen,
        _ => BlockType.WoolGreen,
    };
}

/// <summary>One column of the city: its height, what it walks on, and how deep the water in it is.</summary>
public readonly record struct CityCell(short Height, CityGround Ground, short Water);
