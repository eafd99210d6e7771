/*
 * Rewrites a frame's FrameInput from raw key and mouse states before gameplay reads it. For rocket
 * navigation, RocketNavigationPilot first finds the local seat flying the mounted rocket, and
 * RouteRocketNavigation then moves the primary frame's destination and confirm to that seat's
 * frame. The other helpers fold modifier keys into undo or quest toggles, hotbar scrolls, airplane
 * throttle, garden jumps and sprint or crouch.
 */
using ValteTor.Core;

namespace ValteTor.Game;

/// <summary>Pure wiring for the native local players' keyboard and mouse input.</summary>
public static class LocalPlayerInput
{
    /// <summary>Maps a digit key 0..9 to a destination 1..10, where 0 picks ten.</summary>
    public static int RocketDestinationFromDigit(int digit) => digit is < 0 or >= 10
        ? 0
        : digit == 0 ? 10 : digit;

    /// <summary>The local seat that pilots the mounted rocket, or 0 when none does.</summary>
    public static int RocketNavigationPilot(Simulation sim)
    {
        var runtime = sim.Planetary;
        int PilotFor(PlanetaryActor actor)
        {
            if (!actor.Mounted) return 0;
            // In a networked session a seat counts only when the rocket's pilot belongs to this
            // machine's peer; otherwise the runtime's own pilot seat is used.
            int seat = runtime.NativeLan is { } lan
                ? lan.GetPilot(actor.RocketIndex) is { Peer: var p } pilot && p == lan.OwnPeer ? pilot.Local : 0
                : runtime.GetPilot(actor.RocketIndex);
            // The seat must also be an active local player, or no one pilots.
            return seat > 0 && sim.IsLocalPlayerActive(seat) ? seat : 0;
        }
        // Without a planetary runtime, seat 1 pilots when in the rocket; otherwise the split
        // driver pilots.
        if (runtime is null) return sim.InRocket ? 1 : sim.RocketSplitDriver;
        // When seat 1 is mounted it alone decides, and seats 2 to 4 are not checked even if it
        // yields 0.
        if (runtime.Actor(1).Mounted)
            return PilotFor(runtime.Actor(1));
        // A crew seat counts only when it pilots its own actor's rocket.
        for (int crew = 2; crew <= 4; crew++)
            if (PilotFor(runtime.Actor(crew)) == crew) return crew;
        return 0;
    }

    /// <summary>A released pointer is a cockpit map: destination keys stay map/menu keys.</summary>
    public static void SuppressGameplayForFreePointer(ref FrameInput input, int clickedDestination = 0)
    {
        UiRouter.SuppressGameplayKeys(ref input);
        // Destinations are 1-based, so a click on 3 selects body 2 if that body is valid.
        if (clickedDestination >= 1 && SpaceWorlds.IsBodyValid((SpaceBody)(clickedDestination - 1)))
            input.RocketDestinationSelect = clickedDestination;
    }

    /// <summary>One rocket cockpit intent belongs to its mounted crew, never to observers.</summary>
    public static void RouteRocketNavigation(ref FrameInput primary, ref FrameInput second, ref FrameInput third,
        ref FrameInput fourth, int pilot)
    {
        // Only the primary frame's digit and confirm are kept, and all four frames are cleared
        // first, so a pilot of 0 or above 4 leaves every frame without navigation.
        int digit = primary.RocketDestinationSelect;
        bool confirm = primary.RocketTravelConfirm;
        primary.RocketDestinationSelect = second.RocketDestinationSelect = third.RocketDestinationSelect =
            fourth.RocketDestinationSelect = 0;
        primary.RocketTravelConfirm = second.RocketTravelConfirm = third.RocketTravelConfirm =
            fourth.RocketTravelConfirm = false;
        switch (pilot)
        {
            case 1: primary.RocketDestinationSelect = digit; primary.RocketTravelConfirm = confirm; break;
            case 2: second.RocketDestinationSelect = digit; second.RocketTravelConfirm = confirm; break;
            case 3: third.RocketDestinationSelect = digit; third.RocketTravelConfirm = confirm; break;
            case 4: fourth.RocketDestinationSelect = digit; fourth.RocketTravelConfirm = confirm; break;
        }
    }

    public static void ApplyBuildUndoShortcut(ref FrameInput input, bool zPressed, bool controlDown)
    {
        // Ctrl+Z undoes a build and plain Z toggles quests, so one press never does both.
        input.BuildUndo = zPressed && controlDown;
        input.ToggleQuests = zPressed && !controlDown;
        if (input.BuildUndo) input.Crouch = false;
    }

    public static void ApplyBuildingWheel(ref FrameInput input, int steps, bool controlDown, bool shiftDown,
        bool partBuilding)
    {
        if (controlDown)
            input.HotbarCategoryScroll = (int)Math.Clamp((long)input.HotbarCategoryScroll + steps, -32, 32);
        else if (shiftDown && partBuilding)
            input.HotbarColourScroll = (int)Math.Clamp((long)input.HotbarColourScroll + steps, -32, 32);
        else input.HotbarScroll = (int)Math.Clamp((long)input.HotbarScroll + steps, -32, 32);
    }

    public static void ApplyAirplaneThrottle(ref FrameInput input, bool piloting, int player, int localPlayers,
        Func<int, bool> keyDown)
    {
        if (!piloting) return;
        var (up, down) = SplitControls.AirplaneThrottleKeysFor(player);
        // A key code of 0 means no binding and is never polled.
        bool firstUp = up != 0 && keyDown(up), firstDown = down != 0 && keyDown(down);
        if (player == 1)
        {
            // Player 1 also accepts key codes 82 and 70 unless another local player has reserved
            // them.
            firstUp |= !SplitControls.IsKeyReservedForOtherPlayer(82, localPlayers) && keyDown(82);
            firstDown |= !SplitControls.IsKeyReservedForOtherPlayer(70, localPlayers) && keyDown(70);
        }
        // Both keys or neither give 0; one key gives +1 or -1.
        input.Throttle = (firstUp ? 1f : 0f) - (firstDown ? 1f : 0f);
        // Hotbar scrolling is dropped while piloting.
        input.HotbarScroll = input.HotbarCategoryScroll = input.HotbarColourScroll = 0;
    }

    public static void ApplyGardenMouseHold(ref FrameInput input, bool gardenGame, bool leftDown)
    {
        if (!gardenGame) return;
        // In the garden game, holding the left button adds a jump and cancels breaking.
        input.Jump |= leftDown;
        input.Break = false;
    }

    public static bool PartyDown(bool eDown, bool leftShiftDown) => eDown && leftShiftDown;

    /// <summary>
    /// E with left Shift means party, except when a menu is open, where E stays next item.
    /// </summary>
    public static bool NextItemDown(bool eDown, bool leftShiftDown, bool menuOpen) =>
        eDown && (menuOpen || !leftShiftDown);

    public static void ApplyPlayerTwoModifier(ref FrameInput input, bool rightCtrlDown, bool swimming,
        bool flying)
    {
        input.Sprint = rightCtrlDown;
        input.Crouch = rightCtrlDown;
    }
}
