/*
 * Computes pixel rectangles for the data-driven screens: the start menu, the settings pages, the
 * top button bar, the quality window and the world cards. Each public method reads the screen's
 * entries from UiKitData and uses UiLayoutContext to decide visibility (Shows), current values
 * (Value) and enabled state. It walks the entries top to bottom with a running y cursor and
 * appends UiBox entries to a UiLayoutResult, then sets Width and Height from where the cursor
 * ended. The helpers Group, Section and Row each return the y below what they placed, so callers
 * chain them. Cell splits a span into equal cells for tiles, tabs and options.
 */
using System;
using System.Linq;

namespace ValteTor.Ui;

/// <summary>
/// Rekent de posities uit die het datagedreven UI-bestand (*.ui.json) zelf niet kent: de grootte hangt van
/// de inhoud af (hoeveel opties een kiezer heeft, hoeveel rijen er zichtbaar zijn) en is daardoor geen
/// datagegeven. De indeling is nog steeds inhoud, geen motor: wisselt alleen wat het spel toont en het thema.
/// </summary>
public static class UiLayout
{
    /// <summary>
    /// Side of the square close button, and also the standard height for tabs, action rows,
    /// switches and top-bar buttons.
    /// </summary>
    public const int CloseSize = 44;

    /// <summary>Verdeelt breedte over n gelijke cellen, met rest verdeeld.</summary>
    public static UiRect Cell(int x, int total, int count, int gap, int index, int y, int height)
    {
        // Space left for cells after the gaps; count must be at least 1, because it is the divisor
        // below.
        int free = total - (count - 1) * gap;
        int cell = free / count;
        // Pixels that do not divide evenly; the last `extra` cells each get one more pixel.
        // Example: total 102, count 3, gap 5 gives free 92, cell 30, extra 2.
        int extra = free - cell * count;
        // Each earlier wide cell pushes later cells right by one. With the example above, index 1
        // starts at x+35 and index 2 at x+71, so the row ends exactly at x+102.
        int px = x + index * (cell + gap) + Math.Max(0, index - (count - extra));
        int w = cell + (index >= count - extra ? 1 : 0);
        return new UiRect(px, y, w, height);
    }

    /// <summary>Bouwt het startmenu volledig uit *.ui.json-gegevens.</summary>
    public static UiLayoutResult Menu(UiKitData data, UiTheme theme, UiLayoutContext ctx, string worldName)
    {
        // Sizes come from the theme, with the second argument used as the fallback; usable is the
        // inner width between both paddings.
        int width = theme.Size("menuWidth", 920);
        int padding = theme.Size("padding", 28);
        int gap = theme.Size("gap", 8);
        int tile = theme.Size("tileHeight", 48);
        int right = width - padding;
        int usable = right - padding;

        var result = new UiLayoutResult { Width = width };

        // Eyebrow and title stop CloseSize short of the right edge so they never run under the
        // close button; a null world name becomes an empty eyebrow.
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Eyebrow, Text = (worldName ?? "").ToUpperInvariant(), Rect = new UiRect(padding, padding, usable - CloseSize, 18) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Title, Text = data.Menu.Title, Rect = new UiRect(padding, padding + 18, usable - CloseSize, 36) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Close, Id = "close", Text = "×", Command = "menu.resume", Tooltip = "Sluiten", Rect = new UiRect(width - padding - CloseSize, padding, CloseSize, CloseSize) });

        // Starts content below the title, which ends at padding + 54.
        int y = padding + 62;
        UiTile primary = data.Menu.Primary;
        result.Boxes.Add(new UiBox
        {
            Kind = UiBoxKind.Primary, Id = primary.Id, Icon = primary.Icon, Text = primary.Label, Tooltip = primary.Tooltip, Command = primary.Command,
            Rect = new UiRect(padding, y, usable, 52)
        });
        // The primary tile is 52 high; the advance is 56 plus 14 of spacing.
        y += 56 + 14;

        // Each row lists group ids that sit side by side with a fixed 24 px gutter. With the
        // defaults, usable is 864, so a row of two gives (864 - 24) / 2 = 420 per group.
        foreach (var row in data.Menu.Rows)
        {
            // Groepen op een rij delen de breedte gelijkmatig.
            int term = (usable - (row.Count - 1) * 24) / row.Count;
            int rowEnd = y;
            for (int t = 0; t < row.Count; t++)
            {
                // First throws if a row names an id that no group has.
                var group = data.Menu.Groups.First(candidate => candidate.Id == row[t]);
                int gx = padding + t * (term + 24);
                // A group with no visible tiles returns y unchanged, so it adds no height,
                // although its column slot stays empty.
                int after = Group(result, group, ctx, gx, y, term, gap, tile);
                rowEnd = Math.Max(rowEnd, after);
            }
            // The next row starts 14 below the tallest group in this row.
            y = rowEnd + 14;
        }

        // Empty 22 px strip with id "tooltip", placed directly under the last row.
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Footer, Id = "tooltip", Rect = new UiRect(padding, y, usable, 22) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Id = "keys", Text = "Pijltjes of Tab kiezen · Enter openen · Esc sluit het menu", Rect = new UiRect(padding, y + 24, usable, 20) });
        // Height ends 4 px short of a full bottom padding below the key hint.
        result.Height = y + 24 + 20 + padding - 4;
        return result;
    }

    /// <summary>
    /// Een groep tegels. Tegels met opties staan op een eigen regel: het label links, de opties als knoppen
    /// rechts ernaast.
    /// </summary>
    private static int Group(UiLayoutResult result, UiGroup group, UiLayoutContext ctx, int x, int y, int width, int gap, int tile)
    {
        // Only tiles whose When condition the context shows take part; the heading is only drawn
        // if at least one tile is visible.
        var visible = group.Tiles.Where(t => ctx.Shows(t.When)).ToList();
        if (visible.Count == 0) return y;
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Heading, Text = group.Title.ToUpperInvariant(), Rect = new UiRect(x, y, width, 18) });
        y += 22;

        // Tiles without options go into a grid; tiles with options each get their own line below
        // the grid.
        var acts = visible.Where(t => t.Options == null || t.Options.Count == 0).ToList();
        var choices = visible.Where(t => t.Options != null && t.Options.Count > 0).ToList();

        // Columns are capped by the tile count and never drop below 1, even when the group asks
        // for 0.
        int columns = Math.Max(1, Math.Min(group.Columns, acts.Count));
        // Vijf of zes tegels komen op drie kolommen in plaats van vier.
        if (acts.Count is > 4 and <= 6 && columns == 4) columns = 3;
        for (int from = 0; from < acts.Count; from += columns)
        {
            // The last row may be short; Cell then stretches its tiles across the full width. With
            // 5 tiles in 3 columns, the second row has two half-width tiles.
            int perRow = Math.Min(columns, acts.Count - from);
            for (int k = 0; k < perRow; k++)
            {
                var tile2 = acts[from + k];
                // Pressed needs both a binding and a non-zero context value for it; Enabled is
                // asked per tile id.
                result.Boxes.Add(new UiBox
                {
                    Kind = UiBoxKind.Tile, Id = tile2.Id, Icon = tile2.Icon, Text = tile2.Label, Tooltip = tile2.Tooltip, Command = tile2.Command,
                    Binding = tile2.Binding, Key = tile2.Key, Checkbox = tile2.Checkbox,
                    Pressed = tile2.Binding.Length > 0 && ctx.Value(tile2.Binding) != 0, Enabled = ctx.Enabled(tile2.Id),
                    Rect = Cell(x, width, perRow, gap, k, y, tile)
                });
            }
            y += tile + gap;
        }

        foreach (var choice in choices)
        {
            // Option area is 86 px per option but leaves at least 140 px for the label. Example:
            // width 420 with 3 options gives min(280, 258) = 258.
            int widthO = Math.Min(width - 140, choice.Options.Count * 86);
            // The label box spans the full width; the option buttons are laid over its right part.
            result.Boxes.Add(new UiBox
            {
                Kind = UiBoxKind.ChoiceLabel, Id = choice.Id, Text = choice.Label, Tooltip = choice.Tooltip, Binding = choice.Binding,
                Rect = new UiRect(x, y, width, tile)
            });
            int current = ctx.Value(choice.Binding);
            for (int k = 0; k < choice.Options.Count; k++)
            {
                // Options are right-aligned 6 px from the edge, inset 5 px top and bottom, with 4
                // px between them; their Id joins choice id and option value, and the one equal to
                // the current value is pressed.
                result.Boxes.Add(new UiBox
                {
                    Kind = UiBoxKind.Option, Id = choice.Id + "." + choice.Options[k].Value, Text = choice.Options[k].Label, Tooltip = choice.Tooltip,
                    Binding = choice.Binding, Value = choice.Options[k].Value, Pressed = current == choice.Options[k].Value,
                    Rect = Cell(x + width - 6 - widthO, widthO, choice.Options.Count, 4, k, y + 5, tile - 10)
                });
            }
            y += tile + gap;
        }

        // Removes the trailing gap so the caller gets the bottom of the last tile or choice line.
        return y - gap;
    }

    // ------------------------------------------------------------ Instellingen

    /// <summary>
    /// Instellingen: één scherm met tabs bovenaan en de blokken van de gekozen pagina in twee kolommen.
    /// </summary>
    public static UiLayoutResult Settings(UiKitData data, UiTheme theme, UiLayoutContext ctx, int pageIndex)
    {
        int width = theme.Size("settingsWidth", 1040);
        int padding = theme.Size("padding", 28);
        int gap = theme.Size("gap", 8);
        // Inner width; with the defaults 1040 - 56 = 984.
        int cellW = width - 2 * padding;
        var result = new UiLayoutResult { Width = width };

        // Keeps an out-of-range page request on the first or last page.
        pageIndex = Math.Clamp(pageIndex, 0, data.Settings.Pages.Count - 1);

        // Title and intro stop 280 px short so they stay clear of the back (118 wide) and close
        // (124 wide) buttons at the right.
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Title, Text = data.Settings.Title, Rect = new UiRect(padding, padding - 4, cellW - 280, 36) });
        if (data.Settings.Intro.Length > 0)
            result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Text = data.Settings.Intro, Rect = new UiRect(padding, padding + 34, cellW - 280, 20) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Back, Id = "back", Text = "← Terug", Command = "menu.open", Rect = new UiRect(width - padding - 250, padding - 4, 118, CloseSize) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Close, Id = "close", Text = "Sluiten", Command = "menu.resume", Rect = new UiRect(width - padding - 124, padding - 4, 124, CloseSize) });

        int y = padding + 62;
        var pages = data.Settings.Pages;
        // One equal-width tab per page; its Value is the page index and the chosen page is
        // pressed.
        for (int i = 0; i < pages.Count; i++)
            result.Boxes.Add(new UiBox
            {
                Kind = UiBoxKind.Tab, Id = "tab." + pages[i].Id, Text = pages[i].Title, Value = i, Pressed = i == pageIndex,
                Command = "settings.page", Rect = Cell(padding, cellW, pages.Count, gap, i, y, CloseSize)
            });
        y += 62;

        // Twee kolommen; elk volgend blok gaat naar de kolom die het minst gevuld is.
        int columnW = (cellW - 28) / 2;
        int heightLeft = 0, heightRight = 0;
        var sections = data.Settings.Pages[pageIndex].Sections;
        int top = y;
        foreach (var section in sections)
        {
            // Ties go left, so the first section lands left and the second right.
            bool left = heightLeft <= heightRight;
            int cx = padding + (left ? 0 : columnW + 28);
            int cy = top + (left ? heightLeft : heightRight);
            int used = Section(result, section, ctx, cx, cy, columnW, gap);
            // A section that placed nothing returns cy, leaving the column height as it was;
            // otherwise the column grows to the section's bottom plus 14 spacing.
            if (used != cy) { if (left) heightLeft = used - top + 14; else heightRight = used - top + 14; }
        }
        // The footer goes under the taller of the two columns.
        int bottom = top + Math.Max(heightLeft, heightRight);
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Footer, Id = "tooltip", Rect = new UiRect(padding, bottom, cellW, 22) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Id = "keys", Text = "Pijltjes of Tab kiezen · Enter kiest · Esc terug", Rect = new UiRect(padding, bottom + 24, cellW, 20) });
        result.Height = bottom + 24 + 20 + padding - 4;
        return result;
    }

    private static int Section(UiLayoutResult result, UiSection section, UiLayoutContext ctx, int x, int y, int width, int gap)
    {
        // Sections whose rows are all hidden return y, so they take no height and draw no heading.
        var rows = section.Rows.Where(r => ctx.Shows(r.When)).ToList();
        if (rows.Count == 0) return y;
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Heading, Text = section.Title, Rect = new UiRect(x, y, width, 22) });
        y += 28;
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // Action rows are laid out here, not in Row, so that neighbours can share one line.
            if (row.Kind == UiRowKind.Action)
            {
                // Joins up to Columns consecutive action rows with the same Columns value, as long
                // as none of them has a hint. Example: three hintless rows with Columns 2 give a
                // line of two, then the third on a line of its own.
                int perRow = row.Columns;
                int count = 1;
                while (count < perRow && i + count < rows.Count && rows[i + count].Kind == UiRowKind.Action
                       && rows[i + count].Columns == perRow && rows[i + count].Hint.Length == 0 && row.Hint.Length == 0)
                    count++;
                for (int k = 0; k < count; k++)
                    result.Boxes.Add(new UiBox { Kind = UiBoxKind.Action, Id = rows[i + k].Id, Text = rows[i + k].Label, Command = rows[i + k].Command, Tooltip = rows[i + k].Hint, Rect = Cell(x, width, count, gap, k, y, CloseSize) });
                y += CloseSize + gap;
                // Skips the rows already drawn; the loop's own i++ moves on to the next unused
                // row.
                i += count - 1;
                // A hint blocks grouping, so this only happens for a lone action row; the hint
                // sits in the gap under the button and adds 14 px.
                if (row.Hint.Length > 0)
                {
                    result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Text = row.Hint, Rect = new UiRect(x + 4, y - gap - 2, width, 18) });
                    y += 14;
                }
                continue;
            }
            // Every other row kind is placed by Row, which returns the y for the next row.
            y = Row(result, row, ctx, x, y, width, gap);
        }
        return y;
    }

    /// <summary>
    /// Lays out one row at x, y and returns the y for the next one; Section and QualityWindow both
    /// call it.
    /// </summary>
    public static int Row(UiLayoutResult result, UiRow row, UiLayoutContext ctx, int x, int y, int width, int gap)
    {
        switch (row.Kind)
        {
            case UiRowKind.Note:
                result.Boxes.Add(new UiBox { Kind = UiBoxKind.Note, Text = row.Label, Rect = new UiRect(x, y, width, 36) });
                return y + 36 + gap;
            case UiRowKind.Toggle:
            {
                // A switch is on when its bound value is non-zero.
                bool on = ctx.Value(row.Binding) != 0;
                // Value holds the opposite of the current state: 0 while on, 1 while off.
                result.Boxes.Add(new UiBox { Kind = UiBoxKind.Switch, Id = row.Id, Text = row.Label, Binding = row.Binding, Command = row.Command, Tooltip = row.Hint, Pressed = on, Value = on ? 0 : 1, Rect = new UiRect(x, y, width, CloseSize) });
                y += CloseSize + gap;
                // The hint is tucked 2 px into the gap under the switch, and only 14 px are added.
                if (row.Hint.Length > 0)
                {
                    result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Text = row.Hint, Rect = new UiRect(x + 4, y - gap - 2, width, 18) });
                    y += 14;
                }
                return y;
            }
            case UiRowKind.Choice:
            {
                result.Boxes.Add(new UiBox { Kind = UiBoxKind.RowLabel, Id = row.Id, Text = row.Label, Tooltip = row.Hint, Binding = row.Binding, Rect = new UiRect(x, y, width, 22) });
                y += 24;
                if (row.Hint.Length > 0)
                {
                    result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Text = row.Hint, Rect = new UiRect(x, y - 2, width, 18) });
                    y += 18;
                }
                // Options wrap into lines of at most Columns, and at least one per line.
                int perRow = Math.Max(1, Math.Min(row.Columns, row.Options.Count));
                int current = ctx.Value(row.Binding);
                for (int k = 0; k < row.Options.Count; k += perRow)
                {
                    // The last line may be short; Cell spreads its options over the full width.
                    int n = Math.Min(perRow, row.Options.Count - k);
                    for (int j = 0; j < n; j++)
                    {
                        var option = row.Options[k + j];
                        result.Boxes.Add(new UiBox
                        {
                            Kind = UiBoxKind.Option, Id = row.Id + "." + option.Value, Text = option.Label, Binding = row.Binding, Value = option.Value,
                            Tooltip = option.Tooltip.Length > 0 ? option.Tooltip : row.Hint, Pressed = current == option.Value,
                            Rect = Cell(x, width, n, 6, j, y, 40)
                        });
                    }
                    // Each option line is 40 high plus 6 spacing.
                    y += 46;
                }
                // Swaps the last 6 px of spacing for the normal gap.
                return y + gap - 6;
            }
            default:
                // Any other row kind becomes one full-width action button.
                result.Boxes.Add(new UiBox { Kind = UiBoxKind.Action, Id = row.Id, Text = row.Label, Command = row.Command, Tooltip = row.Hint, Rect = new UiRect(x, y, width, CloseSize) });
                return y + CloseSize + gap;
        }
    }

    // ------------------------------------------------------------------ HUD

    /// <summary>De knoppenrij bovenaan: neemt de gegevens uit het bestand.</summary>
    public static UiLayoutResult TopBar(UiKitData data, UiTheme theme, UiLayoutContext ctx, bool cleanScreen, bool showKeys)
    {
        var result = new UiLayoutResult();
        // In clean-screen mode only buttons whose command is "screen.clean" stay, so there is
        // still a way back.
        var visible = data.Hud.TopBar.Where(b => ctx.Shows(b.When) && (!cleanScreen || b.Command == "screen.clean")).ToList();
        int x = 6;
        foreach (var button in visible)
        {
            // Labelled buttons grow with label and key length. Example: label "Bouw" (4) and key
            // "B" (1) with keys shown give 34 + 32 + 28 + 15 = 109. Buttons without a label, and
            // all buttons in clean mode, are CloseSize square.
            int size = cleanScreen || button.Label.Length == 0 ? CloseSize : 34 + button.Label.Length * 8 + 28 + (showKeys && button.Key.Length > 0 ? button.Key.Length * 7 + 8 : 0);
            // The screen.clean button stays square even when the bar is not in clean mode.
            if (button.Command == "screen.clean" && !cleanScreen) size = CloseSize;
            bool pressed = button.Binding.Length > 0 && ctx.Value(button.Binding) != 0;
            result.Boxes.Add(new UiBox
            {
                Kind = UiBoxKind.TopButton, Id = button.Id, Icon = button.Icon, Text = cleanScreen || button.Command == "screen.clean" ? "" : button.Label,
                Tooltip = button.Tooltip, Command = button.Command, Key = showKeys && !cleanScreen && button.Command != "screen.clean" ? button.Key : "",
                Pressed = pressed, Rect = new UiRect(x, 6, size, CloseSize)
            });
            // Buttons sit in one line with 8 px between them.
            x += size + 8;
        }
        // Drops the last 8 px gap and adds a 6 px margin; with no buttons the width is 4.
        result.Width = x - 8 + 6;
        // 6 px margin, a 44 px button and 6 px margin.
        result.Height = 56;
        return result;
    }

    /// <summary>Het kijkvenster: titel, uitleg en rijen komen uit de gegevens (ui.json).</summary>
    public static UiLayoutResult QualityWindow(UiKitData data, UiTheme theme, UiLayoutContext ctx)
    {
        // Fixed sizes here; this window does not read the theme.
        int width = 360;
        int padding = 16;
        int gap = 6;
        var result = new UiLayoutResult { Width = width };
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.PanelTitle, Text = data.Hud.Quality.Title, Rect = new UiRect(padding, padding, width - 2 * padding - 36, 26) });
        // The close button sends "quality.window".
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Close, Id = "close", Text = "×", Command = "quality.window", Tooltip = "Verbergen", Rect = new UiRect(width - padding - 36, padding - 4, 36, 36) });
        int y = padding + 30;
        if (data.Hud.Quality.Intro.Length > 0)
        {
            result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Text = data.Hud.Quality.Intro, Rect = new UiRect(padding, y, width - 2 * padding, 18) });
            y += 26;
        }
        var shown = data.Hud.Quality.Rows.Where(r => ctx.Shows(r.When)).ToList();
        // True while a Columns-2 action row has opened a pair and is waiting for its right half.
        bool open = false;
        foreach (var row in shown)
        {
            if (row.Kind == UiRowKind.Action)
            {
                // Twee knoppen naast elkaar met dezelfde hoogte.
                int index = shown.IndexOf(row);
                // Example: two consecutive Columns-2 action rows. The first gets second false,
                // paired true and stays at the left without moving y. The second gets second true
                // and goes right, at 16 + 161 + 6 = 183, after which y advances.
                bool second = open && row.Columns == 2;
                // A Columns-2 row with no Columns-2 action row after it is drawn half width on the
                // left and still moves y down.
                bool paired = !second && index + 1 < shown.Count && shown[index + 1].Kind == UiRowKind.Action && shown[index + 1].Columns == 2 && row.Columns == 2;
                open = paired;
                // Half width is (360 - 32 - 6) / 2 = 161; other rows take the full inner width.
                int half = row.Columns == 2 ? (width - 2 * padding - gap) / 2 : width - 2 * padding;
                result.Boxes.Add(new UiBox { Kind = UiBoxKind.Action, Id = row.Id, Text = row.Label, Command = row.Command, Rect = new UiRect(padding + (second ? half + gap : 0), y, half, 40) });
                if (!paired) y += 40 + gap;
                continue;
            }
            y = Row(result, row, ctx, padding, y, width - 2 * padding, gap);
        }
        // Removes the trailing gap and adds the bottom padding.
        result.Height = y + padding - gap;
        return result;
    }

    /// <summary>
    /// De wereldwissel: een kaart per spel, twee naast elkaar, met een label en één knop
    /// ("Je speelt hier ✓", "Nieuw spelen →" of "Nog niet in Windows").
    /// </summary>
    public static UiLayoutResult WorldCards(UiKitData data, UiTheme theme, UiLayoutContext ctx, string currentWorld)
    {
        int width = theme.Size("menuWidth", 920);
        int padding = theme.Size("padding", 28);
        int gap = 16;
        int usable = width - 2 * padding;
        int card = 220;
        var result = new UiLayoutResult { Width = width };

        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Eyebrow, Text = "KIES EEN ANDER SPEL", Rect = new UiRect(padding, padding, usable - 250, 18) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Title, Text = "Andere wereld", Rect = new UiRect(padding, padding + 18, usable - 250, 36) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Back, Id = "back", Text = "← Terug", Command = "menu.open", Rect = new UiRect(width - padding - 250, padding, 118, CloseSize) });
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Close, Id = "close", Text = "Sluiten", Command = "menu.resume", Rect = new UiRect(width - padding - 124, padding, 124, CloseSize) });

        int y = padding + 62;
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Hint, Text = "Elk spel bewaart zijn eigen wereld. Bij het wisselen wordt jouw wereld eerst bewaard; je kunt altijd terug.", Rect = new UiRect(padding, y, usable, 20) });
        y += 34;

        // Cards are two per line; with the defaults (864 - 16) / 2 = 424 wide.
        int half = (usable - gap) / 2;
        for (int i = 0; i < data.Worlds.Count; i++)
        {
            var world = data.Worlds[i];
            // Example: i = 3 sits in the right column of the second line, at x = padding + 440 and
            // top = y + 236.
            int x = padding + (i % 2) * (half + gap);
            int top = y + (i / 2) * (card + gap);
            bool here = world.Id == currentWorld;
            // Only a Start value of "browser-only" makes a world unplayable here.
            bool canPlay = world.Start != "browser-only";

            // Het hele paneel is de kaart; de beschrijving is de tooltip.
            result.Boxes.Add(new UiBox
            {
                Kind = UiBoxKind.Card, Id = "card." + world.Id, Text = world.Title, Icon = world.Tagline, Tooltip = world.Description,
                Pressed = here, Key = world.Accent, Rect = new UiRect(x, top, half, card)
            });
            // The chip shows the status: current, new, or browser only.
            string chip = here ? "Je speelt hier" : canPlay ? "Nieuw" : "Alleen in de browser";
            result.Boxes.Add(new UiBox { Kind = UiBoxKind.CardChip, Id = "chip." + world.Id, Text = chip, Rect = new UiRect(x + 16, top + 16, 190, 24) });
            // The button sends "world.switch:" plus the world id, and is only enabled for playable
            // worlds other than the current one; a world note replaces the description as tooltip.
            result.Boxes.Add(new UiBox
            {
                Kind = UiBoxKind.CardAction, Id = "start." + world.Id,
                Text = here ? "Je speelt hier ✓" : canPlay ? "Nieuw spelen →" : "Nog niet in Windows",
                Command = "world.switch:" + world.Id, Enabled = canPlay && !here,
                Tooltip = world.Note.Length > 0 ? world.Note : world.Description,
                Rect = new UiRect(x + 16, top + card - 56, half - 32, 40)
            });
        }

        // Rounds up, so 3 worlds take 2 lines.
        int rows = (data.Worlds.Count + 1) / 2;
        // Bottom of the last card line, without its trailing gap.
        int bottom = y + rows * (card + gap) - gap;
        result.Boxes.Add(new UiBox { Kind = UiBoxKind.Footer, Id = "tooltip", Rect = new UiRect(padding, bottom + 14, usable, 22) });
        // Height allows 14 px, the 22 px footer and a full bottom padding.
        result.Height = bottom + 14 + 22 + padding;
        return result;
    }
}
