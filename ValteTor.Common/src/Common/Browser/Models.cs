namespace ValteTor.Common.Browser;

/// <summary>One row of the Browser feature-status list (<c>features</c>).</summary>
/// <param name="Id">Stable feature id (e.g. <c>core-life</c>, <c>map</c>).</param>
/// <param name="Name">Display name shown to the player.</param>
/// <param name="CoreApi">The engine API the feature maps onto.</param>
/// <param name="State">A concise readiness label.</param>
/// <param name="Notes">A one-line description of the feature.</param>
public sealed record BrowserFeature(
    string Id,
    string Name,
    string CoreApi,
    string State,
    string Notes);

/// <summary>One row of the Browser game catalogue (<c>games</c>).</summary>
/// <param name="Id">The engine rule-set id (see <c>ValteTor.Core.Rules.RuleSets</c>).</param>
/// <param name="Name">Display name.</param>
/// <param name="Rules">The rule-set line name (usually the same as <paramref name="Name"/>).</param>
/// <param name="Active"><see langword="true"/> while the game's timer is running.</param>
/// <param name="CanStart"><see langword="true"/> when the MOD may start the game now.</param>
/// <param name="Reason">Why the game cannot start (<c>CanStart == false</c>): a warning for a
/// running game, or a level requirement such as the Death Match bonus total. Empty when
/// <see cref="CanStart"/> is <see langword="true"/>.</param>
/// <param name="Progress">Game-specific status text (a Schatzsuche chest count, a Death Match
/// preview); empty when the game shows no extra progress.</param>
/// <param name="Instruction">How the running game ends or a chest is collected, for the
/// Guide box; empty for game modes that need no instruction.</param>
/// <param name="CanStop"><see langword="true"/> when a player may end this running game locally.</param>
public sealed record BrowserGame(
    string Id,
    string Name,
    string Rules,
    bool Active,
    bool CanStart,
    string Reason,
    string Progress,
    string Instruction,
    bool CanStop);

/// <summary>One row of the Browser map-marker catalogue (<c>map-markers</c>).</summary>
/// <param name="Id">The engine marker id (<c>WorldMap.AddMarker</c>), also the dot's identity.</param>
/// <param name="Name">Display label rendered above the dot.</param>
/// <param name="Kind">The renderer’s MOD-sprite key (e.g. <c>spawn</c>, <c>schatzsuche</c>).</param>
/// <param name="Position">World position <c>[x, y, z]</c>.</param>
/// <param name="Meters">Horizontal distance in metres from the spectator avatar.</param>
/// <param name="Active"><see langword="false"/> for a consumed marker rendered faded.</param>
/// <param name="Hint">A one-line hint (the marker's map context); empty when it has none.</param>
/// <param name="GameId">The owning game id for a single-game beacon, or an empty string for
/// the aggregate route/reach rows.</param>
/// <param name="Key">The stable resource key rendered by the client.</param>
/// <param name="Icon">The generic marker icon key.</param>
/// <param name="MapOffset">Optional dashboard-only map adjustment <c>[x, y, z]</c>.</param>
/// <param name="Body">Optional multi-line tooltip body.</param>
public sealed record BrowserMapMarker(
    int Id,
    string Name,
    string Kind,
    float[] Position,
    int Meters,
    bool Active,
    string Hint)
{
    /// <summary>
    /// The default of an empty string, not null, keeps aggregate route and reach rows
    /// distinguishable from single-game beacons by comparing against "" alone.
    /// </summary>
    public string GameId { get; set; } = "";
    /// <summary>
    /// Defaults to an empty string so a marker built from the positional constructor alone still
    /// serializes every text field as a string.
    /// </summary>
    public string Key { get; init; } = "";
    /// <summary>
    /// When left empty, no generic icon key is supplied and the renderer has only Kind to pick a
    /// sprite from.
    /// </summary>
    public string Icon { get; set; } = "";
    /// <summary>
    /// MapOffset has no initializer, so it is null unless set; readers must treat a null offset as
    /// no adjustment rather than index it.
    /// </summary>
    public float[] MapOffset { get; init; }
    /// <summary>
    /// An empty body means no tooltip text; line breaks inside it are kept and form the multi-line
    /// tooltip.
    /// </summary>
    public string Body { get; init; } = "";
}

/// <summary>The selected-goal block of the Browser (<c>goal</c>); empty when no goal/route is
/// selected.</summary>
/// <param name="Name">Headline: the marker's display name (the goal name, or a placed
/// marker's), e.g. <c>Schatzbeute</c> or <c>Schatzsuche-Kiste eingelöst</c>.</param>
/// <param name="Hint">The selected marker's map-context line (the reason/progress
/// found for this goal on the map), empty when it has none.</param>
/// <param name="Distance">"About 4 blocks away" (English) or "In 4 Bloecken" (German).</param>
/// <param name="ArrowVisible">Directional-arrow visibility (the MOD's arrow toggle).</param>
/// <param name="DistanceVisible">Distance-readout visibility (the MOD's distance toggle).</param>
/// <param name="Position">Goal position <c>[x, y, z]</c> (the centre of the house).</param>
/// <param name="Bearing">Yaw in degrees from the spectator avatar to the goal, as the
/// MOD's directional arrow renders it: the signed horizontal bearing <c>atan2(dx, dz)</c>
/// minus the player's own yaw (0 = the arrow points straight ahead, +90 = to the side).</param>
/// <param name="Kind">The selected marker's kind key (e.g. <c>schatzsuche</c>, <c>safehouse</c>),
/// empty for a selected town target — the client picks the matching MOD sprite from it.</param>
public sealed record BrowserGoal(
    string Name,
    string Hint,
    string Distance,
    bool ArrowVisible,
    bool DistanceVisible,
    float[] Position,
    float Bearing)
{
    /// <summary>Marker kind; empty when the target is not a placed marker.</summary>
    public string Kind { get; init; } = "";
    /// <summary>The "Region / Part" position qualifier shown as the third Goal row, matching
    /// the MOD GoalHostBlock's third row ("Lago / Molo est"); empty when the target has none
    /// (a placed marker, or a definition without a Part).</summary>
    public string Area { get; init; } = "";
}
