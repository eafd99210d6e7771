/*
 * Renders a per-player selection HUD into a 32-bit ARGB bitmap and returns it as RGBA bytes, along
 * with helpers for network animal-build feedback and pause-menu sizing and cards.
 * BuildPartSelectedHud tries a town-set selection first, then a prefab, and falls back to the
 * single part only when neither catalog lookup finds a match. Each branch draws the same panel
 * layout and returns early. PauseActionCard both draws a card and registers a UiButton with the
 * same rectangle in _pauseButtons, so the drawn card and its clickable area always coincide.
 */
using ValteTor.Core;
using ValteTor.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Callers read outW and outH for the buffer size, because compact mode (560×106) and full mode
    /// (700×152) differ.
    /// </summary>
    private static byte[] BuildPartSelectedHud(
        Simulation sim,
        int player,
        bool compact,
        out int outW,
        out int outH)
    {
        int width = compact ? 560 : 700;
        int height = compact ? 106 : 152;
        outW = width;
        outH = height;
        using var bitmap = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var gfx = Graphics.FromImage(bitmap);
        gfx.SmoothingMode = SmoothingMode.AntiAlias;

        RealTownSetSelection townSelection = sim.SelectedTownSet(player);
        // A null result here drops through to the prefab check, and after that to the plain part.
        BrickRealTownSet? townSet = BrickRealTownSetCatalog.Find(townSelection.Model);
        if (townSet is not null)
        {
            HudPanel(gfx, 0, 0, width, height, HudAccent, compact ? 13 : 18);
            gfx.DrawImage(RealSetPreview(townSet.Model, compact ? 92 : 142, compact ? 64 : 100), 4, compact ? 4 : 7);
            int textX = compact ? 104 : 156;
            // Falls back to 0 when RealTownPack.Shared is not loaded or lacks this model, so the
            // count label still renders.
            int partCount =
                RealTownPack.Shared is not null &&
                RealTownPack.Shared.Models.TryGetValue(townSet.Model, out var model)
                    ? model.Instances.Length
                    : 0;
            RecipeText(gfx, $"P{player} · ECHTE SET {townSet.SetNumber} ({townSet.Year})", textX, compact ? 2 : 6, width - textX - 12, 20, compact ? 9 : 10);
            RecipeText(gfx, townSet.Name, textX, compact ? 21 : 31, width - textX - 12, 30, compact ? 13 : 16, true, false, true);
            // Degrees are quarter turns times 90, so 3 quarter turns shows 270°.
            RecipeText(gfx, $"{partCount} echte onderdelen · {townSelection.QuarterTurns * 90}°", textX, compact ? 50 : 65, width - textX - 12, 24, compact ? 10 : 12);
            // The key-hint line fits only the taller full panel; compact mode leaves it out.
            if (!compact)
                RecipeText(gfx, "B: bouwboek · rechtsklik: plaatsen · F3: draaien · hurk + slopen: hele set weg", textX, 94, width - textX - 12, 25, 12f);
            return BitmapToRgba(bitmap, width, height);
        }

        BrickPartPrefabSelection prefab = sim.SelectedBrickPrefab(player);
        BrickPartPrefabDefinition? prefabDefinition = BrickPartPrefabCatalog.Find(prefab.Id);
        if (prefabDefinition is not null)
        {
            HudPanel(gfx, 0, 0, width, height, HudAccent, compact ? 13 : 18);
            gfx.DrawImage(BuildModelPreview(prefabDefinition), 4, compact ? 4 : 7, compact ? 92 : 142, compact ? 64 : 100);
            int textX = compact ? 104 : 156;
            RecipeText(gfx, $"P{player} · COMPLEET BOUWMODEL", textX, compact ? 2 : 6, width - textX - 12, 20, compact ? 9 : 10);
            RecipeText(gfx, prefabDefinition.Name, textX, compact ? 21 : 31, width - textX - 12, 30, compact ? 13 : 16, true, false, true);
            RecipeText(gfx, $"{prefabDefinition.PartCount} onderdelen · {prefab.QuarterTurns * 90}° · {prefab.WidthStuds}×{prefab.DepthStuds} noppen", textX, compact ? 50 : 65, width - textX - 12, 24, compact ? 10 : 12);
            if (!compact)
                RecipeText(gfx, "B: bouwboek · rechtsklik: heel model · F3: draaien", textX, 94, width - textX - 12, 25, 12f);
            // The choices row sits at y 80 (compact) or 126 (full), below the three text lines.
            DrawPartNumberChoices(gfx, sim, player, width, compact ? 80 : 126);
            return BitmapToRgba(bitmap, width, height);
        }

        // This is the final fallback, reached when neither a town set nor a prefab resolved in its
        // catalog.
        BrickPartSelection selection = sim.GetPartSelection(player);
        BrickPartDefinition part = BrickPartCatalog.GetPart(selection.PartId);
        HudPanel(gfx, 0, 0, width, height, HudAccent, compact ? 13 : 18);
        gfx.DrawImage(PartBookPreview(part, selection.Colour), 4, compact ? 4 : 7, compact ? 92 : 142, compact ? 64 : 100);
        int textStartX = compact ? 104 : 156;
        RecipeText(gfx, $"P{player} · ECHT LEGO-ONDERDEEL", textStartX, compact ? 2 : 6, width - textStartX - 12, 20, compact ? 9 : 10);
        RecipeText(gfx, $"{part.PartId} · {part.Name}",
            textStartX, compact ? 21 : 31, width - textStartX - 12, 30, compact ? 13 : 16, true, false, true);
        RecipeText(gfx, $"{BrickPartCatalog.GetColour(selection.Colour).Name} · {selection.QuarterTurns * 90}° · {selection.WidthStuds}×{selection.DepthStuds} noppen",
            textStartX, compact ? 50 : 65, width - textStartX - 12, 24, compact ? 10 : 12);

        if (!compact)
            RecipeText(gfx, "B: onderdelenboek · rechtsklik: bouwen · F3: draaien", textStartX, 94, width - textStartX - 12, 25, 12f);

        DrawPartNumberChoices(gfx, sim, player, width, compact ? 80 : 126);
        return BitmapToRgba(bitmap, width, height);
    }

    private static void DrawPartNumberChoices(Graphics gfx, Simulation sim, int player, int width, int y)
    {
        IReadOnlyList<BrickPartSelection> choices = sim.GetVisiblePartChoices(player);
        // Nine equal cells span the width minus 24px of margin, starting at x 12. With width 700,
        // integer division gives 676 / 9 = 75px per cell.
        int cellWidth = (width - 24) / 9;
        // A choice can be highlighted only when no prefab is selected, so a prefab HUD never also
        // marks a part as active.
        bool partMode = sim.SelectedBrickPrefab(player).Id is null;
        for (int i = 0; i < choices.Count; i++)
        {
            BrickPartSelection choice = choices[i];
            // Matching is by PartId alone, so a choice with the same part but a different colour
            // still highlights.
            bool active = partMode && choice.PartId == sim.GetPartSelection(player).PartId;
            RecipeText(
                gfx,
                $"{i + 1}: {choice.PartId}",
                12 + i * cellWidth,
                y,
                cellWidth - 3,
                22,
                9f,
                active,
                !active,
                active);
        }
    }

    /// <summary>
    /// Pushes network animal-build results into the simulation, then updates on-screen feedback
    /// only if that UI was waiting for a result.
    /// </summary>
    private static void ApplyAnimalBuildResultToUi(
        Simulation sim,
        NetSnapshot snapshot,
        int slot)
    {
        // Nothing further happens when the snapshot yields no applicable results.
        if (!sim.ApplyNetworkAnimalBuildResults(snapshot, slot))
            return;
        AnimalBuilderFeedback feedback =
            AnimalBuilderMessages.GetOrCreateValue(sim);
        // Leaves feedback untouched when no request is pending or the result sequence is still 0.
        if (!feedback.NetworkPending || sim.LastNetworkAnimalBuildResultSequence == 0)
            return;
        // Show the result only when the same species is still focused.
        feedback.Message = feedback.Index == sim.AnimalBuilderIndex
            ? sim.LastNetworkAnimalBuildMessage
            : null;
        // Clearing the flag makes later snapshots skip the message update above.
        feedback.NetworkPending = false;
        sim.BestiaryDirty = true;
    }

    /// <summary>
    /// Returns 760 regardless of the simulation or the width passed in.
    /// </summary>
    private static int BestiaryHeight(Simulation sim, int w) => 760;

    /// <summary>
    /// Pages 0 and 8 take their height from the kit menu; the other listed pages use fixed heights,
    /// and any unlisted page gets 580.
    /// </summary>
    private static int PauseHeight(Simulation sim) =>
        sim.PausePage switch { 0 or 8 => KitMenuHeight(sim), 1 => 690, 2 => 690, 3 => 850, 6 => 760, 7 => 800, _ => 580 };

    private static void PauseActionCard(Graphics g, int x, int y, int width, int height,
        string name, string description, Action<Simulation, Settings> action, bool selected = false,
        bool preferred = false)
    {
        // A selected card uses the HudAccent colour; otherwise it uses a fixed semi-transparent
        // blue.
        HudPanel(g, x, y, width, height,
            selected ? HudAccent : System.Drawing.Color.FromArgb(160, 150, 180, 222), 12);
        PanelText(g, name, x + 16, y + 10, width - 32, 18f, true, false, 32, true);
        // The description starts 45px down with a height limit of height - 48; the last argument
        // is true only for cards 92px tall or shorter.
        PanelText(
            g,
            description,
            x + 16,
            y + 45,
            width - 32,
            15f,
            false,
            true,
            height - 48,
            height <= 92);
        // The button rectangle covers the whole card, so a click anywhere on it runs the action,
        // and preferred marks it as default focus.
        _pauseButtons.Add(new UiButton { Rect = new Rectangle(x, y, width, height),
            Label = name, LabelFontPt = 18f, DefaultFocus = preferred, OnClick = action });
    }
}
