/*
 * Enumerations classifying UI boxes by visual role and rows as choice, toggle, action or note.
 */
namespace ValteTor.Ui;

public enum UiBoxKind
{
    Eyebrow, Title, Heading, Hint, Note, Primary, Tile, ChoiceLabel, RowLabel,
    Option, Close, Back, Tab, Action, Switch, Card, CardAction, CardChip,
    TopButton, Footer, PanelTitle,
}

public enum UiRowKind
{
    Choice,
    Toggle,
    Action,
    Note,
}
