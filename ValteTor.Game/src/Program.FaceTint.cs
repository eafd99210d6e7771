/*
 * Wraps one face tuple: polygon points, depth, an int Rgb colour, a shade and a blend flag.
 */
using System.Drawing;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct FaceTint
    {
        public (PointF[] Points, float Depth, int Rgb, float Shade, bool Blend) face;
    }
}
