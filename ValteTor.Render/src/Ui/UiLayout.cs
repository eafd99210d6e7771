using System;
using System.Collections.Generic;
using System.Linq;

namespace ValteTor.Ui;

/// <summary>Een rechthoek met de pixel als eenheid.</summary>
public readonly record struct UiRect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>
    /// Right and bottom edges are exclusive: a 10-wide box at X 0 contains x 9 but not x 10.
    /// </summary>
    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>
    /// Boxes that only touch at an edge do not overlap, because the comparisons are strict.
    /// </summary>
    public bool Overlaps(UiRect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
}

/// <summary>Eén plek die geklikt kan worden, getekend of niet.</summary>
public sealed class UiBox
{
    public string Id = "";
    public UiRect Rect;
    public string Text = "";
    public string Icon = "";
    public UiBoxKind Kind;
    public int Value;
    public bool Pressed;
    public bool Checkbox;
    /// <summary>Actie-code, zie <see cref="UiIds.Commands"/>.</summary>
    public string Command = "";
    /// <summary>Instelling die bij de knop hoort — zie <see cref="UiIds.Bindings"/>.</summary>
    public string Binding = "";
    /// <summary>Sneltoets.</summary>
    public string Key = "";
    public string Tooltip = "";
    public bool Enabled = true;
    /// <summary>True als de knop een waarde kiest in plaats van een actie te starten.</summary>
    public bool SetsBinding => Binding.Length > 0 && Command.Length == 0;
    /// <summary>True voor de soorten vakken die als knop aangeklikt kunnen worden.</summary>
    public bool IsButton => Kind is UiBoxKind.Primary or UiBoxKind.Tile or UiBoxKind.Option
        or UiBoxKind.Close or UiBoxKind.Back or UiBoxKind.Tab or UiBoxKind.Action
        or UiBoxKind.Switch or UiBoxKind.CardAction or UiBoxKind.TopButton;
}

/// <summary>Het resultaat van de opmaak: welke vakken waar komen.</summary>
public sealed class UiLayoutResult
{
    public readonly List<UiBox> Boxes = new();
    public int Width;
    public int Height;

    /// <summary>De knoppen die aan staan, in de volgorde van de lijst.</summary>
    public IEnumerable<UiBox> Buttons => Boxes.Where(b => b.IsButton && b.Enabled);

    /// <summary>
    /// With duplicate ids the first box in list order is returned; null if none match.
    /// </summary>
    public UiBox? Find(string id) => Boxes.FirstOrDefault(b => b.Id == id);
}

/// <summary>Wat het spel weet van conditions, waarden en welke vakken aan staan.</summary>
public sealed class UiLayoutContext
{
    /// <summary>Conditions die gelden.</summary>
    public Func<string, bool> Condition = _ => true;
    /// <summary>De te tonen waarde per naam.</summary>
    public Func<string, int> Value = _ => 0;
    /// <summary>Of een vak aan staat, per naam.</summary>
    public Func<string, bool> Enabled = _ => true;

    /// <summary>
    /// Every condition must hold; an empty list always shows. A leading "!" inverts only that
    /// entry, so ["lan", "!never"] needs lan true and never false.
    /// </summary>
    public bool Shows(IReadOnlyList<string> when)
    {
        foreach (var condition in when)
        {
            bool negated = condition.StartsWith('!');
            if (Condition(negated ? condition[1..] : condition) == negated)
            {
                return false;
            }
        }
        return true;
    }
}
