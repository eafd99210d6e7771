namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>Small vector glyphs drawn on icon buttons: an arrow out of or into a chest.</summary>
    private enum IconGlyph
    {
        ChestOut,
        ChestIn,
    }
}
