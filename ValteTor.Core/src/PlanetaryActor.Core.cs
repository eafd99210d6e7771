/*
 * Holds the per-slot state of one actor on a planet: whether it rides a rocket, its camera mode
 * and view, and where it is. Position comes from the runtime's ship for this slot when mounted,
 * and from the walker's feet otherwise.
 */
using System.Numerics;

namespace ValteTor.Core;

public sealed class PlanetaryActor
{
    private readonly PlanetaryRuntime _runtime;
    internal Quaternion ViewOrientation;
    internal Quaternion HeadOrientation = Quaternion.Identity;
    internal PlanetVector PreviousUp;
    internal Camera? CompatibilityCamera;
    internal PlanetarySurfaceChart? CompatibilityFrame;

    public int Slot { get; }
    public ContinuousPlanetaryWalker Walker { get; }
    public int RocketIndex { get; internal set; } = -1;
    public bool Mounted
    {
        get => RocketIndex >= 0;
        // Setting true keeps any existing rocket index or picks 0; setting false resets the index
        // to -1.
        internal set
        {
            if (!value) RocketIndex = -1;
            else if (RocketIndex < 0) RocketIndex = 0;
        }
    }

    public bool Cockpit { get; internal set; } = true;
    /// <summary>
    /// Unmounted gives 0 whatever Cockpit is; mounted gives 1 with Cockpit true and 2 with it
    /// false.
    /// </summary>
    public int CameraMode => Mounted ? (Cockpit ? 1 : 2) : 0;
    public PlanetVector ViewEye { get; internal set; }
    public PlanetVector ViewForward { get; internal set; }
    public PlanetVector ViewUp { get; internal set; }
    public PlanetVector Position => Mounted ? _runtime.ShipForActor(Slot).Position : Walker.Feet;
    public SpaceBody SelectedDestination { get; internal set; } = SpaceBody.Moon;

    public bool IsLegacyCompatible { get; internal set; }
    public Vector3 CompatibilityPosition { get; internal set; }

    internal PlanetaryActor(PlanetaryRuntime runtime, int slot, ContinuousPlanetaryWalker walker, Quaternion view)
    {
        _runtime = runtime;
        Slot = slot;
        Walker = walker;
        ViewOrientation = view;
        // The previous up vector starts as the walker's current up vector.
        PreviousUp = walker.Up;
    }
}
