/*
 * Turns activated UI kit boxes into simulation and settings changes, applies preset or random
 * character looks, and keeps the HUD top bar and quality window images in step with the renderer.
 * KitRun is the entry point: Back boxes go to the router, binding boxes set or toggle a value, and
 * every other box is split into a command and a parameter and switched on. Most commands either
 * open a screen through KitOpen or bump a request counter through KitResume, then raise dirty
 * flags so open pages repaint. KitUpdateHud paints the bar and quality window only when a string
 * key changes, and fills the button lists and layouts that KitHudClick later tests clicks against.
 * KitMaximumQuality and KitPreviousQuality share _kitPreviousQuality as a one-step undo.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;
using ValteTor.Ui;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        internal static void KitRun(Simulation sim, Settings st, UiBox box) {
            // Back is checked before the binding test, so a Back box never touches a binding even
            // if it also sets one.
            if (box.Kind == UiBoxKind.Back) { UiRouter.BackActive(sim); return; }
            if (box.SetsBinding) {
                // Option boxes write their own Value; any other binding box toggles, so a current
                // value of 0 becomes 1 and any nonzero value, such as 2, becomes 0.
                int binding = box.Kind == UiBoxKind.Option ? box.Value : KitGet(sim, st, box.Binding) == 0 ? 1 : 0;
                KitSet(sim, st, box.Binding, binding);
                return;
            }
            // Commands that match no case below are ignored without error; KitUnhandledCommands
            // reports which known commands fall into that gap.
            var (command, parameter) = UiIds.SplitCommand(box.Command);
            switch (command) {
                case "menu.resume": UiRouter.ResumeGameplay(sim); break;
                // Opening the pause menu always starts on page 0 and leaves pointer mode.
                case "menu.open": sim.PauseOpen = true; sim.PausePage = 0; sim.PauseDirty = true; sim.PointerMode = false; break;
                case "settings.page": _kitSettingsPage = box.Value; sim.SettingsDirty = true; break;
                case "settings.open":
                    // FindIndex gives -1 when no settings page has the parameter's id, and
                    // Math.Max turns that into the first page.
                    _kitSettingsPage = Math.Max(0, Kit.Settings.Pages.ToList().FindIndex(page => page.Id == parameter));
                    KitOpen(sim, s => { s.SettingsOpen = true; s.SettingsDirty = true; }); break;
                // The parameter must be an integer string, since int.Parse throws on anything
                // else.
                case "pause.page": sim.PausePage = int.Parse(parameter); sim.PauseDirty = true; break;
                case "screen.adventure": KitOpen(sim, s => s.AdventureBookOpen = true); break;
                case "screen.figures": KitOpen(sim, OpenFigureAlbum); break;
                case "screen.games": KitOpen(sim, s => { s.GamesTab = 1; s.GamesPage = 0; s.OpenGamesFromPause(0, false, 6); }); break;
                case "screen.goals": KitOpen(sim, s => { s.GamesTab = 0; s.OpenGamesFromPause(0, true, 6); }); break;
                case "screen.districts": KitOpen(sim, OpenPartDistricts); break;
                case "screen.bestiary": KitOpen(sim, s => s.OpenBestiaryFromPause(0)); break;
                case "screen.lan": KitOpen(sim, s => { s.RefreshLanStatus(NetServer.GetLocalIPs()); s.LanLobbyOpen = true; s.LanLobbyDirty = true; }); break;
                case "screen.recipes": KitOpen(sim, s => { s.RecipesOpen = true; s.RecipesDirty = true; }); break;
                case "screen.album": KitOpen(sim, s => { s.CollectionOpen = true; s.CollectionDirty = true; }); break;
                case "screen.buildbook": KitOpen(sim, s => { s.SetBlockBookFilter(5); s.BlockBookOpen = true; }); break;
                case "screen.help": KitOpen(sim, s => { s.HelpOpen = true; s.HelpDirty = true; }); break;
                case "screen.character": KitOpen(sim, s => { s.CharacterEditorOpen = true; s.CharacterEditorDirty = true; }); break;
                case "screen.vehicles": KitOpen(sim, OpenVehicleFinderFromMenu); break;
                case "screen.updates": OpenUpdatesPage(sim); break;
                case "world.save": KitResume(sim, s => s.ActionQuickSave++); break;
                case "world.load": KitResume(sim, s => s.ActionQuickLoad++); break;
                case "world.backups": OpenWorldBackupsPage(sim); break;
                case "world.home": KitResume(sim, s => s.HomeWarpRequest++); break;
                case "world.new":
                // Both commands only move the pause menu to page 3 and start nothing themselves.
                case "world.restart": sim.PausePage = 3; sim.PauseDirty = true; break;
                case "world.cards": sim.PausePage = 8; sim.PauseDirty = true; break;
                case "world.switch": KitSwitchWorld(sim, parameter); break;
                case "quality.window":
                    // This toggle and the two below are written to the settings file at once, so
                    // they survive a restart.
                    st.QualityWindowShown = !st.QualityWindowShown;
                    st.Save(Settings.DefaultPath);
                    sim.PauseDirty = sim.SettingsDirty = true;
                    break;
                case "screen.clean":
                    st.CleanScreen = !st.CleanScreen;
                    st.Save(Settings.DefaultPath);
                    // Switching clean screen on while any screen is open returns straight to
                    // gameplay; switching it off leaves the open screen alone.
                    if (UiRouter.Active(sim) != ScreenId.None && st.CleanScreen) UiRouter.ResumeGameplay(sim);
                    sim.PauseDirty = sim.SettingsDirty = true;
                    break;
                case "camera.toggle":
                    // The new camera mode is the opposite of player 1's current one and is applied
                    // through the preference helper.
                    FootCameraPreference.SetThirdPerson(st, sim, !sim.FootThirdPersonFor(1));
                    st.Save(Settings.DefaultPath);
                    sim.PauseDirty = sim.SettingsDirty = true;
                    break;
                case "game.quit": KitResume(sim, s => s.QuitRequested = true); break;
                case "quality.max": KitMaximumQuality(sim, st); break;
                case "quality.previous": KitPreviousQuality(sim, st); break;
                case "hud.profile":
                    // Any profile name other than the three listed, including an empty one, falls
                    // back to the full HUD.
                    ApplyPanelProfile(sim, st, parameter switch {
                        "rustig" => "action-focus",
                        "compact" => "compact-hud",
                        "foto" => "photo-mode",
                        _ => "full-hud"
                    });
                    sim.PauseDirty = true;
                    break;
                case "emote":
                    // An unknown emote name plays the wave.
                    KitResume(sim, s => s.DoEmote(parameter switch {
                        "dance" => Simulation.Emote.Dance,
                        "heart" => Simulation.Emote.Heart,
                        "sleep" => Simulation.Emote.Sleep,
                        _ => Simulation.Emote.Wave
                    }));
                    break;
                case "players.set": SetPanelLocalPlayers(sim, int.Parse(parameter)); sim.SettingsDirty = sim.PauseDirty = true; break;
                case "look.apply": KitApplyLook(sim, st, parameter); break;
                case "look.random": KitApplyRandomLook(sim); break;
                // The value cycles 0, 1, 2 and back to 0 through the modulo.
                case "christmas.toggle": KitSet(sim, st, "christmas", (KitGet(sim, st, "christmas") + 1) % 3); break;
                case "action": KitAction(sim, parameter); break;
            }
        }
        /// <summary>
        /// Runs a named gameplay action: nearly every name resumes gameplay and increments one
        /// counter on sim, pump calls PumpNearbyWater directly, and gamesopen opens the games
        /// screen instead of resuming. Unknown names do nothing.
        /// </summary>
        private static void KitAction(Simulation sim, string name) {
            switch (name) {
                case "mount": KitResume(sim, s => s.ActionMount++); break;
                case "tame": KitResume(sim, s => s.ActionTame++); break;
                case "house": KitResume(sim, s => s.ActionHouse++); break;
                case "fish": KitResume(sim, s => s.ActionFish++); break;
                case "snowball": KitResume(sim, s => s.ActionSnowball++); break;
                case "party": KitResume(sim, s => s.ActionParty++); break;
                case "photo": KitResume(sim, s => s.ActionPhoto++); break;
                case "fly": KitResume(sim, s => s.ActionFly++); break;
                case "wand": KitResume(sim, s => s.ActionMagicWand++); break;
                case "waypoint": KitResume(sim, s => s.ActionWaypoint++); break;
                case "sleep": KitResume(sim, s => s.ActionSleep++); break;
                case "hunt": KitResume(sim, s => s.ActionHunt++); break;
                case "craft": KitResume(sim, s => s.ActionCraft++); break;
                case "minimap": KitResume(sim, s => s.ActionMinimap++); break;
                case "zoomin": KitResume(sim, s => s.ActionMinimapZoomIn++); break;
                case "zoomout": KitResume(sim, s => s.ActionMinimapZoomOut++); break;
                case "pump": KitResume(sim, s => s.PumpNearbyWater(7)); break;
                case "shoo": KitResume(sim, s => s.ActionShooAnimals++); break;
                case "home": KitResume(sim, s => s.HomeWarpRequest++); break;
                case "gamesopen": KitOpen(sim, s => { s.GamesOpen = true; s.GamesDirty = true; }); break;
            }
        }
        private static void KitSwitchWorld(Simulation sim, string id) {
            var world = Kit.Worlds.FirstOrDefault(candidate => candidate.Id == id);
            // Only worlds marked to start new can be switched to; an unknown id or any other start
            // value is ignored.
            if (world == null || world.Start != "new") return;
            // An edition other than classic or brick gets Parts.
            sim.NewWorldEditionRequested = world.Edition switch {
                "classic" => WorldEdition.Classic,
                "brick" => WorldEdition.Brick,
                _ => WorldEdition.Parts
            };
            // The edition is set before the request so the new world is created with it.
            sim.RequestNewWorld();
            sim.PauseDirty = true;
        }
        private static void KitMaximumQuality(Simulation sim, Settings st) {
            // ??= stores the snapshot only when none is held, so pressing max again keeps the
            // settings from before the first press rather than the ultra ones.
            _kitPreviousQuality ??= (sim.GraphicsPresetSel, st.RenderScalePct, st.ViewDistance, st.AutoViewDistance);
            ApplyPanelProfile(sim, st, "ultra");
            // The last entry of RenderScaleSteps is the highest render scale.
            sim.RenderScaleSel = Settings.RenderScaleSteps.Length - 1;
            sim.PauseDirty = sim.SettingsDirty = true;
        }
        private static void KitPreviousQuality(Simulation sim, Settings st) {
            // Without a snapshot this is a no-op; clearing it means one undo per max press.
            if (_kitPreviousQuality is not { } previous) return;
            _kitPreviousQuality = null;
            sim.GraphicsPresetSel = previous.Item1;
            // The snapshot holds a render scale percentage, not an index; IndexOf gives -1 if that
            // percentage is not a step, which is clamped to the first step.
            sim.RenderScaleSel = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, previous.Item2));
            st.ViewDistance = previous.Item3;
            st.AutoViewDistance = previous.Item4;
            sim.PauseDirty = sim.SettingsDirty = true;
        }
        // Zelfde volgorde als de opties in Simulation.
        private static string[] KitAppearanceLabels(AppearancePart part) => part switch {
            AppearancePart.Shirt => new[] {
                "Roze", "Rood", "Oranje", "Geel", "Groen", "Blauw", "Paars", "Wit",
                "Regenboog", "Goud", "Diamant", "Smaragd", "Robijn", "Snoep roze", "Snoep blauw", "Chocolade"
            },
            AppearancePart.Skin => new[] {
                "Heel licht", "Licht", "Roze", "Geel", "Bruin", "Donker"
            },
            AppearancePart.Hair => new[] {
                "Kaal", "Bruin", "Blond", "Rood", "Blauw", "Paars", "Roze", "Wit"
            },
            AppearancePart.Eyes => new[] {
                "Zwart", "Blauw", "Groen", "Bruin", "Paars", "Goud", "Rood", "Smaragd"
            },
            AppearancePart.Hat => new[] {
                "Geen", "Goud", "Ster", "Rood", "Stro", "Diamant", "Smaragd", "Regenboog"
            },
            AppearancePart.Glasses => new[] {
                "Geen", "Glazen", "Diamant", "Zonnebril", "Goud", "Robijn"
            },
            _ => new[] {
                "Geen", "Rood", "Blauw", "Paars", "Regenboog", "Groen", "Goud", "Roze"
            }
        };
        /// <summary>
        /// Each array is read by the same index as KitAppearanceLabels for that part. Shirt, skin
        /// and eyes options are converted to nullable so every part shares one return type, and the
        /// default branch serves cape and any other part.
        /// </summary>
        private static Tile?[] KitAppearanceOptions(AppearancePart part) => part switch {
            AppearancePart.Shirt => Array.ConvertAll(Simulation.PlayerColorOptions, t => (Tile?)t),
            AppearancePart.Skin => Array.ConvertAll(Simulation.PlayerSkinOptions, t => (Tile?)t),
            AppearancePart.Hair => Simulation.PlayerHairOptions,
            AppearancePart.Eyes => Array.ConvertAll(Simulation.PlayerEyesOptions, t => (Tile?)t),
            AppearancePart.Hat => Simulation.PlayerHatOptions,
            AppearancePart.Glasses => Simulation.PlayerAccessoryOptions,
            _ => Simulation.PlayerCapeOptions
        };
        private static void KitApplyLook(Simulation sim, Settings st, string id) {
            var look = Kit.Looks.FirstOrDefault(candidate => candidate.Id == id);
            if (look == null) return;
            // A figure value of 1 selects Friends; any other value selects Minifigure. With no figure,
            // the style is left unchanged.
            if (look.Figure is { } fig) sim.SetPlayerFigureStyle(sim.EditingPlayerSlot, fig == 1 ? PlayerFigureStyle.Friends : PlayerFigureStyle.Minifigure);
            // Keys the look leaves out are skipped, and a label matching no entry (compared
            // case-insensitively) leaves that part unchanged, so a look can set only some parts.
            foreach (var (key, part) in KitLookParts) {
                if (!look.Parts.TryGetValue(key, out var label)) continue;
                var labels = KitAppearanceLabels(part);
                int idx = Array.FindIndex(labels, candidate => candidate.Equals(label, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0) SetAppearanceValue(sim, part, KitAppearanceOptions(part)[idx]);
            }
            sim.CharacterEditorDirty = sim.SettingsDirty = true;
        }
        /// <summary>
        /// Returns true when every part the look names, with a recognised label, equals the
        /// player's current value. Omitted parts, unknown labels and the figure style are not
        /// compared, so a look with no recognised parts always matches.
        /// </summary>
        private static bool KitLookMatches(Simulation sim, UiLook look) {
            foreach (var (key, part) in KitLookParts) {
                if (!look.Parts.TryGetValue(key, out var label)) continue;
                var labels = KitAppearanceLabels(part);
                int idx = Array.FindIndex(labels, candidate => candidate.Equals(label, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0 && AppearanceValue(sim, part) != KitAppearanceOptions(part)[idx]) return false;
            }
            return true;
        }
        private static void KitApplyRandomLook(Simulation sim) {
            var random = Random.Shared;
            foreach (var (_, part) in KitLookParts) {
                var options = KitAppearanceOptions(part);
                bool optionalHead = part is AppearancePart.Hair or AppearancePart.Hat or AppearancePart.Glasses or AppearancePart.Cape;
                // Hair, hat, glasses and cape first take option 0 with a 50% chance, then
                // otherwise pick uniformly including 0; with 8 hat options that gives option 0 a
                // chance of 0.5 + 0.5/8 = 0.5625.
                int index = optionalHead && random.NextDouble() < 0.5 ? 0 : random.Next(options.Length);
                SetAppearanceValue(sim, part, options[index]);
            }
            sim.CharacterEditorDirty = sim.SettingsDirty = true;
        }
        private static void KitLooksPanel(Graphics g, Simulation sim, int w, int y) {
            PanelText(g, "Kies een look", 30, y, w - 60, 21, true, false, 0, false); y += 36;
            PanelText(g, "Een hele outfit in één tik. Daarna kun je alles nog los aanpassen.", 30, y, w - 60, 15, false, true, 30, false); y += 36;
            // Three columns share the width minus 28 px margins and 8 px gaps; for w = 600 each is
            // (600 - 56 - 16) / 3 = 176 px.
            const int columns = 3; int cw = (w - 56 - (columns - 1) * 8) / columns;
            // Rounded-up division, so 7 looks need 3 rows; the random button is placed below the
            // last row.
            int rows = (Kit.Looks.Count + columns - 1) / columns;
            for (int i = 0; i < Kit.Looks.Count; i++) {
                var look = Kit.Looks[i];
                // A look's button is shown selected while the player matches it; look is declared
                // inside the loop, so each click handler applies its own look.
                DrawButton(g, 28 + (i % columns) * (cw + 8), y + i / columns * 58, cw, 50, look.Name, KitLookMatches(sim, look), (s, st) => KitApplyLook(s, st, look.Id), 16);
            }
            DrawButton(g, 28, y + rows * 58 + 6, w - 56, 52, "🎲  Verras me", false, (s, _) => KitApplyRandomLook(s), 17);
        }
        /// <summary>
        /// The set must be kept equal to the command cases in KitRun; every command in
        /// UiIds.Commands missing from it is returned, sorted ordinally for a stable listing.
        /// Sub-names under "action" are not checked here.
        /// </summary>
        internal static IEnumerable<string> KitUnhandledCommands() {
            var handled = new HashSet<string>(StringComparer.Ordinal) {
                "menu.resume", "menu.open", "settings.page", "pause.page", "settings.open", "screen.adventure",
                "screen.figures", "screen.games", "screen.goals", "screen.districts", "screen.lan",
                "screen.recipes", "screen.album", "screen.buildbook", "screen.help", "screen.character",
                "screen.vehicles", "screen.updates", "world.save", "world.load", "world.backups", "world.new", "world.switch",
                "world.cards", "world.restart", "world.home", "screen.bestiary", "quality.window", "screen.clean",
                "camera.toggle", "game.quit", "look.apply", "look.random", "action", "quality.max",
                "quality.previous", "hud.profile", "players.set", "emote", "christmas.toggle"
            };
            return UiIds.Commands.Where(command => !handled.Contains(command)).OrderBy(command => command, StringComparer.Ordinal);
        }
        internal static void KitUpdateHud(WorldRenderer rend, Simulation sim, Settings st) {
            UiKitData kit = Kit;
            UiTheme theme = KitTheme(st);
            UiLayoutContext context = KitContext(sim, st);
            rend.CleanScreen = st.CleanScreen;
            // Crowd is clamped to 1..5 and picks a share: 3 gives 0.6, and 0 is clamped to 1 and
            // gives 0.2.
            NativeCityLife.CrowdShare = new[] { 0.2f, 0.4f, 0.6f, 0.8f, 1f }[Math.Clamp(st.Crowd, 1, 5) - 1];
            // The bar is repainted only when one of these values changes, including the kit's hash
            // code, or when no layout exists yet.
            string barKey = $"{st.UiTheme}|{st.CleanScreen}|{st.QualityWindowShown}|{sim.PointerMode}|{sim.HighContrastUi}|{kit.GetHashCode()}";
            if (barKey != _kitBarKey || _kitBarLayout == null) {
                _kitBarKey = barKey;
                // The final argument is true in pointer mode or whenever clean screen is off.
                _kitBarLayout = UiLayout.TopBar(kit, theme, context, st.CleanScreen, sim.PointerMode || !st.CleanScreen);
                // KitPaint receives _kitBarButtons, the same list KitHudClick searches for bar
                // clicks.
                byte[] barPixels = KitPaint(_kitBarLayout, theme, sim, st, _kitBarButtons, false, "", null);
                if (st.CleanScreen) {
                    float opacity = Math.Clamp(kit.Hud.CleanScreenButtonOpacityPercent, 10, 100) / 100f;
                    // Pixels are read as four bytes with alpha at offset 3; alpha is scaled by the
                    // percentage clamped to 10..100, so at 40% a full 255 becomes 102.
                    for (int i = 3; i < barPixels.Length; i += 4) barPixels[i] = (byte)(barPixels[i] * opacity);
                }
                rend.SetMenuButtonImage(barPixels, _kitBarLayout.Width, _kitBarLayout.Height);
                // The bar's logical size is stored statically on WorldRenderer, shared by all
                // renderers.
                WorldRenderer.HudBarLogicalSize = (_kitBarLayout.Width, _kitBarLayout.Height);
            }
            // The quality window shows only when enabled, outside clean screen and with no screen
            // open.
            bool qualityVisible = st.QualityWindowShown && !st.CleanScreen && UiRouter.Active(sim) == ScreenId.None;
            rend.QualityWindowVisible = qualityVisible;
            // Clearing the key forces a repaint the next time the window becomes visible.
            if (!qualityVisible) { _kitQualityKey = ""; return; }
            UiLayoutResult qualityLayout = UiLayout.QualityWindow(kit, theme, context);
            // The key adds each box's pressed state as a 0/1 string and whether an undo snapshot
            // exists, so toggles and the previous-quality button repaint the image.
            string qualityKey = $"{st.UiTheme}|{sim.HighContrastUi}|{kit.GetHashCode()}|{string.Concat(qualityLayout.Boxes.Select(b => b.Pressed ? '1' : '0'))}{_kitPreviousQuality.HasValue}";
            if (qualityKey == _kitQualityKey && _kitQualityLayout != null) return;
            _kitQualityKey = qualityKey;
            _kitQualityLayout = qualityLayout;
            byte[] qualityPixels = KitPaint(qualityLayout, theme, sim, st, _kitQualityButtons, true, "", null);
            rend.SetQualityWindowImage(qualityPixels, qualityLayout.Width, qualityLayout.Height);
        }
        /// <summary>Routes a click at an NDC point to the kit layout drawn in rect (<see cref="HandleKitLayoutClick"/>).</summary>
        private static bool KitClickFirst(ValteTor.Ui.UiLayoutResult layout, (float L, float T, float R, float B) rect, List<UiButton> buttons,
            float ndcX, float ndcY, Simulation sim, Settings st)
        {
            // The click data travels in a struct passed by reference to the shared layout click
            // handler.
            var scope = new KitClickScope { ndcX = ndcX, ndcY = ndcY, sim = sim, st = st };
            return HandleKitLayoutClick(layout, rect, buttons, ref scope);
        }
        internal static bool KitHudClick(WorldRenderer rend, Simulation sim, Settings st, float ndcX, float ndcY) {
            // The top bar is tested first; the quality window is tried only when visible, and the
            // first hit ends the search.
            if (KitClickFirst(_kitBarLayout, sim.HudMenuRectNdc, _kitBarButtons, ndcX, ndcY, sim, st)) return true;
            return rend.QualityWindowVisible && KitClickFirst(_kitQualityLayout, rend.QualityWindowRectNdc, _kitQualityButtons, ndcX, ndcY, sim, st);
        }
        /// <summary>
        /// The theme stores colours as an ARGB uint, cast to int for Color.FromArgb.
        /// </summary>
        private static Color KitColour(UiTheme theme, string name) => Color.FromArgb((int)theme.Colour(name));
        private static Color KitWithAlpha(Color colour, int alpha) => Color.FromArgb(Math.Clamp(alpha, 0, 255), colour);
        /// <summary>
        /// ColorTranslator.FromHtml throws on malformed text, and any failure yields gray.
        /// </summary>
        private static Color KitAccentOf(string hex) { try { return ColorTranslator.FromHtml(hex); } catch { return Color.Gray; } }
        private static string KitIcon(UiBox box) => box.Icon;
    }
}
