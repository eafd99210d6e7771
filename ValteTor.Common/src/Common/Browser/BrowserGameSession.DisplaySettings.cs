/*
 * Validates and applies per-local-player display settings for the browser client, and reads them
 * back as labelled menu rows. TrySetBrowserDisplaySetting maps a setting name to a field of the
 * display state from DisplayFor. It rejects a bad value with false before writing anything, and
 * ends every accepted change with InvalidateBrowserUi. Changes that affect textures, lighting or
 * decoration go through InvalidateBrowserDisplay, which rebuilds the atlas, drops cached geometry
 * for that slot, or both. CaptureBrowserDisplaySettings reads the same state to build the rows the
 * menu shows.
 */
using ValteTor.Core;

namespace ValteTor.Common.Browser;

public sealed partial class BrowserGameSession
{
    /// <summary>
    /// The assets flag rebuilds the atlas at the display's current TextureQuality. The geometry
    /// flag, true by default, drops previews, the visual capture and local rendering. The two are
    /// independent, so a texture-only change can keep its geometry and a lighting change can keep
    /// its atlas.
    /// </summary>
    private void InvalidateBrowserDisplay(int local, bool assets, bool geometry = true)
    {
        var display = DisplayFor(local);
        if (assets)
        {
            // The new atlas is built first, so the width, height and pixels copied into Assets
            // below describe the new quality.
            display.Atlas = new TextureAtlas(display.TextureQuality, _engine.Edition);
            // When no Assets state exists yet, only the atlas is replaced. The with expression
            // stores a modified copy of the record instead of editing it in place.
            if (display.Assets is { } assetsState)
                display.Assets = assetsState with
                {
                    AtlasWidth = display.Atlas.Width,
                    AtlasHeight = display.Atlas.Height,
                    AtlasRgba = display.Atlas.Pixels
                };
        }
        if (geometry)
        {
            display.Previews.Clear();
            display.VisualCapture = null;
            ResetLocalRendering(local);
        }
        // This runs in every case, so a call with both flags false still refreshes the menu.
        InvalidateBrowserUi();
    }

    /// <summary>
    /// Returns false without touching state for an unknown name or a rejected value. It returns
    /// true after applying, and only then calls InvalidateBrowserUi. Toggles such as
    /// autoViewDistance, contrast and distantTerrain treat any non-zero value as on. The effect
    /// toggles from christmasDecor onward accept only 0 or 1.
    /// </summary>
    private bool TrySetBrowserDisplaySetting(string name, int value, int local)
    {
        var display = DisplayFor(local);
        switch (name)
        {
            case "viewDistance":
                // The accepted range is 3 to 28 inclusive, and the new distance is pushed to the
                // world view straight away.
                if (value is < 3 or > 28) return false;
                display.ViewDistance = value;
                ApplyBrowserWorldView();
                break;
            case "sensitivity":
                // The values 0 to 2 also index the three sensitivity labels in
                // CaptureBrowserDisplaySettings, so a wider range needs more labels there.
                if (value is < 0 or > 2) return false;
                display.Sensitivity = value;
                break;
            case "fov":
                if (value is < 50 or > 100) return false;
                display.FovDeg = value;
                break;
            case "uiScale":
                if (value is < 50 or > 300) return false;
                display.UiScalePct = value;
                break;
            case "renderScale":
                // Only values listed in Settings.RenderScaleSteps pass; there is no min/max check.
                if (!Settings.RenderScaleSteps.Contains(value)) return false;
                display.RenderScalePct = value;
                break;
            case "frameLimit":
                // A value of 0 is displayed as Automatisch in the capture list.
                if (value is not (0 or 30 or 60 or 90 or 120 or 144)) return false;
                display.FrameLimit = value;
                break;
            case "bloomResolution":
                if (value is not (50 or 75 or 100)) return false;
                display.BloomResolutionPct = value;
                break;
            case "textureQuality":
                if (!Settings.TextureQualitySteps.Contains(value)) return false;
                // The atlas is rebuilt only when the quality actually changes, and geometry is
                // passed as false, so previews and local rendering are kept.
                if (display.TextureQuality != value)
                {
                    display.TextureQuality = value;
                    InvalidateBrowserDisplay(local, true, false);
                }
                break;
            case "graphicsPreset":
                // The values 0 to 3 also index the four quality labels in the capture list.
                if (value is < 0 or > 3) return false;
                // A throwaway Settings, seeded with the current view distance, lets
                // ApplyGraphicsPreset compute the preset's values without touching live settings.
                // Its results are then copied field by field.
                var probe = new Settings { ViewDistance = display.ViewDistance };
                probe.ApplyGraphicsPreset(value);
                // Both flags are measured before any field is overwritten. lightChanged is true
                // only when choosing preset 1 or higher while light effects were off, because such
                // presets switch them on below. Example: preset 2 with lights off and an unchanged
                // texture quality leads to InvalidateBrowserDisplay(local, false, true).
                var textureChanged = display.TextureQuality != probe.TextureQuality;
                var lightChanged = value > 0 && !display.LightEffectsEnabled;
                display.GraphicsPreset = value;
                // Normaal en hoger herinneren hier het kijkbereik dat de speler zelf koos. Het apparaatvoorstel
                // staat achter het kijkbereik, zodat niets onzichtbaar wordt overschreven.
                if (value == 0) display.ViewDistance = probe.ViewDistance;
                display.RenderScalePct = probe.RenderScalePct;
                display.TextureQuality = probe.TextureQuality;
                display.AutoViewDistance = probe.AutoViewDistance;
                // Preset 0 turns these four effects off and any other preset turns them on. Light
                // effects are never switched off by a preset, and depth of field is not touched.
                display.BloomEnabled = display.SoftEdgesEnabled = display.WaterEffectsEnabled = display.ColorGradingEnabled = value != 0;
                if (value > 0) display.LightEffectsEnabled = true;
                // A texture change rebuilds the atlas and a light change drops geometry. If
                // neither changed, no invalidation happens.
                if (textureChanged || lightChanged) InvalidateBrowserDisplay(local, textureChanged, lightChanged);
                ApplyBrowserWorldView();
                break;
            case "autoViewDistance":
                display.AutoViewDistance = value != 0;
                break;
            case "contrast":
                display.HighContrastUi = value != 0;
                break;
            case "lightEffects":
                // Invalidation runs only when the value actually flips; geometry is dropped and
                // the atlas is kept.
                if (display.LightEffectsEnabled != (value != 0)) { display.LightEffectsEnabled = value != 0; InvalidateBrowserDisplay(local, false); }
                break;
            case "distantTerrain":
                display.DistantTerrain = value != 0;
                break;
            case "christmasDecor":
                if (value is not (0 or 1)) return false;
                // The same flip-only invalidation applies here, after the strict 0-or-1 check.
                if (display.ChristmasDecor != (value == 1)) { display.ChristmasDecor = value == 1; InvalidateBrowserDisplay(local, false); }
                break;
            case "bloom":
                if (value is < 0 or > 1) return false;
                display.BloomEnabled = value == 1;
                break;
            case "softEdges":
                if (value is < 0 or > 1) return false;
                display.SoftEdgesEnabled = value == 1;
                break;
            case "waterEffects":
                if (value is < 0 or > 1) return false;
                display.WaterEffectsEnabled = value == 1;
                break;
            case "colorGrading":
                if (value is < 0 or > 1) return false;
                display.ColorGradingEnabled = value == 1;
                break;
            case "depthOfField":
                if (value is < 0 or > 1) return false;
                display.DepthOfFieldEnabled = value == 1;
                break;
            case "minimapOpen":
                // This value is stored on the engine, not in the per-slot display state, and the
                // capture list reads it from there.
                _engine.MinimapOpen = value != 0;
                break;
            case "mapZoom":
                if (value is < 0 or > 2) return false;
                display.MapZoom = value;
                break;
            case "mapRange":
                if (value is not (64 or 160 or 512 or 2048)) return false;
                display.MapRange = value;
                break;
            default:
                return false;
        }
        InvalidateBrowserUi();
        return true;
    }

    /// <summary>
    /// An on/off display setting: the text is "Aan" or "Uit" and the number 1 or 0, like the
    /// toggles of the game settings.
    /// </summary>
    private static BrowserSetting OnOffSetting(string id, string name, bool on, string reason = "") =>
        new(id, name, on ? "Aan" : "Uit", on ? 1 : 0, true, reason);

    /// <summary>
    /// DisplayFor is called once per field. Labels are picked by indexing arrays with stored
    /// values, so Sensitivity and GraphicsPreset must stay within the ranges enforced above.
    /// Texture detail is shown as 16 times the quality per side; for example, a quality of 4 reads
    /// "64 × 64". The minimap zoom is clamped to 0 to 2 before indexing, while the raw level is
    /// still reported as the number.
    /// </summary>
    private BrowserSetting[] CaptureBrowserDisplaySettings(int local) =>
    [
        new("viewDistance", "Zichtafstand", DisplayFor(local).ViewDistance + " gebieden", DisplayFor(local).ViewDistance, true, "Verder zicht vraagt meer geheugen en tekentijd."),
        new("sensitivity", "Muisgevoeligheid", new[] { "Traag", "Normaal", "Snel" }[DisplayFor(local).Sensitivity], DisplayFor(local).Sensitivity, true),
        new("fov", "Kijkhoek", DisplayFor(local).FovDeg + "°", DisplayFor(local).FovDeg, true),
        new("uiScale", "Menuformaat", DisplayFor(local).UiScalePct + "%", DisplayFor(local).UiScalePct, true),
        new("renderScale", "Renderresolutie", DisplayFor(local).RenderScalePct + "%", DisplayFor(local).RenderScalePct, true),
        new("textureQuality", "Textuurdetail", (16 * DisplayFor(local).TextureQuality) + " × " + (16 * DisplayFor(local).TextureQuality), DisplayFor(local).TextureQuality, true),
        new("graphicsPreset", "Beeldkwaliteit", new[] { "Laag", "Normaal", "Hoog", "Ultra" }[DisplayFor(local).GraphicsPreset], DisplayFor(local).GraphicsPreset, true, "LEGO: Normaal toont zonneschaduwen; Hoog en Ultra voegen lichtstralen toe. Laag beperkt de effecten."),
        new("frameLimit", "Beeldlimiet", DisplayFor(local).FrameLimit == 0 ? "Automatisch" : DisplayFor(local).FrameLimit + " fps", DisplayFor(local).FrameLimit, true, "60 fps begrenst dubbel werk op snelle schermen. Resolutie, zichtafstand en effecten blijven gelijk. Automatisch volgt op pc het scherm en gebruikt op aanraking maximaal 60 fps."),
        new("bloomResolution", "Gloedberekening", DisplayFor(local).BloomResolutionPct + "%", DisplayFor(local).BloomResolutionPct, true, "100% behoudt de huidige gloedkwaliteit. Lager rekent alleen de lichtgloed kleiner; het wereldbeeld, tekst en randen behouden hun eigen resolutie."),
        OnOffSetting("autoViewDistance", "Automatisch zicht", DisplayFor(local).AutoViewDistance),
        OnOffSetting("contrast", "Hoog contrast", DisplayFor(local).HighContrastUi),
        OnOffSetting("lightEffects", "Licht & schaduwen", DisplayFor(local).LightEffectsEnabled,
            "Echte zonneschaduwen van LEGO-gebouwen en onderdelen, plus lampen en het kleurige licht, de lichtbundels en het stof in de kerk. Kies Normaal of hoger; Hoog en Ultra voegen lichtstralen toe."),
        OnOffSetting("distantTerrain", "Verre horizon", DisplayFor(local).DistantTerrain),
        OnOffSetting("bloom", "Lichtgloed", DisplayFor(local).BloomEnabled, "Subtiele gloed rond heldere lichtbronnen."),
        OnOffSetting("softEdges", "Zachte randen", DisplayFor(local).SoftEdgesEnabled, "Minder kartelranden. Menu's en tekst blijven scherp."),
        OnOffSetting("waterEffects", "Levendig water", DisplayFor(local).WaterEffectsEnabled, "Zachte rimpels en lichtglans op water."),
        OnOffSetting("colorGrading", "Sfeerkleuren", DisplayFor(local).ColorGradingEnabled, "Warmer licht en koelere schaduw."),
        OnOffSetting("depthOfField", "Scherptediepte", DisplayFor(local).DepthOfFieldEnabled, "Wat je recht vooruit ziet is scherp, voor- en achtergrond lopen zacht weg. Vraagt iets meer tekentijd. Op Laag staat het uit; in de bouwmodus hoort het er altijd bij."),
        OnOffSetting("minimapOpen", "Minikaart tonen", _engine.MinimapOpen),
        new("mapZoom", "Zoom minikaart", new[] { "Ver", "Normaal", "Dichtbij" }[Math.Clamp(_engine.MinimapZoomLevel, 0, 2)], _engine.MinimapZoomLevel, true)
    ];
}
