using System;

namespace ValteTor.Game;

/// <summary>Pure policy seams for unattended loading and deterministic interactions.</summary>
public static class GameFramePolicy
{
    /// <summary>Hidden client still pumps when a LAN client or listener is active.</summary>
    public static bool ShouldRun(bool hidden, bool lanActive) => !hidden || lanActive;

    /// <summary>Local gameplay shortcuts require native focus and a visible client window.</summary>
    public static bool AcceptLocalShortcut(bool keyDown, bool focused, bool hidden) =>
        keyDown && focused && !hidden;

    /// <summary>Tab changes pointer ownership only on a fresh edge outside any screen.</summary>
    public static bool PointerModeAfterTab(bool current, bool tabEdge, bool screenOpen)
        => tabEdge && !screenOpen ? !current : current;

    /// <summary>Local interactions freeze; LAN polling and frame throttling remain.</summary>
    public static float SimulationDelta(float elapsed, bool localInteractionPaused, bool lanActive)
        => localInteractionPaused && !lanActive ? 0f : Math.Clamp(elapsed, 0.0001f, 0.05f);

    /// <summary>Bakery menu advances only while focused, unpaused, with fruit storage open and no LAN session.</summary>
    public static float BakeryMenuDelta(float elapsed, bool focused, bool explicitPause,
        bool fruitStorageOpen, bool lanActive)
        => focused && !explicitPause && fruitStorageOpen && !lanActive && float.IsFinite(elapsed)
            ? Math.Clamp(elapsed, 0f, 0.05f)
            : 0f;
}
