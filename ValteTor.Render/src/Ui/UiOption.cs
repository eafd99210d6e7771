namespace ValteTor.Ui;

/// <summary>
/// One selectable step of a cycling status circle's ladder: the number the handler
/// receives and the short label the option shows under its angle on the ring — so a
/// step needs a count ("6"), a word ("More"), or both ("6 More"), not just a number.
/// The optional <paramref name="Tooltip"/> is the LONG explainer rendered in place of
/// the bare label once that option holds largest scale and highest opacity — what the
/// count/word abbreviates, its consequences and caps. Absent, the label is shown there.
/// </summary>
public sealed record UiOption(int Value, string Label, string Tooltip = "");
