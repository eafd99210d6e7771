namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>The pause menu pages that other screens open by number.</summary>
    private static class PausePageIds
    {
        /// <summary>The main pause page with the kit menu.</summary>
        internal const int Main = 0;
        /// <summary>The in-game update page (<see cref="BuildUpdatesImage"/>).</summary>
        internal const int Updates = 6;
    }
}
