/*
 * Pairs a profile directory with an offscreen surface for backup screen output.
 */
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private struct BackupScreenOutput
    {
        public string profileDirectory;
        public OffscreenSurface surface;
    }
}
