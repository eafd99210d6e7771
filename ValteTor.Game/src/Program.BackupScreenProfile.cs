/*
 * Holds one named screen profile with its logical and actual widths and heights.
 */
namespace ValteTor.Game;

internal static partial class Program
{
    private struct BackupScreenProfile
    {
        public (string Name, int LogicalWidth, int LogicalHeight, int Width, int Height) profile;
    }
}
