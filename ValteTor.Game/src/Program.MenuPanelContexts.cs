/*
 * Holds the small objects that menu drawing, click handling and test audits capture in place of
 * long lambdas. Help cards, LAN panels and settings rows are laid out in fixed pixel grids, and
 * each drawn control gets a `UiButton` or delegate that writes a chosen index into the
 * `Simulation` and raises a dirty flag so the panel is rebuilt. The audit contexts open a screen,
 * paint it so its button list exists, click a button by its exact label and print an OK/FAIL line
 * while counting checks and failures. `LookHarness.Shoot` places a flying camera, loads and
 * settles the world, renders offscreen and saves a PNG, with optional culling comparison, frame
 * timing and church-light measurements switched on by environment variables. `Median` supports
 * those timing reports.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Security.Authentication;
using System.Windows.Forms;
using NAudio.Wave;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

internal static partial class Program
{
    private sealed partial class HelpCardContext
    {
        public Graphics g;
        public Simulation simulation;
        public int page;
        public int columnWidth;
        public int rowHeight;
        /// <summary>
        /// Running slot counter shared by every `DrawCard` call on one page: even slots go in the
        /// left column, odd slots in the right, two slots per row.
        /// </summary>
        public int cardIndex;

        internal void DrawCard(string key, string title, string hint, Action<Simulation, Settings> action = null, int shortcut = 0)
        {
            // Example: `cardIndex` 3 and `columnWidth` 400 give x = 32 + 1 * 412 = 444 and y = 278
            // + 1 * `rowHeight`, which is the right column of the second row.
            int x = 32 + cardIndex % 2 * (columnWidth + 12);
            int y = 278 + cardIndex / 2 * rowHeight;
            int current = cardIndex;
            // The counter advances before drawing, so the next card gets the next slot even if
            // this one has no action.
            cardIndex = current + 1;
            // The card is 12 px shorter than its row, which leaves a gap between rows.
            int height = rowHeight - 12;
            // When the shortcut is held by another local player's controls, the badge reads "Klik"
            // instead of the key. This needs a simulation and a non-zero shortcut.
            string keyText = ((simulation != null && shortcut != 0 && SplitControls.IsKeyReservedForOtherPlayer(shortcut, simulation.LocalPlayers)) ? "Klik" : key);
            // Cards with an action get an accent border, and info-only cards get a muted one.
            HudPanel(g, x, y, columnWidth, height, (action != null) ? HudAccent : HudMuted);
            using Font keyFont = new Font("Consolas", 15f, FontStyle.Bold);
            using Font titleFont = new Font(EmojiFontFamily, 18f, FontStyle.Bold);
            using Font hintFont = new Font(EmojiFontFamily, (page == 0) ? 15f : 14.5f);
            using SolidBrush textBrush = new SolidBrush(HudText);
            using SolidBrush mutedBrush = new SolidBrush(HudMuted);
            using SolidBrush accentBrush = new SolidBrush(HudAccent);
            // Badge width is the measured key text plus 16 px, clamped to 70–150. A 30 px label
            // gives 46, which is raised to 70.
            int keyWidth = Math.Clamp((int)g.MeasureString(keyText, keyFont).Width + 16, 70, 150);
            FillRoundedRect(g, Color.FromArgb(235, 13, 18, 30), x + 12, y + 10, keyWidth, 32, 8);
            using StringFormat keyFormat = new StringFormat
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center
            };
            g.DrawString(keyText, keyFont, accentBrush, new RectangleF(x + 12, y + 10, keyWidth, 32f), keyFormat);
            using StringFormat titleFormat = new StringFormat
            {
                FormatFlags = StringFormatFlags.NoWrap,
                Trimming = StringTrimming.EllipsisCharacter
            };
            // The title starts 10 px right of the badge (x + 12 + `keyWidth` + 10). It stays on
            // one line and ends in an ellipsis when too long.
            g.DrawString(title, titleFont, textBrush, new RectangleF(x + keyWidth + 22, y + 10, columnWidth - keyWidth - 36, 34f), titleFormat);
            using StringFormat hintFormat = new StringFormat
            {
                Trimming = StringTrimming.EllipsisWord,
                FormatFlags = ((page == 0) ? 0 : StringFormatFlags.NoWrap)
            };
            // On page 0 hints wrap inside the card. On other pages they stay on one line and are
            // trimmed at a word with an ellipsis.
            g.DrawString(hint, hintFont, mutedBrush, new RectangleF(x + 14, y + 47, columnWidth - 28, height - 46), hintFormat);
            if (action != null)
            {
                // The button covers the whole card, so a click anywhere on it runs the action.
                // Only cards with an action become buttons.
                _helpButtons.Add(new UiButton
                {
                    Rect = new Rectangle(x, y, columnWidth, height),
                    Label = title,
                    LabelFontPt = 18f,
                    OnClick = action
                });
            }
        }
    }

    private sealed class HelpPageTarget
    {
        public int target;

        /// <summary>
        /// Shows the captured help page and marks the help view dirty so it is rebuilt.
        /// </summary>
        internal void Select(Simulation s, Settings a)
        {
            s.HelpPage = target;
            s.HelpDirty = true;
        }
    }

    private sealed class HelpSectionTarget
    {
        public int target;
        public HelpCardContext card;

        internal void Select(Simulation s, Settings a)
        {
            // Uses the page of the card that was drawn, so the section is set on the page where
            // the card appeared.
            SetHelpSection(s, card.page, target);
        }
    }

    private sealed class LanPanelContext
    {
        public int w;
        public Graphics g;
        public bool connected;

        internal void DrawActivityCards(int y, int height)
        {
            // Two columns with 32 px outer margins and a 12 px gap (32 + 12 + 32 = 76). With `w` =
            // 1000 each card is 462 wide, and the second starts at 506.
            int columnWidth = (w - 76) / 2;
            ActivityCard(g, 32, y, columnWidth, height, "Ik open mijn wereld", "Doe dit op de pc waar jullie willen bouwen en spelen.", "De andere pc kiest: Ik kom erbij", accent: false, first: false, delegate (Simulation s, Settings _)
            {
                s.RequestLanHost();
            });
            ActivityCard(g, 44 + columnWidth, y, columnWidth, height, "Ik kom erbij", "Zoek de wereld van de andere pc op dit netwerk.", "De eerste pc moet zijn wereld al geopend hebben", accent: false, first: false, delegate (Simulation s, Settings _)
            {
                s.RequestLanDiscoverHost();
            });
        }

        internal void DrawActionButtons(int y)
        {
            // Three columns: two outer 32 px margins and two 12 px gaps make 88. With `w` = 1000
            // each button is 304 wide.
            int columnWidth = (w - 88) / 3;
            DrawButton(g, 32, y, columnWidth, 60, "Joincode kopiëren", selected: false, delegate (Simulation s, Settings _)
            {
                s.RequestLanCopyJoinCode();
            }, 18f);
            DrawButton(g, 44 + columnWidth, y, columnWidth, 60, "Mijn naam wijzigen", selected: false, delegate (Simulation s, Settings _)
            {
                s.RequestLanNamePrompt();
            }, 18f);
            DrawButton(g, 56 + 2 * columnWidth, y, columnWidth, 60, "Verbinding & hulp", selected: false, delegate (Simulation s, Settings _)
            {
                SetLanTab(s, 1);
            }, 18f);
        }

        internal void ToggleConnection(Simulation s, Settings a)
        {
            // `connected` is the state captured when the panel was drawn, so the click acts on
            // what the button showed at that time.
            if (connected)
            {
                s.RequestLanDisconnect();
            }
            else
            {
                s.RequestLanJoinLocal();
            }
        }
    }

    private sealed class ResumeAuditContext
    {
        public Simulation sim;
        public Settings settings;
        public int checkedActions;
        public int failures;
        public int flyBefore;
        public int seed;

        internal void Check(string name, Action open, Action paint, string label, Func<Simulation, bool> actionApplied = null)
        {
            // `AuditAllesDicht` runs first. Pointer mode and visibility are then forced on, so a
            // pass proves the clicked button turned them off again.
            AuditAllesDicht(sim);
            sim.PointerMode = sim.PointerVisible = true;
            open();
            // Painting builds the screen, and the button list is read straight after it, so open
            // must come before paint.
            paint();
            // Takes the first button whose label matches exactly. The result is null when no
            // screen is active or no label matches.
            UiButton match = (PickActiveScreenButtons(sim, out var buttons, out var _, out var _) ? buttons.FirstOrDefault((UiButton button) => button.Label == label) : null);
            if (match != null)
            {
                UiRouter.InvokeButton(sim, settings, match);
            }
            // Passes only if a button was found and, after the click, no screen is active, the
            // pointer is hidden and released, no free mouse is required, and the optional
            // predicate holds.
            bool ok = match != null && UiRouter.Active(sim) == ScreenId.None && !sim.PointerMode && !sim.PointerVisible && !RequiresFreeMouse(sim) && (actionApplied == null || actionApplied(sim));
            // Every check is counted, and a failed one is also counted in `failures`.
            checkedActions++;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine("explicitResume " + name + ": status=" + (ok ? "OK" : "FAIL"));
        }

        internal void OpenHelp()
        {
            sim.HelpOpen = true;
        }

        internal void PaintHelp()
        {
            BuildHelpImage(0, HelpWidth, HelpHeight(0), out _, out _, sim);
        }

        internal void OpenHelpSection()
        {
            sim.HelpOpen = true;
            // Opens section 0 on help page 1, which matches the page that `PaintHelpSection`
            // builds.
            SetHelpSection(sim, 1, 0);
        }

        internal void PaintHelpSection()
        {
            BuildHelpImage(1, HelpWidth, HelpHeight(1), out _, out _, sim);
        }

        internal bool FlyApplied(Simulation s)
        {
            // Expects exactly one fly action more than `flyBefore`, so `flyBefore` must be
            // recorded before the check runs.
            return s.ActionFly == flyBefore + 1;
        }

        internal void OpenPause()
        {
            sim.PauseOpen = true;
            sim.PausePage = 0;
        }

        internal void PaintPause()
        {
            BuildPauseImage(sim, PauseWidth, PauseHeight(sim), out _, out _);
        }

        internal void OpenGames()
        {
            sim.GamesOpen = true;
        }

        internal void PaintGames()
        {
            BuildGamesImage(sim, 1000, GamesHeight(), out _, out _);
        }

        internal void OpenSettingsActions()
        {
            sim.SettingsOpen = true;
            // Selects settings page 2 and sets its actions section to 0, the same field that
            // `SettingsSectionTarget` keeps for page 2.
            sim.SettingsPage = 2;
            sim.SettingsActionsSection = 0;
        }

        internal void PaintSettings()
        {
            BuildSettingsImage(sim, seed, settings, SettingsWidth, SettingsHeight(sim), out _, out _);
        }

        internal bool FlyAppliedFromSettings(Simulation s)
        {
            return s.ActionFly == flyBefore + 1;
        }

        internal void OpenBlockBook()
        {
            // The block book filter is set to 5 before the book is opened.
            sim.SetBlockBookFilter(5);
            sim.BlockBookOpen = true;
        }

        internal void PaintBlockBook()
        {
            BuildBlockBookImage(sim, 1100, BlockBookHeight(), out _, out _);
        }

        internal void OpenRecipes()
        {
            sim.RecipesOpen = true;
        }

        internal void PaintRecipes()
        {
            BuildRecipesImage(sim, 1100, RecipesHeight(), out _, out _);
            // Clicks the recipe-hint button from `_infoButtons` if one was built, then paints
            // again so the checked button list reflects the screen with the hint shown.
            UiButton hintButton = _infoButtons.FirstOrDefault((UiButton button) => button.Label == "Toon recept-hint");
            if (hintButton != null)
            {
                UiRouter.InvokeButton(sim, settings, hintButton);
            }
            BuildRecipesImage(sim, 1100, RecipesHeight(), out _, out _);
        }

        internal void OpenWelcome()
        {
            sim.WelcomeOpen = true;
        }

        internal void PaintWelcome()
        {
            BuildWelcomeImage(0, 1000, WelcomeHeight(), out _, out _, sim);
        }
    }

    private sealed class QuestMenuAuditContext
    {
        public Simulation sim;
        public Simulation.Quest[] original;
        public int checks;
        public int failures;
        public Settings settings;

        internal bool QuestsUntouched()
        {
            if (sim.Quests.SequenceEqual(original))
            {
                // True only if the quest list still equals the saved copy in order and every quest
                // has `Progress` 3.
                return original.All((Simulation.Quest quest) => quest.Progress == 3);
            }
            return false;
        }

        internal void Report(string name, bool ok)
        {
            checks++;
            if (!ok)
            {
                failures++;
            }
            Console.WriteLine("questMenu " + name + ": status=" + (ok ? "OK" : "FAIL"));
        }

        internal bool Click(string label)
        {
            // Returns false when no screen is active or no button has the label, and true once the
            // button has been invoked.
            if (!PickActiveScreenButtons(sim, out var buttons, out var _, out var _))
            {
                return false;
            }
            UiButton match = buttons.FirstOrDefault((UiButton button) => button.Label == label);
            if (match == null)
            {
                return false;
            }
            UiRouter.InvokeButton(sim, settings, match);
            return true;
        }

        internal void PaintPause()
        {
            BuildPauseImage(sim, PauseWidth, PauseHeight(sim), out _, out _);
        }

        internal bool IsOriginal(Simulation.Quest quest)
        {
            // Matching uses the default equality of `Simulation.Quest`.
            return original.Contains(quest);
        }
    }

    private sealed class WelcomeNextContext
    {
        public bool last;

        internal void Next(Simulation s, Settings a)
        {
            // On the last welcome page the button closes the welcome screen and resumes play
            // instead of advancing.
            if (last)
            {
                UiRouter.ResumeGameplay(s);
                return;
            }
            // Advances one page, capped at 3. From page 3 the page stays 3 but is still marked
            // dirty.
            s.WelcomePage = Math.Min(3, s.WelcomePage + 1);
            s.WelcomeDirty = true;
        }
    }

    private sealed class WelcomePageTarget
    {
        public int target;

        internal void Select(Simulation s, Settings a)
        {
            s.WelcomePage = target;
            s.WelcomeDirty = true;
        }
    }

    private sealed class SettingsPanelContext
    {
        public int pageNow;
        public Graphics g;
        public int colW;
        public Simulation sim;
        public Settings settings;

        internal void Heading(string title, int x, int y, string hint = null)
        {
            PanelText(g, title, x, y, colW, 21f, heading: true);
            if (hint != null)
            {
                // The hint sits 42 px under the heading in a smaller, muted font.
                PanelText(g, hint, x, y + 42, colW, 17f, heading: false, muted: true);
            }
        }

        internal void SettingButton(int x, int y, string label, Action<Simulation, Settings> click, bool active = false)
        {
            // Wraps the click so every settings button marks the panel dirty after its own action
            // runs.
            PanelButton(g, x, y, colW, label, active, delegate (Simulation s, Settings st)
            {
                click(s, st);
                s.SettingsDirty = true;
            });
        }

        internal void ChoiceRow(int x, int y, string[] labels, Func<int, bool> selected, Action<Simulation, Settings, int> choose, int columns = 3)
        {
            // Splits the column into equal buttons with 10 px gaps. With `colW` 600 and 3 columns
            // each is (600 − 20) / 3 = 193 px.
            int width = (colW - (columns - 1) * 10) / columns;
            for (int i = 0; i < labels.Length; i++)
            {
                // Copies the index per loop pass so each delegate passes its own choice.
                int choice = i;
                // Rows are 74 px apart (64 px button plus 10 px gap). Rows of three or more
                // columns use 16 pt text, and others use 18 pt.
                DrawButton(g, x + i % columns * (width + 10), y + i / columns * 74, width, 64, labels[i], selected(i), delegate (Simulation s, Settings st)
                {
                    choose(s, st, choice);
                    s.SettingsDirty = true;
                }, (columns > 2) ? 16 : 18);
            }
        }

        internal bool IsSpeed(int i)
        {
            // Option i stands for speed i + 1. The tolerance allows for float error, so i = 1
            // matches a `SpeedMul` of 2.0.
            return Math.Abs(sim.Time.SpeedMul - (float)(i + 1)) < 0.05f;
        }

        internal bool IsSensitivity(int i)
        {
            return sim.SensitivitySel == i;
        }

        internal bool IsPlayerCount(int i)
        {
            // Option i stands for i + 1 local players.
            return sim.LocalPlayers == i + 1;
        }

        internal bool IsGraphicsPreset(int i)
        {
            return sim.GraphicsPresetSel == i;
        }

        internal bool IsRenderScalePct(int i)
        {
            // Options step by 25 % from 75: i = 0 is 75 and i = 2 is 125.
            return settings.RenderScalePct == 75 + i * 25;
        }

        internal bool IsViewDistance(int i)
        {
            return sim.ViewDistanceSel == i;
        }

        internal bool IsWindowResolution(int i)
        {
            return sim.WindowResolutionSel == i;
        }

        internal bool IsRenderScale(int i)
        {
            return sim.RenderScaleSel == i;
        }

        internal bool IsTextureQuality(int i)
        {
            return sim.TextureQualitySel == i;
        }
    }

    private sealed class SettingsPageTarget
    {
        public int page;

        internal void Select(Simulation s, Settings a)
        {
            s.SettingsPage = page;
            s.SettingsDirty = true;
        }
    }

    private sealed class HudWidgetToggle
    {
        public (string Label, bool Shown, Action<Simulation> Toggle) widget;

        internal void Toggle(Simulation s, Settings a)
        {
            // Leaving essentials mode first clears these five widgets, then the chosen widget's
            // own `Toggle` runs on that state.
            if (s.HudEssentialsMode)
            {
                s.HudQuestTrackerEnabled = s.HudMinimapEnabled = s.HudScoreBadgeEnabled = false;
                s.HudControlsHintEnabled = s.HudInventoryEnabled = false;
            }
            s.HudEssentialsMode = false;
            widget.Toggle(s);
            s.SettingsDirty = true;
        }
    }

    private sealed class EmoteAction
    {
        public Simulation.Emote emote;

        internal void Perform(Simulation s, Settings a)
        {
            // The emote runs and the menu closes straight back to play.
            s.DoEmote(emote);
            UiRouter.ResumeGameplay(s);
        }
    }

    private sealed class SettingsSectionTarget
    {
        public int target;
        public SettingsPanelContext panel;

        internal void Select(Simulation s, Settings a)
        {
            // The chosen section is stored per settings page in the simulation's panel state.
            PanelStates.GetOrCreateValue(s).SettingsSections[panel.pageNow] = target;
            if (panel.pageNow == 2)
            {
                // Page 2 also mirrors the section into `SettingsActionsSection`, which is the
                // field the resume audit sets directly.
                s.SettingsActionsSection = target;
            }
            s.SettingsDirty = true;
        }
    }

    private sealed class WorldChoices
    {
        public Weather.Kind[] kinds;
        public float[] times;
        public SettingsPanelContext panel;

        internal bool IsWeather(int i)
        {
            // `kinds` is indexed by the same position as the drawn labels, and an index past its
            // end throws.
            return panel.sim.Weather.State == kinds[i];
        }

        internal void SetWeather(Simulation s, Settings a, int i)
        {
            s.Weather.ForceState(kinds[i]);
        }

        internal void SetTime(Simulation s, Settings a, int i)
        {
            // The chosen value from `times` is written straight into `Time.Day`.
            s.Time.Day = times[i];
        }
    }

    private sealed class CameraChoices
    {
        public (int Tenths, string Label)[] shoulders;
        public (int Tenths, string Label)[] distances;
        public SettingsPanelContext panel;

        internal bool IsShoulder(int i)
        {
            return panel.settings.FootCameraShoulderTenths == shoulders[i].Tenths;
        }

        internal void SetShoulder(Simulation s, Settings st, int i)
        {
            FootCameraPreference.SetShoulder(st, s, shoulders[i].Tenths);
            // Each camera choice is saved to the default settings file at once, so it lasts beyond
            // the session.
            st.Save(Settings.DefaultPath);
        }

        internal bool IsDistance(int i)
        {
            return panel.settings.FootCameraDistanceTenths == distances[i].Tenths;
        }

        internal void SetDistance(Simulation s, Settings st, int i)
        {
            FootCameraPreference.SetDistance(st, s, distances[i].Tenths);
            st.Save(Settings.DefaultPath);
        }
    }

    private sealed class ActionsPager
    {
        public int pageCount;

        internal void Previous(Simulation s, Settings a)
        {
            PanelState state = PanelStates.GetOrCreateValue(s);
            // Wraps around: with `pageCount` 4, page 0 goes back to 3. `pageCount` must be
            // positive because it is the modulo divisor.
            state.ActionsPage = (state.ActionsPage - 1 + pageCount) % pageCount;
            s.SettingsDirty = true;
        }

        internal void Next(Simulation s, Settings a)
        {
            PanelState state = PanelStates.GetOrCreateValue(s);
            // Page 3 of 4 moves forward to 0.
            state.ActionsPage = (state.ActionsPage + 1) % pageCount;
            s.SettingsDirty = true;
        }
    }

    private sealed class ProfileChoices
    {
        public string[] profiles;

        internal void Apply(Simulation s, Settings st, int i)
        {
            // Applies the profile named at index i.
            ApplyPanelProfile(s, st, profiles[i]);
        }
    }

    /// <summary>The middle value of the samples (the mean of the two middle ones for an even count).</summary>
    private static double Median(List<double> values)
    {
        // An empty list gives NaN rather than throwing.
        if (values.Count == 0) return double.NaN;
        // Sorts a copy, so the caller's list keeps its order.
        var sorted = values.OrderBy(v => v).ToList();
        int middle = sorted.Count / 2;
        // Example: [5, 1, 3, 2] sorts to [1, 2, 3, 5], middle is 2, and the result is (2 + 3) / 2
        // = 2.5.
        return sorted.Count % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2.0;
    }

    private sealed partial class LookHarness
    {
        public string fireModel;
        public float townOrigin;
        public float townBase;
        public string only;
        public Simulation sim;
        public Settings settings;
        public WorldRenderer renderer;
        public OffscreenSurface surface;
        public int width;
        public int height;
        public string directory;
        public string interiorModel;

        internal bool IsFireBuilding(BrickRealTownPlan.Building x)
        {
            return x.Model == fireModel;
        }

        internal Vector3 ScenePoint(float scene, float x, float y, float z)
        {
            // The scene offset moves along X only. Y is measured from `townBase`, and Z from
            // `townOrigin`.
            return new Vector3(townOrigin + scene + x, townBase + y, townOrigin + z);
        }

        internal void Shoot(string name, Vector3 eye, Vector3 target)
        {
            // An empty `only` takes every shot. Otherwise the name must contain it, ignoring case.
            if (only.Length > 0 && !name.Contains(only, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // The player is spawned one eye height below `eye`, so the player's eye ends up at the
            // requested point.
            sim.Player.Spawn(eye - new Vector3(0f, sim.Player.EyeHeight, 0f));
            sim.Player.Flying = true;
            Vector3 direction = target - eye;
            Camera camera = Camera.Default;
            camera.Eye = eye;
            camera.Far = 124f;
            camera.FovY = settings.FovDeg * MathF.PI / 180f;
            // Yaw comes from the horizontal direction and pitch from rise over horizontal length.
            // Looking along (0, −1, 1) gives yaw 0 and pitch −π/4.
            camera.Yaw = MathF.Atan2(direction.X, direction.Z);
            float rise = direction.Y;
            Vector2 flat = new Vector2(direction.X, direction.Z);
            camera.Pitch = MathF.Atan2(rise, flat.Length());
            sim.Camera = camera;
            sim.Planetary.AdoptCompatibilityAction(1);
            sim.Planetary.SyncCompatibility(1);
            int radius = 128;
            // Loads a 256-block square around the eye before rendering. With eye X = 1000 it spans
            // X 872 to 1128.
            sim.World.EnsureArea((int)eye.X - radius, (int)eye.Z - radius, (int)eye.X + radius, (int)eye.Z + radius);
            renderer.PrepareWorldEdition(sim);
            renderer.SetCloudTimeForHarness(40f);
            renderer.PrewarmPlanetary(sim);
            // Runs 75 steps of 1/30 s (2.5 s) when the town has fires, otherwise 4, before the
            // image is taken.
            for (int i = 0; i < ((sim.World.RealTownFires.Count > 0) ? 75 : 4); i++)
            {
                sim.Update(default(FrameInput), 1f / 30f);
            }
            // Three passes are rendered, and only the surface left by the last one is saved.
            for (int j = 0; j < 3; j++)
            {
                renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
            }
            SaveRgbaAsPng(surface.Capture(), width, height, Path.Combine(directory, name + ".png"));
            if (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_PIXEL_PAIR") == "1")
            {
                // When enabled, renders the shot with planetary culling off and then on, saves
                // both, and compares them. The previous culling setting is restored afterwards.
                bool cullingBefore = renderer.PlanetarySpatialCulling;
                byte[][] frames = new byte[2][];
                for (int k = 0; k < 2; k++)
                {
                    renderer.PlanetarySpatialCulling = k == 1;
                    for (int l = 0; l < 2; l++)
                    {
                        renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
                    }
                    frames[k] = surface.Capture();
                    SaveRgbaAsPng(frames[k], width, height, Path.Combine(directory, name + ((k == 1) ? "-culling-on.png" : "-culling-off.png")));
                }
                long differingPixels = 0L;
                int maxDifference = 0;
                // Reads 4 bytes per pixel and compares only the first three, so alpha is ignored.
                // A pixel counts as differing if any of those channels differs.
                for (int m = 0; m < frames[0].Length; m += 4)
                {
                    int difference = 0;
                    for (int n = 0; n < 3; n++)
                    {
                        difference = Math.Max(difference, Math.Abs(frames[0][m + n] - frames[1][m + n]));
                    }
                    if (difference > 0)
                    {
                        differingPixels++;
                    }
                    maxDifference = Math.Max(maxDifference, difference);
                }
                File.WriteAllText(Path.Combine(directory, name + "-pixel-pair.json"), JsonSerializer.Serialize(new
                {
                    BridgeDawn = true,
                    HouseInterior = false,
                    Width = width,
                    Height = height,
                    DifferingPixels = differingPixels,
                    MaximumColorDifference = maxDifference
                }));
                // Restoring the culling flag and rendering once more leaves the surface and stats
                // matching the normal setting.
                renderer.PlanetarySpatialCulling = cullingBefore;
                renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
            }
            if (renderer.LastChurchQuads > 0)
            {
                Console.WriteLine($"{name}: church light {renderer.LastChurchPatches} patches, {renderer.LastChurchShafts} beams, {renderer.LastChurchQuads} quads in all, {renderer.LastChurchMilliseconds:0.00} ms CPU");
            }
            // A positive `FUNCRAFT_LOOK_FRAMES` times that many frames with the town, then with
            // `RealTownDrawDistance` set to −1 for the "without the town" figure.
            if (int.TryParse(Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_FRAMES"), out var frameCount) && frameCount > 0)
            {
                Stopwatch withTown = Stopwatch.StartNew();
                long packTicks = 0L;
                long figureTicks = 0L;
                for (int frame = 0; frame < frameCount; frame++)
                {
                    renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
                    surface.Capture();
                    packTicks += renderer.LastRealTownPackTicks;
                    figureTicks += renderer.LastRealTownFigureTicks;
                }
                withTown.Stop();
                double ticksPerMs = (double)Stopwatch.Frequency / 1000.0;
                float drawDistanceBefore = renderer.RealTownDrawDistance;
                renderer.RealTownDrawDistance = -1f;
                Stopwatch withoutTown = Stopwatch.StartNew();
                for (int frame = 0; frame < frameCount; frame++)
                {
                    renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
                    surface.Capture();
                }
                withoutTown.Stop();
                renderer.RealTownDrawDistance = drawDistanceBefore;
                // One more render with the draw distance restored, so the church and town stats
                // read below come from a normal frame.
                renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
                if (renderer.LastChurchQuads > 0)
                {
                    List<double> wallWith = new List<double>();
                    List<double> wallWithout = new List<double>();
                    List<double> cpuWith = new List<double>();
                    List<double> cpuWithout = new List<double>();
                    double ownCpu = 0.0;
                    int rounds = 16;
                    // The frames are split into 16 rounds of at least one frame. With 100 frames
                    // that is 6 per round, 96 in all.
                    int framesPerRound = Math.Max(1, frameCount / rounds);
                    Process process = Process.GetCurrentProcess();
                    for (int round = 0; round < rounds; round++)
                    {
                        // Even rounds draw the church light and odd rounds turn it off.
                        // Interleaving spreads slow drift across both sets.
                        bool lightOn = round % 2 == 0;
                        WorldRenderer.ChurchLightOff = !lightOn;
                        process.Refresh();
                        TimeSpan cpuBefore = process.TotalProcessorTime;
                        Stopwatch roundWatch = Stopwatch.StartNew();
                        for (int frame = 0; frame < framesPerRound; frame++)
                        {
                            renderer.RenderPass(surface, sim, hud: false, 0, 0, width, height, clearTarget: true, isPrimaryViewport: true);
                            surface.Capture();
                            if (lightOn)
                            {
                                ownCpu += renderer.LastChurchMilliseconds;
                            }
                        }
                        process.Refresh();
                        // Wall time and process CPU time are each divided per frame for the round.
                        // Medians over the rounds limit the effect of single slow rounds.
                        double wall = roundWatch.Elapsed.TotalMilliseconds / (double)framesPerRound;
                        double cpu = (process.TotalProcessorTime - cpuBefore).TotalMilliseconds / (double)framesPerRound;
                        (lightOn ? wallWith : wallWithout).Add(wall);
                        (lightOn ? cpuWith : cpuWithout).Add(cpu);
                    }
                    // Resets the static switch so later shots draw the church light again.
                    WorldRenderer.ChurchLightOff = false;
                    // The light's own CPU time is averaged over the light-on frames only, which is
                    // 8 × 6 = 48 frames with 100 requested.
                    Console.WriteLine($"{name} church light: wall {Median(wallWith):0.0} ms with, {Median(wallWithout):0.0} ms without ({Median(wallWith) - Median(wallWithout):+0.0;-0.0}); process CPU {Median(cpuWith):0.0} ms with, {Median(cpuWithout):0.0} without ({Median(cpuWith) - Median(cpuWithout):+0.0;-0.0}); its own CPU {ownCpu / (double)(rounds / 2 * framesPerRound):0.000} ms; {renderer.LastChurchQuads} quads");
                }
                // Stopwatch ticks become milliseconds through `ticksPerMs` before being divided by
                // the frame count.
                Console.WriteLine($"{name} frame {withTown.Elapsed.TotalMilliseconds / (double)frameCount:0.0} ms, without the town {withoutTown.Elapsed.TotalMilliseconds / (double)frameCount:0.0} ms (town levels+pack {(double)packTicks / ticksPerMs / (double)frameCount:0.000} ms, figures {(double)figureTicks / ticksPerMs / (double)frameCount:0.000} ms)");
            }
            if (Environment.GetEnvironmentVariable("FUNCRAFT_LOOK_TOWN_STATS") == "1")
            {
                Console.WriteLine(renderer.RealTownViewStats());
            }
            // This summary line is printed for every shot that passed the name filter.
            Console.WriteLine(name + " pending=" + renderer.LastPlanetaryPendingChunks + " glows=" + renderer.LastLampGlows + " town draws=" + renderer.LastRealTownDrawCalls + " instances=" + renderer.LastRealTownInstances + " triangles=" + renderer.LastRealTownTriangles + " (bodies " + renderer.LastRealTownBodyTriangles + " studs " + renderer.LastRealTownStudTriangles + " shells " + renderer.LastRealTownShellTriangles + " figures " + renderer.LastRealTownFigureTriangles + ") all draws=" + renderer.LastDrawCalls + " parts world: triangles=" + renderer.LastPlanetaryTriangles + " far part instances=" + renderer.LastPlanetaryPartInstances);
        }

        internal bool IsInteriorBuilding(BrickRealTownPlan.Building b)
        {
            return b.Model == interiorModel;
        }
    }
}
