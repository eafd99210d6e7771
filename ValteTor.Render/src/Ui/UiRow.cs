namespace ValteTor.Ui;

/// <summary>
/// One authored tree row: a named, gated, ordered left-to-right strip of
/// circles on a tree page — rendered with its OWN governor, never equalized
/// against another row. The long-press menu is a binary radial tree
/// (<c>UiMenuPanel</c>): each <see cref="UiMenu.Rows"/> entry is where the
/// set readouts, the steppers (bound circles with labeled option ladders)
/// and the implemented actions live, declared one place with one Groups
/// color. Mechanic, never theming: which circles, under what gate, in what
/// order is the author's.
/// </summary>
/// <param name="Kind">What to render: a title across the row, or a governor
/// of circles.</param>
/// <param name="Id">Stable row id (diagnostics, tooltip targeting).</param>
/// <param name="Label">Title text (kind=title) or author subtitle context.</param>
/// <param name="Hint">Extra context shown on the tooltip line when hovered.</param>
/// <param name="Binding">Live readout expression (<c>&lt;key&gt;</c> /
/// <c>&lt;key&gt;?</c>, the UiTile grammar); truthy = wake.</param>
/// <param name="Command">Sent as <c>{"id","command",...}</c> when a wake tile
/// is pressed (details nest inside, array values join with ';').</param>
/// <param name="Options">Present = a stepper: ordered labeled ladder
/// (label under Label); tapped tiles step forward along it, the green cap
/// tile steps back. Receives <c>{"id","set":&lt;value&gt;}</c>.</param>
/// <param name="Columns">Per-row override of the governor.</param>
public sealed record UiRow(UiRowKind Kind, string Id, string Label,
    string Hint, string Binding, string Command,
    IReadOnlyList<UiOption>? Options, int Columns, IReadOnlyList<string> When);
