/*
 * Lays out the start menu from the embedded UI data and checks that it has more than three
 * buttons, one of them resuming the game, that each button has a command and lies inside the
 * panel, and that no two buttons overlap.
 */
using ValteTor.Ui;
using Xunit;

namespace ValteTor.Tests;

public class UiLayoutTests
{
    // The start menu as the program builds it: the embedded UI files read by UiLoader, laid out by UiLayout.
    [Fact]
    public void EmbeddedMenu_LaysOutButtonsInsideThePanelWithoutOverlap()
    {
        // Load problems fail the test first, so the layout checks below only run on data that
        // passed validation.
        Assert.Empty(UiKit.Problems);
        var data = UiKit.Embedded;
        var layout = UiLayout.Menu(data, data.ThemeOrFirst(""), new UiLayoutContext(), "Klassieke wereld");

        var buttons = layout.Buttons.ToList();
        Assert.True(buttons.Count > 3, "the menu has almost no buttons");
        Assert.Contains(buttons, b => b.Command == "menu.resume");
        foreach (var b in buttons)
        {
            Assert.True(b.Rect.X >= 0 && b.Rect.Y >= 0 && b.Rect.Right <= layout.Width && b.Rect.Bottom <= layout.Height,
                $"{b.Id} lies outside the {layout.Width}x{layout.Height} panel");
            Assert.False(string.IsNullOrEmpty(b.Command), $"{b.Id} has no command");
        }
        for (int i = 0; i < buttons.Count; i++)
            for (int j = i + 1; j < buttons.Count; j++)
            {
                UiRect a = buttons[i].Rect, c = buttons[j].Rect;
                // The strict comparisons count buttons that merely share an edge as apart: a right
                // edge of 100 beside an X of 100 gives 100 < 100, which is false.
                Assert.False(a.X < c.Right && c.X < a.Right && a.Y < c.Bottom && c.Y < a.Bottom, $"{buttons[i].Id} overlaps {buttons[j].Id}");
            }
    }
}
