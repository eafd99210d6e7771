/*
 * Holds the mx0, my0, sw and sh floats of one minimap glyph.
 */
namespace ValteTor.Render;

public sealed partial class WorldRenderer
{
    private struct MinimapGlyph
    {
        public float mx0, my0, sw, sh;
    }
}
