/*
 * Per-frame rules deciding whether the game runs, which input counts, and how far simulation and
 * menu time advance.
 */
using System;

namespace ValteTor.Game;

public static class GameFramePolicy
{
    public static bool ShouldRun(bool hidden, bool lanActive)
    {
        return !hidden || lanActive;
    }

    public static bool AcceptLocalShortcut(bool keyDown, bool focused, bool hidden)
    {
        return keyDown && focused && !hidden;
    }

    public static bool PointerModeAfterTab(bool current, bool tabEdge, bool screenOpen)
    {
        return tabEdge && !screenOpen ? !current : current;
    }

    public static float SimulationDelta(float elapsed, bool localInteractionPaused, bool lanActive)
    {
        // A local pause freezes time unless LAN is active; otherwise 0.2 becomes 0.05 and 0
        // becomes 0.0001.
        return localInteractionPaused && !lanActive ? 0 : Math.Clamp(elapsed, .0001f, .05f);
    }

    public static float BakeryMenuDelta(
        float elapsed,
        bool focused,
        bool explicitPause,
        bool fruitStorageOpen,
        bool lanActive)
    {
        // The finiteness check matters because Math.Clamp passes NaN through unchanged.
        return !focused || explicitPause || !fruitStorageOpen || lanActive || !float.IsFinite(elapsed)
            ? 0
            : Math.Clamp(elapsed, 0, .05f);
    }
}
