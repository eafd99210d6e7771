using System.Text.Json;

namespace ValteTor.Ui;

/// <summary>
/// A radial-status node: one circle inside a <see cref="UiGroup"/> ring. It is both
/// a status readout (<see cref="Binding"/>, <c>&lt;key&gt;</c> / <c>&lt;key&gt;?</c>
/// resolved by <c>UiMenuPanel.Format</c>) and, when <see cref="Command"/> is set, a
/// press target — a tile is a menu node, which is why the tree has no turnstile
/// between status and action. This is the circle the radial menu draws and the path
/// surface hit-tests; the tree renders it as a flat control in <see cref="UiGroup.Tiles"/>.
/// </summary>
/// <param name="Checkbox">The node displays as a checkbox whose state is Binding
/// resolved as truthy/falsy. Read from an optional <c>"checkbox"</c> JSON field;
/// absent (the shipped default) keeps the flat tile — round sentinel
/// haabs items build no element, so the parser must not invent one.</param>
public sealed record UiTile(string Id, string Icon, string Label, string Tooltip,
    string Command, string Key, IReadOnlyList<string> When,
    string Binding = "", IReadOnlyList<UiOption>? Options = null, bool Checkbox = false);

/// <summary>A named, uniform action ring inside the menu, shown together on
/// its own sheet page. Tiles share one size inside a group — statuses and
/// actions alike; that size is the author's owed band area. <paramref name="Columns"/>
/// caps how many one row of the ring holds and equalises column widths — 3 for the
/// recipe's three stances, 0 (content-driven width) for auto-filled rings.</summary>
public sealed record UiGroup(string Id, string Title, int Columns, IReadOnlyList<UiTile> Tiles);

/// <summary>
/// The radial control menu. Real stat groups ring around a central
/// info circle; stats fill the sizing before actions do. This is the radial's
/// own JSON model (<c>ui_configs/radial.json</c>): one circle at a time fits a
/// screen, so grouping — not pagination — is what scales it. Mechanic, never
/// theming: no default file is a fallback — <c>RadialMenuPanel</c> falls back
/// to the recipe radials on a missing/invalid file.
/// </summary>
/// <param name="Title">Shared header for every page.</param>
/// <param name="Primary">The CENTER info circle: name over percentage, drawn in
/// every radial state. The same UiTile shape as a ring circle — <c>Binding</c> is
/// its percentage expression, <c>Label</c> its name, <c>Tooltip</c> the explainer
/// shown beside it — but it is never a press target (no Command/Key).</param>
/// <param name="Groups">The radial's rings, each one <see cref="UiGroup"/> =
/// one clockwise ring; specification order, so nothing moves as nodes appear.</param>
/// <param name="Rows">Manual row groupings — each inner list is an exact set of tile ids
/// forming one row of the long-press tree (in order). Every circle must appear in
/// exactly one row, so the row structure is a flat set of explicit tiles. These
/// rows have no specific countinuity or relationship with the radial groups.</param>
public sealed record UiMenu(string Title, UiTile Primary, IReadOnlyList<UiGroup> Groups,
    IReadOnlyList<IReadOnlyList<string>> Rows);
