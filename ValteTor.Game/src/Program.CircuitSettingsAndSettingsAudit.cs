/*
 * Draws the settings panel for one circuit block into a bitmap and chooses a layout from what sits
 * at the stored target position: a registered circuit device, a lamp, a signal source with an
 * adjustable range, a builder or delay machine, or any other machine. Buttons record callbacks
 * that act on the simulation, and the ones made through AddForwardingButton also set
 * CircuitSettingsDirty. The second part steps through every settings page and section, and through
 * the action pager on one page, by rebuilding the settings image and clicking its next button. It
 * collects each location it reaches and then restores the saved panel state, even when it throws.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using ValteTor.Common;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    #region circuit device settings

    private static byte[] BuildCircuitSettingsImage(Simulation sim, int w, int h, out int outW, out int outH)
    {
        // The output size always equals the requested size, because the image is drawn at exactly
        // w by h.
        outW = w; outH = h;
        _uiHighContrast = sim.HighContrastUi;
        // The button list is cleared, and _knopDoel and the image size are set, before any button
        // is drawn, so this screen does not keep the previous screen's buttons.
        _infoButtons.Clear(); _knopDoel = _infoButtons; _infoImgW = w; _infoImgH = h;
        using var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var g = Graphics.FromImage(bmp);

        PanelBackground(g, w, h);
        PanelText(g, "Schakelaars & machines", 32, 20,
            w - 370, 25f, true, false, 0, false);
        DrawButton(g, w - 300, 26, 130, 56, "← Terug", false, (s, _) => UiRouter.BackActive(s),
            18f);
        DrawButton(g, w - 158, 26, 126, 56, "Sluiten", false, (s, _) => UiRouter.ResumeGameplay(s),
            18f);
        // When the target is no longer valid, only a fallback message and a resume button are
        // drawn, and the method returns before reading the world.
        if (!sim.IsCircuitSettingsTargetValid)
        {
            PanelText(g, "Dit apparaat staat hier niet meer.", 32, 132, w - 64, 24f, true, false, 0, false);
            PanelText(g, "Sluit dit scherm en kijk naar een lamp, schakelaar of machine om die in te stellen.",
                32, 204, w - 64, 20f, false, false, 110, false);
            DrawButton(g, 32, 362, 280, 64, "Terug naar het spel", true,
                (s, _) => UiRouter.ResumeGameplay(s), 20f);
            return EindInfoScherm(ScreenId.CircuitSettings, bmp, w, h);
        }

        // The target coordinates are copied into locals, so every callback below acts on this
        // position even if the simulation's target changes later.
        int cx = sim.CircuitSettingsX, cy = sim.CircuitSettingsY, cz = sim.CircuitSettingsZ;
        var bt = sim.World.Get(cx, cy, cz);
        // A registered circuit device takes priority. Its own drawer fills the panel and uses a
        // footer that also mentions PgUp / PgDn paging.
        if (sim.TryGetCircuitDevice(cx, cy, cz, out var device))
        {
            DrawCircuitDeviceSettings(g, sim, device, w, h);
            PanelText(g, "Tab / pijltjes kiezen · Enter bevestigen · PgUp / PgDn bladeren · Esc terug",
                32, h - 47, w - 64, 16f, false, true, 32, true);
            return EindInfoScherm(ScreenId.CircuitSettings, bmp, w, h);
        }
        string name = BuildBookDisplayName(new Placeable(bt));
        // Lamps don't have an adjustable range - they're either on or off.
        bool isLight = CircuitBlocks.IsLight(bt);
        // Both flags are computed here, but the lamp check runs first, so a block that counts as
        // both a lamp and a ranged source gets the lamp layout.
        bool adjustableRange = Simulation.HasAdjustableRange(bt);

        // Block icon + block name, top-left like a book page title
        BuildBookIcon(g, BlockRegistry.Get(bt).Side, 32, 107, 42);
        PanelText(g, name, 92, 104, w - 124, 22f, true, false, 42, true);

        if (isLight)
        {
            bool on = CircuitBlocks.IsLightOn(bt);
            PanelText(g, on ? "De lamp is aan" : "De lamp is uit", 32, 174,
                w - 64, 22f, true, false, 0, false);
            AddForwardingButton(g, 32, 244, 290,
                on ? "Zet uit" : "Zet aan", true, s => s.TryToggleCircuitControl(cx, cy, cz));
            PanelText(g, "Je kunt deze lamp direct aan en uit zetten met rechtsklik.",
                32, 342, w - 64, 20f, false, false, 64, false);
            PanelText(g, "Zet een schakelaar bij je lampen. Kies op de schakelaar hoe ver hij werkt; één schakelaar kan zo je hele huis of kasteel bedienen.",
                32, 422, w - 64, 20f, false, false, 110, false);
            PanelText(g, "Deze lamp volgt een schakelaar of sensor in de buurt. Bedien die om de stand te veranderen.",
                32, 558, w - 64, 18f, false, true, 74, false);
        }
        else if (adjustableRange)
        {
            // The range is read once and serves both the heading and the choice of which preset
            // button shows as selected.
            int range = sim.SourceRange(cx, cy, cz);
            // Only a manual switch has a setting to flip. Sensors and detectors are automatic:
            // show their own state rather than a key that would pretend to change them.
            string status = bt switch
            {
                BlockType.Schakelaar => "Schakelaar: UIT",
                BlockType.SchakelaarAan => "Schakelaar: AAN",
                BlockType.Knop => "Drukknop: UIT · rechtsklik geeft even een signaal",
                BlockType.KnopIngedrukt => "Drukknop: AAN · kort signaal",
                BlockType.Drukplaat => "Drukplaat: UIT · stap erop voor een signaal",
                BlockType.DrukplaatIngedrukt => "Drukplaat: AAN · er staat iemand op",
                BlockType.Nachtsensor => "Nachtsensor: gaat aan als het donker wordt",
                BlockType.Regensensor => "Regensensor: gaat aan tijdens regen",
                BlockType.Bewegingsmelder => "Bewegingsmelder: ziet spelers binnen 4 meter",
                BlockType.Knippertimer => "Knippertimer: wisselt vanzelf aan en uit",
                _ => "Signaalverlenger: geeft een binnenkomend signaal door",
            };
            PanelText(g, status, 32, 164,
                w - 64, 19f, false, false, 38, true);
            // Only switches get a toggle button. The range heading below is narrowed to w - 336 to
            // leave room for it on the right.
            if (CircuitBlocks.IsSwitch(bt))
            {
                AddForwardingButton(g, w - 270, 210, 238,
                    bt == BlockType.SchakelaarAan ? "Zet uit" : "Zet aan",
                    true, s => s.TryToggleSwitchState(cx, cy, cz));
            }
            PanelText(g, $"Bereik: {range} meter rondom dit apparaat", 32, 218,
                w - 336, 19f, true, false, 40, true);

            // Three equal columns inside a 32-pixel margin on each side, with two 12-pixel gaps.
            // For w = 1100 this gives (1100 - 88) / 3 = 337, so the columns start at x = 32, 381
            // and 730.
            int colW = (w - 64 - 24) / 3;
            for (int i = 0; i < CircuitRangePresets.Length; i++)
            {
                var (metres, label) = CircuitRangePresets[i];
                // i % 3 picks the column and i / 3 the row, with rows 76 pixels apart starting at
                // y = 292.
                int bx2 = 32 + (i % 3) * (colW + 12);
                int by2 = 292 + (i / 3) * 76;
                // A preset shows as selected only when the current range equals its metres
                // exactly, so a range that matches no preset leaves none selected.
                AddForwardingButton(g, bx2, by2, colW, label, range == metres,
                    s => s.SetSourceRange(cx, cy, cz, metres));
            }

            int ctrlCount = sim.GetCircuitControlledCount(cx, cy, cz);
            PanelText(g, $"{ctrlCount} apparaten in dit bereik", 32, 458,
                w - 64, 22f, true, false, 42, false);
            PanelText(g, "Lampen, deuren en machines binnen dit bereik reageren samen. Het bereik werkt in alle richtingen, ook op andere verdiepingen.",
                32, 512, w - 64, 19f, false, false, 100, false);
            PanelText(g, "Nog verder? Leg signaalverlengers tussen de schakelaar en je apparaten. Draad leggen is niet nodig.",
                32, 623, w - 64, 18f, false, true, 76, false);
        }
        else if (bt == BlockType.Bouwer || bt == BlockType.Vertrager)
        {
            // A position with no stored setting is treated as index 0, so the first choice appears
            // selected by default.
            int current = sim.MachineSettings.TryGetValue(Simulation.PackPos(cx, cy, cz), out int stored) ? stored : 0;
            bool isBuilder = bt == BlockType.Bouwer;
            PanelText(g, isBuilder ? "Welk blok moet de bouwer plaatsen?" : "Hoe lang moet het signaal wachten?",
                32, 174, w - 64, 21f, true, false, 44, false);
            int choices = isBuilder ? Simulation.BuilderBlocks.Length : Simulation.DelaySeconds.Length;
            int perRow = isBuilder ? 4 : 2;
            // For a builder with w = 1100: (1100 - 64 - 3 * 12) / 4 = 250 pixels per button, four
            // per row, with rows 78 pixels apart.
            int choiceW = (w - 64 - (perRow - 1) * 12) / perRow;
            for (int i = 0; i < choices; i++)
            {
                // The loop variable of a for loop is shared across iterations, so each callback
                // captures its own copy. Otherwise every button would set the index left after the
                // loop ends.
                int chosen = i;
                string label = isBuilder
                    ? BuildBookDisplayName(new Placeable(Simulation.BuilderBlocks[i]))
                    : $"{Simulation.DelaySeconds[i]} seconde{(Simulation.DelaySeconds[i] == 1 ? "" : "n")}";
                AddForwardingButton(g, 32 + (i % perRow) * (choiceW + 12), 248 + (i / perRow) * 78, choiceW,
                    label, current == i, s => s.SetMachineSetting(cx, cy, cz, chosen));
            }
            PanelText(g, isBuilder
                    ? "Zet een schakelaar of sensor binnen bereik. Bij een signaal bouwt deze machine maximaal acht blokken boven zichzelf."
                    : "Zet de vertrager tussen een schakelaar en je apparaten. Het signaal gaat na de gekozen wachttijd verder; uitschakelen stopt het signaal.",
                32, 456, w - 64, 20f, false, false, 125, false);
        }
        else
        {
            PanelText(g, "Deze machine reageert op een schakelaar of sensor binnen bereik.",
                32, 174, w - 64, 21f, false, false, 90, false);
            // Conveyor belts, doors and the remover get their own explanation, and every other
            // machine gets the generic text about range.
            string behaviour = bt switch
            {
                BlockType.BandNoord or BlockType.BandOost or BlockType.BandZuid or
                BlockType.BandWest =>
                    "Zonder besturing binnen bereik loopt de band vanzelf. Met een schakelaar of sensor bepaal je wanneer hij loopt en wanneer hij stopt.",
                BlockType.Deur or BlockType.DeurOpen =>
                    "De deur opent als een schakelaar of sensor binnen bereik een signaal geeft. Zonder signaal sluit hij weer.",
                BlockType.Sloper =>
                    "Stel het bereik op de schakelaar of sensor in. De sloper haalt maximaal acht blokken boven zichzelf weg.",
                _ => "Stel het bereik op de schakelaar of sensor in om te bepalen welke apparaten samen reageren.",
            };
            PanelText(g, behaviour, 32, 290, w - 64, 20f, false, false, 120, false);
        }

        // Every layout except the registered-device one ends with this footer, including the lamp
        // layout.
        PanelText(g, "Instellingen werken meteen · Tab / pijltjes kiezen · Enter bevestigen · Esc terug",
            32, h - 47, w - 64, 16f, false, true, 32, true);

        return EindInfoScherm(ScreenId.CircuitSettings, bmp, w, h);
    }

    #endregion

    /// <summary>
    /// A settings-panel button whose action changes the circuit and then redraws the panel, so the
    /// new state shows at once.
    /// </summary>
    private static void AddForwardingButton(Graphics g, int x, int y, int w, string label, bool selected, Action<Simulation> action) =>
        DrawButton(g, x, y, w, 64, label, selected, (s, _) => { action(s); s.CircuitSettingsDirty = true; }, 18f);

    /// <summary>
    /// Lists every (page, section, actionsPage) combination the settings panel can reach. It moves
    /// the panel to each location by writing state directly, and it pages through actions by
    /// invoking the real next button.
    /// </summary>
    private static List<(int x, int y, int actionsPage)> SettingsAuditLocations(
        Simulation sim,
        Settings settings)
    {
        // Each piece of state the walk changes is saved first. The sections array is cloned
        // because SetSettingsAuditLocation writes into it, and the restore later copies the values
        // back into the same array instance.
        var panel = PanelStates.GetOrCreateValue(sim);
        int originalPage = sim.SettingsPage;
        int originalKitPage = _kitSettingsPage;
        int originalSection = sim.SettingsActionsSection;
        int originalActions = panel.ActionsPage;
        var originalSections = (int[])panel.SettingsSections.Clone();
        var locations = new List<(int, int, int)>();
        try
        {
            // The walk always covers four pages, 0 to 3.
            for (int page = 0; page < 4; page++)
            {
                SetSettingsAuditLocation(sim, (page, 0, 0));
                _ = BuildSettingsImage(
                    sim, sim.WorldSeed, settings, w: 1100, h: SettingsHeight(sim), out _, out _);
                // The number of sections is taken from the rendered page: each settings button
                // whose top edge is at y = 192 is counted as one section tab.
                int sections = _settingsButtons.Count(button => button.Rect.Y == 192);
                for (int section = 0; section < sections; section++)
                {
                    SetSettingsAuditLocation(sim, (page, section, 0));
                    var seen = new HashSet<int>();
                    // HashSet.Add returns false once the pager comes back to an action page it has
                    // already seen, which ends the loop when the pages cycle.
                    while (seen.Add(panel.ActionsPage))
                    {
                        locations.Add((page, section, panel.ActionsPage));
                        // Only page 2, section 0, is paged further. Every other section records
                        // just action page 0.
                        if (page != 2 || section != 0) break;
                        _ = BuildSettingsImage(
                            sim, sim.WorldSeed, settings, w: 1100, h: SettingsHeight(sim),
                            out _, out _);
                        // The next button is the first one with a positive PageDelta. If there is
                        // none, or it has no handler, paging stops.
                        UiButton? next = _settingsButtons.FirstOrDefault(button => button.PageDelta > 0);
                        if (next?.OnClick == null) break;
                        next.OnClick(sim, settings);
                        // More than 32 distinct action pages is treated as a pager that never
                        // cycles. The finally block still restores the state before the exception
                        // leaves the method.
                        if (seen.Count > 32)
                            throw new InvalidOperationException("Settings action pager does not cycle back");
                    }
                }
            }
        }
        finally
        {
            // Restores page, kit page, actions section and actions page to the values saved before
            // the walk.
            sim.SettingsPage = originalPage;
            _kitSettingsPage = originalKitPage;
            sim.SettingsActionsSection = originalSection;
            panel.ActionsPage = originalActions;
            Array.Copy(originalSections, panel.SettingsSections, originalSections.Length);
        }
        return locations;
    }

    /// <summary>
    /// Applies one location. The page goes into both SettingsPage and _kitSettingsPage, and the
    /// section is stored per page. The section is copied to SettingsActionsSection only for page 2,
    /// and SettingsDirty is set so the next build reflects the change.
    /// </summary>
    private static void SetSettingsAuditLocation(
        Simulation sim,
        (int Page, int Section, int Action) location)
    {
        var panel = PanelStates.GetOrCreateValue(sim);
        sim.SettingsPage = location.Page;
        _kitSettingsPage = location.Page;
        panel.SettingsSections[location.Page] = location.Section;
        if (location.Page == 2) sim.SettingsActionsSection = location.Section;
        panel.ActionsPage = location.Action;
        sim.SettingsDirty = true;
    }
}
