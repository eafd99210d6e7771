/*
 * Immutable records that carry town set catalog entries, a chosen set with its quarter turns, a
 * placement check result with its bounds, and display preferences.
 */
namespace ValteTor.Common.Browser;


public sealed record BrowserTownSet(string Model, string Name, string SetNumber, int Year, string Group);

public sealed record BrowserTownSetSelection(string Model, string Name, string SetNumber, int Year, int QuarterTurns);

/// <summary>
/// Record equality compares the Position, Min and Max arrays by reference, so two targets holding
/// equal coordinates in separate arrays are unequal.
/// </summary>
public sealed record BrowserTownSetTarget(bool Valid, float[] Position, string Reason, int QuarterTurns, float[] Min, float[] Max);

/// <summary>
/// Callers may omit the trailing parameters, which take the defaults shown.
/// </summary>
public sealed record BrowserDisplayPreferences(
    int ViewDistance,
    int Sensitivity,
    int FovDeg,
    int UiScalePct,
    int RenderScalePct,
    int TextureQuality,
    int GraphicsPreset,
    bool AutoViewDistance,
    bool HighContrastUi,
    bool LightEffectsEnabled,
    bool DistantTerrain,
    bool BloomEnabled = true,
    bool SoftEdgesEnabled = true,
    bool WaterEffectsEnabled = true,
    bool ColorGradingEnabled = true,
    int FrameLimit = 60,
    int BloomResolutionPct = 100,
    bool DepthOfFieldEnabled = false);
