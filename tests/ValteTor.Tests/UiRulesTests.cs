using ValteTor.Render;
using ValteTor.Ui;
using Xunit;

namespace ValteTor.Tests;

/// <summary>The UI files' validation (UiLoader) and the layouts the program draws from them (UiLayout, UiPagination).</summary>
public class UiRulesTests
{
    /// <summary>The embedded files, with some of them replaced.</summary>
    sealed class ChangedSource(Dictionary<string, string> changed) : IUiSource
    {
        public string Name => "test";
        public string? Read(string file) => changed.TryGetValue(file, out var text) ? text : new EmbeddedUiSource().Read(file);
    }

    static string Embedded(string file) => new EmbeddedUiSource().Read(file);

    static void AssertInsidePanelWithoutOverlap(UiLayoutResult layout, string what)
    {
        foreach (var box in layout.Boxes)
            Assert.True(box.Rect.X >= 0 && box.Rect.Y >= 0 && box.Rect.Right <= layout.Width && box.Rect.Bottom <= layout.Height,
                $"{what}: {box.Kind} '{box.Id}' {box.Rect} lies outside the {layout.Width}x{layout.Height} panel");
        var buttons = layout.Boxes.Where(b => b.IsButton).ToList();
        for (int i = 0; i < buttons.Count; i++)
            for (int j = i + 1; j < buttons.Count; j++)
                Assert.False(buttons[i].Rect.Overlaps(buttons[j].Rect), $"{what}: '{buttons[i].Id}' overlaps '{buttons[j].Id}'");
    }

    // One pass reports the problem of every file, each under its file name, and any problem
    // throws the whole kit away; without valid worlds (or looks, or themes) the files that name
    // them are not checked at all.
    [Fact]
    public void TryLoad_ReportsEveryBrokenFile_AndStopsWithoutTheWorlds()
    {
        var broken = new Dictionary<string, string>
        {
            ["menu.json"] = Embedded("menu.json").Replace("\"world.cards\"", "\"world.switch:atlantis\""),
            ["settings.json"] = Embedded("settings.json").Replace("\"id\": \"figure\"", "\"id\": \"figuur\""),
            ["hud.json"] = "{ \"format\": ",
        };
        Assert.Null(UiLoader.TryLoad(new ChangedSource(broken), out var problems));
        Assert.Equal(3, problems.Count);
        Assert.Contains(problems, p => p.StartsWith("menu.json: ") && p.Contains("atlantis"));
        Assert.Contains(problems, p => p.StartsWith("settings.json: ") && p.Contains("'figure'"));
        Assert.Contains(problems, p => p.StartsWith("hud.json: "));

        broken["worlds.json"] = Embedded("worlds.json").Replace("\"#6FBF5A\"", "\"green\"");
        Assert.Null(UiLoader.TryLoad(new ChangedSource(broken), out problems));
        Assert.Single(problems);
        Assert.StartsWith("worlds.json: ", problems[0]);
    }

    // Every settings page, as the program opens it, keeps its controls inside the panel; a
    // condition that does not hold hides its rows (and their space); a page index past the end
    // opens the last page.
    [Fact]
    public void Settings_EveryPageFitsThePanel_AndConditionsHideRows()
    {
        var data = UiKit.Embedded;
        var theme = data.ThemeOrFirst("");
        var all = new UiLayoutContext();
        for (int page = 0; page < data.Settings.Pages.Count; page++)
        {
            var layout = UiLayout.Settings(data, theme, all, page);
            AssertInsidePanelWithoutOverlap(layout, data.Settings.Pages[page].Id);
            Assert.True(layout.Find("tab." + data.Settings.Pages[page].Id)!.Pressed);
            var shown = layout.Boxes.Select(b => b.Id).ToHashSet();
            Assert.All(data.Settings.Pages[page].Sections.SelectMany(s => s.Rows), row => Assert.Contains(row.Id, shown));
        }

        var game = UiLayout.Settings(data, theme, all, 0);
        var noChristmas = UiLayout.Settings(data, theme, new UiLayoutContext { Condition = c => c != "christmas" }, 0);
        Assert.Contains(game.Boxes, b => b.Id.StartsWith("christmas-"));
        Assert.DoesNotContain(noChristmas.Boxes, b => b.Id.StartsWith("christmas-"));
        Assert.True(noChristmas.Height < game.Height, "hidden rows still take their space");

        var past = UiLayout.Settings(data, theme, all, 99);
        Assert.True(past.Find("tab." + data.Settings.Pages[^1].Id)!.Pressed);
    }

    // The world switch: a card per world, two side by side; the world played now and a
    // browser-only world cannot be started, every other one switches to itself.
    [Fact]
    public void WorldCards_OnlyOtherPlayableWorldsCanStart()
    {
        var embedded = UiKit.Embedded;
        var data = embedded with { Worlds = [.. embedded.Worlds, new UiWorld("web", "Web", "Alleen online", "Een wereld in de browser.", "#112233", "browser-only", "", 0, "", "")] };
        string current = embedded.Worlds[1].Id;
        var layout = UiLayout.WorldCards(data, data.ThemeOrFirst(""), new UiLayoutContext(), current);

        AssertInsidePanelWithoutOverlap(layout, "world cards");
        Assert.Equal(data.Worlds.Count, layout.Boxes.Count(b => b.Kind == UiBoxKind.Card));
        foreach (var world in data.Worlds)
        {
            var start = layout.Find("start." + world.Id)!;
            bool playable = world.Id != current && world.Start != "browser-only";
            Assert.Equal(playable, start.Enabled);
            Assert.Equal("world.switch:" + world.Id, start.Command);
        }
        Assert.True(layout.Find("card." + current)!.Pressed);
    }

    // The HUD: in clean-screen mode only the button that brings the HUD back stays; a condition
    // that does not hold hides its button. In the view window two half-width action rows share
    // one line.
    [Fact]
    public void Hud_CleanScreenKeepsOneButton_QualityWindowPairsActions()
    {
        var data = UiKit.Embedded;
        var theme = data.ThemeOrFirst("");
        var full = UiLayout.TopBar(data, theme, new UiLayoutContext(), false, true);
        var clean = UiLayout.TopBar(data, theme, new UiLayoutContext(), true, true);
        var noChristmas = UiLayout.TopBar(data, theme, new UiLayoutContext { Condition = c => c != "christmas" }, false, true);
        AssertInsidePanelWithoutOverlap(full, "top bar");
        Assert.Equal(data.Hud.TopBar.Count, full.Boxes.Count);
        Assert.Equal(["screen.clean"], clean.Boxes.Select(b => b.Command));
        Assert.Equal(data.Hud.TopBar.Count(b => !b.When.Contains("christmas")), noChristmas.Boxes.Count);

        var quality = UiLayout.QualityWindow(data, theme, new UiLayoutContext());
        AssertInsidePanelWithoutOverlap(quality, "quality window");
        var actions = quality.Boxes.Where(b => b.Kind == UiBoxKind.Action).ToList();
        Assert.Equal(2, actions.Count);
        Assert.Equal(actions[0].Rect.Y, actions[1].Rect.Y);
        Assert.True(actions[0].Rect.Right <= actions[1].Rect.X);
    }

    // Paging as the program's catalogue screens use it: no items still make one page, a page
    // past the end shows the last (short) page, and moving wraps round both ways. Cells share a
    // width exactly, gaps included.
    [Fact]
    public void Pagination_ClampsAndWraps_CellsFillTheWidth()
    {
        Assert.Equal((0, 1, 0, 0), UiPagination.Slice(0, 3, 6));
        Assert.Equal((2, 3, 8, 2), UiPagination.Slice(10, 7, 4));
        Assert.Equal(2, UiPagination.Move(0, -1, 10, 4));
        Assert.Equal(0, UiPagination.Move(2, 1, 10, 4));
        Assert.Equal(2, UiPagination.ColumnsForWidth(640, 40, 250));
        Assert.Equal(1, UiPagination.ColumnsForWidth(100, 40, 250));

        var cells = Enumerable.Range(0, 3).Select(i => UiLayout.Cell(10, 101, 3, 5, i, 0, 20)).ToList();
        Assert.Equal(10, cells[0].X);
        Assert.Equal(cells[0].Right + 5, cells[1].X);
        Assert.Equal(cells[1].Right + 5, cells[2].X);
        Assert.Equal(111, cells[2].Right);
    }
}

/// <summary>UiKit's own UI folder (FUNCRAFT_UI_DIR) over the embedded files: it changes process-wide state.</summary>
[Collection(ProcessStateCollection.Name)]
public class UiOverrideFolderTests
{
    // A folder with only some files overrides just those; a broken file there makes the whole
    // UI fall back to the embedded data, with the problem kept for the player to read; Refresh
    // notices the change.
    [Fact]
    public void OverrideFolder_OwnFileWins_BrokenFileFallsBackToEmbedded()
    {
        string folder = Path.Combine(Path.GetTempPath(), $"ui-{Guid.NewGuid():N}");
        Directory.CreateDirectory(folder);
        string? before = Environment.GetEnvironmentVariable(UiKit.FolderEnvironmentVariable);
        try
        {
            Environment.SetEnvironmentVariable(UiKit.FolderEnvironmentVariable, folder);
            var embedded = new EmbeddedUiSource();
            File.WriteAllText(Path.Combine(folder, "theme.json"), embedded.Read("theme.json").Replace("\"#FF7CD992\"", "\"#123456\""));
            UiKit.Reset();
            Assert.Equal(Path.GetFullPath(folder), UiKit.OverrideFolder());
            var own = UiKit.Data;
            Assert.Empty(UiKit.Problems);
            Assert.Equal(Path.GetFullPath(folder), own.Source);
            Assert.Equal(0xFF123456u, own.ThemeOrFirst("groen").Colour("accent"));
            Assert.Equal(UiKit.Embedded.Menu.Groups.Count, own.Menu.Groups.Count);
            Assert.False(UiKit.Refresh());

            File.WriteAllText(Path.Combine(folder, "menu.json"), embedded.Read("menu.json").Replace("\"screen.help\"", "\"screen.nowhere\""));
            Assert.True(UiKit.Refresh());
            Assert.Same(UiKit.Embedded, UiKit.Data);
            Assert.Contains(UiKit.Problems, p => p.StartsWith("menu.json: ") && p.Contains("screen.nowhere"));
        }
        finally
        {
            Environment.SetEnvironmentVariable(UiKit.FolderEnvironmentVariable, before);
            UiKit.Reset();
            Directory.Delete(folder, true);
        }
    }
}
