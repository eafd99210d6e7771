/*
 * Declares the walker's per-command input and its saved state: movement axes in a caller-given
 * forward/right frame, and feet, velocity and movement modes.
 */
namespace ValteTor.Core;

/// <summary>Small, explicit command-level input consumed by the pure walker.</summary>
public readonly record struct PlanetWalkerInput(
    PlanetVector Forward,
    PlanetVector Right,
    float MoveForward,
    float MoveRight,
    bool Jump = false,
    bool Crouch = false,
    bool Fast = false,
    bool ToggleFlight = false);

public readonly record struct PlanetWalkerSnapshot(
    PlanetVector Feet,
    PlanetVector Velocity,
    bool Flying,
    bool Swimming,
    bool Grounded)
{
    /// <summary>
    /// Optional surface up, null unless given by an initializer.
    /// </summary>
    public PlanetVector? Up { get; init; }
}
