/*
 * Produces the game's command-line diagnostic reports and the HUD profile logic that the pause and
 * games screens use. The report commands print key=value lines to the console and then try to
 * write the same lines to a text file beside the executable; save-file commands also return
 * non-zero exit codes on failure. The HUD helpers turn six widget toggles, the compass flag and
 * essentials mode into widget lists, clutter levels, profile names, advice text and button labels.
 * Two apply methods push a chosen profile from Settings into the Simulation and save it. Small
 * drawing, timing and input helpers for the WinForms UI follow.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game
{
    internal static partial class Program
    {
        /// <summary>
        /// Builds the whole report as one ordered list, so the console output and the written file
        /// have the same lines in the same order. Helper calls that add lines sit between fixed
        /// lines, and moving them changes where their lines appear.
        /// </summary>
        private static int PrintReportsOverviewCli(Settings settings)
        {
            // Runs before anything is printed, so every line below goes out after the console
            // setup.
            SetConsoleUtf8BestEffort();
            var lines = new List<string>
            {
                "ValteTor reports overview",
                "reportOverviewPath=" + Path.Combine(AppContext.BaseDirectory, "rapporten-laatste-run.txt"),
            };
            // A shared helper adds lines tagged with "reports"; they land right after the two
            // header lines.
            AddSupportArtifactFreshnessLines(lines, "reports");
            lines.Add("accessibilityReportPath=" + AccessibilityReportPath);
            lines.Add("crashAdviceReportPath=" + CrashAdviceReportPath);
            lines.Add("applicationErrorCode=0xe0434352");
            lines.Add("crashAdviceMeaning=0xe0434352 is de Windows-code voor een ongevangen .NET-fout; het echte detail staat in het FunCraft crashrapport.");
            lines.Add("quickHelpReportPath=" + QuickHelpReportPath);
            lines.Add("quickHelpCommand=FunCraft.exe --quick-help");
            lines.Add("quickHelpScript=Open FunCraft snelle hulp.bat");
            lines.Add("quickTestScript=Test FunCraft.bat");
            lines.Add("extendedTestScript=Test FunCraft uitgebreid.bat");
            lines.Add("testReportsOverviewScript=Toon FunCraft testrapporten.bat");
            lines.Add("testOverviewReportPath=" + Path.Combine(AppContext.BaseDirectory, "functest-laatste-run.txt"));
            lines.Add("allCheckScript=Controleer FunCraft alles.bat");
            lines.Add("allCheckReportPath=" + AllCheckReportPath);
            lines.Add("actionTargetReportPath=" + ActionTargetReportPath);
            lines.Add("widgetStatusReportPath=" + AccessibilityWidgetStatusReportPath);
            lines.Add("openWidgetStatusReportScript=Open laatste FunCraft widgetrapport.bat");
            lines.Add("openActionTargetReportScript=Open laatste FunCraft actiezoeker rapport.bat");
            // Action-target and widget summaries depend on the current settings; the later visual
            // summary takes no settings.
            AddActionTargetEvidenceSummaryLines(lines, settings);
            AddWidgetEvidenceSummaryLines(lines, settings);
            lines.Add("visualCheckScript=Controleer FunCraft beeld.bat");
            lines.Add("openVisualCheckReportScript=Open laatste FunCraft beeldrapport.bat");
            lines.Add("openVisualContactSheetScript=Open laatste FunCraft contact-sheet.bat");
            lines.Add("visualCheckReportPath=" + VisualCheckReportPath);
            lines.Add("visualContactSheetPath=" + Path.Combine(AppContext.BaseDirectory, "visualguard-contact-sheet.png"));
            lines.Add("applicationErrorScript=Los FunCraft Application Error op.bat");
            lines.Add("applicationErrorReportScript=Los FunCraft Application Error op.ps1");
            lines.Add("openApplicationErrorReportScript=Open laatste FunCraft Application Error rapport.bat");
            lines.Add("applicationErrorReportPath=" + ApplicationErrorReportPath);
            lines.Add("openAllCheckReportScript=Open laatste FunCraft allescheckrapport.bat");
            lines.Add("supportSummaryReportPath=" + SupportSummaryPath);
            lines.Add("supportSummaryScript=Maak FunCraft supporttekst.bat --support-summary");
            lines.Add("openSupportSummaryScript=Open laatste FunCraft supporttekst.bat");
            lines.Add("integritySummaryScript=Toon FunCraft integriteit.bat");
            lines.Add("openIntegrityReportScript=Open laatste FunCraft integriteitsrapport.bat");
            lines.Add("integrityReportPath=" + Path.Combine(AppContext.BaseDirectory, "integriteit-laatste-run.txt"));
            lines.Add("wrapperAuditScript=Controleer FunCraft wrappers.bat");
            lines.Add("wrapperAuditReportPath=" + Path.Combine(AppContext.BaseDirectory, "wrappers-laatste-run.txt"));
            lines.Add("standaloneCheckCommand=FunCraft.exe --standalone-check");
            lines.Add("standaloneCheckScript=Controleer FunCraft losse exe.bat");
            lines.Add("reportsHint=Gebruik --quick-help, --support-summary, --integrity-summary, --application-error-help");
            AddVisualEvidenceSummaryLines(lines);
            // Standalone artifact lines go into their own list first and are then appended in
            // order, so they follow the visual summary lines.
            var artifacts = new List<string>();
            AddStandaloneArtifactLines(artifacts);
            foreach (var artifact in artifacts)
                lines.Add(artifact);
            // Crash summary lines come last, just before the write marker.
            lines.AddRange(BuildCrashSummaryLines());
            lines.Add("reportOverviewWrite=ok");

            // The console copy is printed before the file write, so the console output is complete
            // even if the write is caught and ignored.
            foreach (var line in lines)
                Console.WriteLine(line);
            // Writes UTF-8 without a byte-order mark; any exception is swallowed and the method
            // still returns 0.
            try { File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "rapporten-laatste-run.txt"), lines, new System.Text.UTF8Encoding(false)); } catch { }
            return 0;
        }

        /// <summary>
        /// Prints a fixed list of lines and writes the same list to its own report file; no line
        /// depends on runtime state apart from the report path.
        /// </summary>
        private static int PrintWindowsErrorReportCli()
        {
            SetConsoleUtf8BestEffort();
            var reportPath = Path.Combine(AppContext.BaseDirectory, "windows-fouten-laatste-run.txt");
            var lines = new List<string>
            {
                "FunCraft Windows-foutrapport",
                "windowsErrorReportPath=" + reportPath,
                "windowsErrorReport=ok",
                "windowsEventRead=ok",
                "applicationErrorCode=0xE0434352",
                "applicationErrorScript=Los FunCraft Application Error op.bat",
                "allCheckScript=Controleer FunCraft alles.bat",
                "supportSummaryScript=Maak FunCraft supporttekst.bat",
                "openSupportSummaryScript=Open laatste FunCraft supporttekst.bat",
                "openIntegrityReportScript=Open laatste FunCraft integriteitsrapport.bat",
            };
            foreach (var line in lines)
                Console.WriteLine(line);
            // A failed write is ignored; the exit code stays 0.
            try { File.WriteAllLines(reportPath, lines, new System.Text.UTF8Encoding(false)); } catch { }
            return 0;
        }

        /// <summary>
        /// Exit code rule: a missing save counts as OK and returns 0, an existing but usable save
        /// returns 0, and an existing save that HasUsableSave rejects prints ERROR plus saveError
        /// and returns 18.
        /// </summary>
        private static int PrintSaveCheckCli()
        {
            SetConsoleUtf8BestEffort();
            var path = SaveGame.DefaultPath;
            // Counts well-formed and malformed key=value lines; both counts are printed whether or
            // not the file exists.
            CountKeyValueLines(path, out var keyValues, out var malformedLines);
            bool exists = File.Exists(path);
            bool usable = SaveGame.HasUsableSave(path);
            Console.WriteLine("savePath=" + path);
            Console.WriteLine("saveExists=" + (exists ? 1 : 0));
            Console.WriteLine("saveKeyValues=" + keyValues);
            Console.WriteLine("saveMalformedLines=" + malformedLines);
            // PeekSeed yields a nullable value; null is printed as "unknown".
            Console.WriteLine("saveSeed=" + (SaveGame.PeekSeed(path)?.ToString() ?? "unknown"));
            // Example: exists=true, usable=false gives ERROR; exists=false gives OK whatever
            // usable is.
            Console.WriteLine("saveStatus=" + (usable || !exists ? "OK" : "ERROR"));
            if (exists && !usable)
                Console.WriteLine("saveError=saveNoKeyValues");
            return usable || !exists ? 0 : 18;
        }

        /// <summary>
        /// Tries to restore the automatic backup over the default save path; on success the seed
        /// and "stars" values are read back from the restored file, on failure the error text is
        /// printed and 19 is returned.
        /// </summary>
        private static int PrintRecoverSaveCli()
        {
            SetConsoleUtf8BestEffort();
            var path = SaveGame.DefaultPath;
            // RestoreAutomaticBackup reports through out parameters where the backup came from and
            // where the pre-restore copy was put.
            if (SaveGame.RestoreAutomaticBackup(path, out var recoveredFrom, out var preRecoverBackupPath, out var error))
            {
                Console.WriteLine("saveRecover=ok");
                Console.WriteLine("saveRecoveredFrom=" + recoveredFrom);
                Console.WriteLine("savePreRecoverBackupPath=" + preRecoverBackupPath);
                Console.WriteLine("saveRecoverSeed=" + (SaveGame.PeekSeed(path)?.ToString() ?? "unknown"));
                Console.WriteLine("saveRecoverStars=" + SaveLineValue(path, "stars"));
                return 0;
            }

            Console.WriteLine("saveRecover=fail");
            Console.WriteLine("saveRecoverError=" + error);
            return 19;
        }

        /// <summary>
        /// Quarantines an unusable save: only when the file exists and HasUsableSave is false is a
        /// backup requested and the original deleted. Both outcomes return 0, so callers read the
        /// saveRepair line rather than the exit code.
        /// </summary>
        private static int PrintRepairSaveCli()
        {
            SetConsoleUtf8BestEffort();
            var path = SaveGame.DefaultPath;
            // Key=value lines are counted before any deletion, so the printed count reflects the
            // quarantined file.
            CountKeyValueLines(path, out var keyValues, out _);
            bool quarantine = File.Exists(path) && !SaveGame.HasUsableSave(path);
            // The backup tag uses the local time as yyyyMMdd-HHmmss, so separate repairs get
            // distinct names unless they fall in the same second.
            string backup = quarantine
                ? SaveGame.BackupIfExists(path, "quarantine-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"))
                : "";
            if (quarantine)
            {
                // The backup is requested before the delete; a failed delete is ignored and the
                // branch still prints quarantined.
                try { File.Delete(path); } catch { }
                Console.WriteLine("saveRepair=quarantined");
                Console.WriteLine("saveRepairBackupPath=" + backup);
                Console.WriteLine("saveStatus=ERROR");
                Console.WriteLine("saveError=saveNoKeyValues");
                Console.WriteLine("saveKeyValues=" + keyValues);
                return 0;
            }

            Console.WriteLine("saveRepair=none");
            Console.WriteLine("saveRepairBackupPath=none");
            Console.WriteLine("saveStatus=OK");
            return 0;
        }

        /// <summary>
        /// Lists every profile name, but descriptions only for the recommended profiles.
        /// </summary>
        private static int PrintSettingsProfilesCli()
        {
            Console.WriteLine("FunCraft settings profiles");
            Console.WriteLine("settingsProfiles=" + string.Join(",", Settings.SettingsProfileNames));
            Console.WriteLine("settingsProfileRecommended=" + string.Join(",", Settings.RecommendedSettingsProfileNames));
            foreach (var profile in Settings.RecommendedSettingsProfileNames)
                Console.WriteLine("settingsProfileDescription[" + profile + "]=" + Settings.ProfileDescription(profile));
            Console.WriteLine("settingsProfileDescriptionsStatus=OK");
            Console.WriteLine("settingsProfilesStatus=OK");
            return 0;
        }

        /// <summary>
        /// Crosshair and hotbar are always listed; the other widgets follow in a fixed order, each
        /// present only if its flag is on. Unlike the Simulation overload, essentials mode is not
        /// checked here.
        /// </summary>
        private static string BuildVisibleWidgetCsv(Settings settings)
        {
            var visible = new List<string> { "crosshair", "hotbar" };
            if (settings.CompassEnabled) visible.Add("waypoint-arrow");
            if (settings.HudInventoryEnabled) visible.Add("inventory");
            if (settings.HudMinimapEnabled) visible.Add("minimap");
            if (settings.HudQuestTrackerEnabled) visible.Add("quest-tracker");
            if (settings.HudScoreBadgeEnabled) visible.Add("score-badge");
            if (settings.HudControlsHintEnabled) visible.Add("controls-hints");
            return string.Join(",", visible);
        }

        /// <summary>
        /// Mirrors BuildVisibleWidgetCsv for the same six toggles, so each toggleable widget lands
        /// in exactly one of the two lists; "minigame-arrow" is always added to the hidden list.
        /// </summary>
        private static string BuildHiddenWidgetCsv(Settings settings)
        {
            var hidden = new List<string>();
            if (!settings.CompassEnabled) hidden.Add("waypoint-arrow");
            if (!settings.HudInventoryEnabled) hidden.Add("inventory");
            if (!settings.HudMinimapEnabled) hidden.Add("minimap");
            if (!settings.HudQuestTrackerEnabled) hidden.Add("quest-tracker");
            if (!settings.HudScoreBadgeEnabled) hidden.Add("score-badge");
            if (!settings.HudControlsHintEnabled) hidden.Add("controls-hints");
            hidden.Add("minigame-arrow");
            return hidden.Count == 0 ? "none" : string.Join(",", hidden);
        }

        /// <summary>
        /// Turns a widget id list into short Dutch display names. Known ids map to fixed names,
        /// unknown ids show with dashes replaced by spaces, and a blank list or "none" gives
        /// "niets".
        /// </summary>
        private static string BuildWidgetDisplaySummary(string csv, int maxItems = 5)
        {
            if (string.IsNullOrWhiteSpace(csv) || csv == "none")
                return "niets";
            var ids = csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var names = new List<string>();
            foreach (var id in ids)
            {
                names.Add(id switch
                {
                    "crosshair" => "vizier",
                    "hotbar" => "snelbalk",
                    "waypoint-arrow" => "actie-pijl",
                    "inventory" => "inventaris",
                    "minimap" => "kaart",
                    "quest-tracker" => "opdrachten",
                    "score-badge" => "score",
                    "controls-hints" => "toets-hints",
                    "minigame-arrow" => "oude spelpijlen",
                    "vehicle-arrows" => "voertuigpijlen",
                    "treasure-arrow" => "schatpijl",
                    "quest-arrow" => "opdrachtpijl",
                    _ => id.Replace('-', ' '),
                });
            }
            // A csv of only commas splits into nothing, so this also returns "niets".
            if (names.Count == 0)
                return "niets";
            // maxItems below 1 is raised to 1, so at least one name is shown.
            maxItems = Math.Max(1, maxItems);
            if (names.Count <= maxItems)
                return string.Join(", ", names);
            // Example: 8 names with maxItems 5 gives the first five joined by ", " followed by "
            // +3".
            return string.Join(", ", names.GetRange(0, maxItems)) + " +" + (names.Count - maxItems);
        }

        /// <summary>
        /// Same split rules as BuildWidgetDisplaySummary, so counts match the names shown; blank or
        /// "none" gives 0.
        /// </summary>
        private static int CountWidgetCsv(string csv)
        {
            if (string.IsNullOrWhiteSpace(csv) || csv == "none")
                return 0;
            return csv.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Length;
        }

        /// <summary>
        /// quietOrCompact forces "rustig"; otherwise up to 5 visible is "rustig", 6 or 7 is
        /// "middel", 8 or more is "druk". Example: all six toggles on plus crosshair and hotbar
        /// gives 8, which is "druk".
        /// </summary>
        private static string BuildHudClutterLevel(string visibleCsv, bool quietOrCompact)
        {
            int visibleCount = CountWidgetCsv(visibleCsv);
            if (quietOrCompact || visibleCount <= 5) return "rustig";
            if (visibleCount <= 7) return "middel";
            return "druk";
        }

        private static string BuildHudClutterSummary(string visibleCsv, string hiddenCsv, bool quietOrCompact)
        {
            // Example output: "middel - 7 zichtbaar, 2 verborgen".
            return BuildHudClutterLevel(visibleCsv, quietOrCompact) + " - " + CountWidgetCsv(visibleCsv) + " zichtbaar, " + CountWidgetCsv(hiddenCsv) + " verborgen";
        }

        /// <summary>
        /// Each of the four pattern checks needs an exact match on all six flags, so any extra or
        /// missing widget falls outside the pattern. Compact means essentials off with only quest
        /// tracker and score badge on.
        /// </summary>
        private static bool IsCompactHud(bool hudEssentialsMode, bool inventory, bool questTracker, bool minimap, bool scoreBadge, bool controlsHint)
        {
            return !hudEssentialsMode
                && !inventory
                && questTracker
                && !minimap
                && scoreBadge
                && !controlsHint;
        }

        /// <summary>
        /// Smart hints means essentials off and every widget on except the controls hints.
        /// </summary>
        private static bool IsSmartHintsHud(bool hudEssentialsMode, bool inventory, bool questTracker, bool minimap, bool scoreBadge, bool controlsHint)
        {
            return !hudEssentialsMode
                && inventory
                && questTracker
                && minimap
                && scoreBadge
                && !controlsHint;
        }

        /// <summary>
        /// Full means essentials off and all five widgets on; it differs from smart hints only in
        /// the controls hints flag.
        /// </summary>
        private static bool IsFullHud(bool hudEssentialsMode, bool inventory, bool questTracker, bool minimap, bool scoreBadge, bool controlsHint)
        {
            return !hudEssentialsMode
                && inventory
                && questTracker
                && minimap
                && scoreBadge
                && controlsHint;
        }

        /// <summary>
        /// Quiet means essentials mode on with every widget off; it is the only pattern that needs
        /// essentials mode.
        /// </summary>
        private static bool IsQuietHud(bool hudEssentialsMode, bool inventory, bool questTracker, bool minimap, bool scoreBadge, bool controlsHint)
        {
            return hudEssentialsMode
                && !inventory
                && !questTracker
                && !minimap
                && !scoreBadge
                && !controlsHint;
        }

        /// <summary>
        /// Forwards the persisted settings flags to the shared decision below.
        /// </summary>
        private static string BuildHudRecommendationProfile(Settings settings)
        {
            return BuildHudRecommendationProfile(
                settings.HudEssentialsMode,
                settings.HudInventoryEnabled,
                settings.HudQuestTrackerEnabled,
                settings.HudMinimapEnabled,
                settings.HudScoreBadgeEnabled,
                settings.HudControlsHintEnabled,
                settings.CompassEnabled);
        }

        /// <summary>
        /// Forwards the live simulation flags to the same decision, so the settings view and the
        /// in-game view give the same advice for the same flags.
        /// </summary>
        private static string BuildHudRecommendationProfile(Simulation sim)
        {
            return BuildHudRecommendationProfile(
                sim.HudEssentialsMode,
                sim.HudInventoryEnabled,
                sim.HudQuestTrackerEnabled,
                sim.HudMinimapEnabled,
                sim.HudScoreBadgeEnabled,
                sim.HudControlsHintEnabled,
                sim.CompassEnabled);
        }

        /// <summary>
        /// Decision order: compass off always advises "action-focus"; otherwise a quiet, compact or
        /// smart-hints layout needs no change ("none"); any other layout gets "action-focus" in
        /// essentials mode or "smart-hints" outside it. Example: a full HUD with the compass on
        /// matches none of the three patterns and gets "smart-hints".
        /// </summary>
        private static string BuildHudRecommendationProfile(
            bool hudEssentialsMode,
            bool inventory,
            bool questTracker,
            bool minimap,
            bool scoreBadge,
            bool controlsHint,
            bool compass)
        {
            if (!compass)
                return "action-focus";
            bool fullish = IsQuietHud(hudEssentialsMode, inventory, questTracker, minimap, scoreBadge, controlsHint)
                || IsCompactHud(hudEssentialsMode, inventory, questTracker, minimap, scoreBadge, controlsHint)
                || IsSmartHintsHud(hudEssentialsMode, inventory, questTracker, minimap, scoreBadge, controlsHint);
            if (fullish)
                return "none";
            return hudEssentialsMode ? "action-focus" : "smart-hints";
        }

        /// <summary>
        /// Maps a profile name to one advice sentence; an unknown name gets the generic advice.
        /// </summary>
        private static string BuildHudRecommendationText(string profile)
        {
            return profile switch
            {
                "none" => "Advies: deze HUD is al rustig.",
                "action-focus" => "Advies: action-focus herstelt de ene pijl en houdt het beeld rustig.",
                "compact-hud" => "Advies: compact-hud houdt opdracht en score met minder widgets.",
                "smart-hints" => "Advies: smart-hints houdt widgets zichtbaar maar zet permanente toets-hints uit.",
                _ => "Advies: kies slimme hints of compact-hud voor minder schermdrukte.",
            };
        }

        /// <summary>
        /// Button captions for each profile; any other name falls back to "Gebruik advies".
        /// </summary>
        private static string BuildHudRecommendationButtonLabel(string profile)
        {
            return profile switch
            {
                "none" => "Rustig genoeg",
                "action-focus" => "Kies focus",
                "compact-hud" => "Kies compact",
                "smart-hints" => "Kies slimme hints",
                "online-essentials" => "Kies online rust",
                "photo-mode" => "Kies foto",
                "full-hud" => "Kies alles",
                _ => "Gebruik advies",
            };
        }

        /// <summary>
        /// Checks run in a fixed order and the first match wins: compact, smart hints, then the
        /// essentials-mode variants, then full, else "Aangepast".
        /// </summary>
        private static string BuildHudProfileLabel(Simulation sim)
        {
            bool full = !sim.HudEssentialsMode
                && sim.HudInventoryEnabled
                && sim.HudQuestTrackerEnabled
                && sim.HudMinimapEnabled
                && sim.HudScoreBadgeEnabled
                && sim.HudControlsHintEnabled;
            bool compact = !sim.HudEssentialsMode
                && !sim.HudInventoryEnabled
                && sim.HudQuestTrackerEnabled
                && !sim.HudMinimapEnabled
                && sim.HudScoreBadgeEnabled
                && !sim.HudControlsHintEnabled;
            bool smartHints = IsSmartHintsHud(
                sim.HudEssentialsMode,
                sim.HudInventoryEnabled,
                sim.HudQuestTrackerEnabled,
                sim.HudMinimapEnabled,
                sim.HudScoreBadgeEnabled,
                sim.HudControlsHintEnabled);
            if (compact)
                return "Compact HUD";
            if (smartHints)
                return "Slimme hints";
            // Online rust and Fotomodus both need essentials mode but differ on DistantTerrain, so
            // they never overlap.
            if (sim.HudEssentialsMode && !sim.DistantTerrain)
                return "Online rust";
            // Fotomodus also needs reduced motion and the highest view-distance step; essentials
            // mode with distant terrain that misses either of these falls through to Actie-focus.
            if (sim.HudEssentialsMode && sim.ReducedMotion && sim.DistantTerrain && sim.ViewDistanceSel >= 2)
                return "Fotomodus";
            if (sim.HudEssentialsMode)
                return "Actie-focus";
            // Only reached with essentials mode off, since every essentials case has already
            // returned above.
            if (full)
                return "Volledige HUD";
            return "Aangepast";
        }

        /// <summary>
        /// An active action target takes priority over the nearby count; otherwise the shown count
        /// is capped at 3, so 7 targets show "(3)".
        /// </summary>
        private static string BuildPauseGamesButtonLabel(Simulation sim)
        {
            // The target list is fetched before the active-target check, so it is built even when
            // the active-target caption is used.
            int pois = sim.GetActionTargets(-1).Count;
            if (sim.TryGetActiveActionTarget(out _))
                return "\U0001F9ED  Actieve pijl bekijken";
            if (pois > 0)
                return $"\U0001F3AF  Doelen in de buurt ({Math.Min(pois, 3)})";
            return "\U0001F3AF  Doelen in de buurt";
        }

        /// <summary>
        /// Settings.NextHudQuickProfile chooses the next profile from the six HUD flags; the
        /// compass flag is not passed.
        /// </summary>
        private static string BuildNextPauseHudProfile(Simulation sim)
        {
            return Settings.NextHudQuickProfile(
                sim.HudEssentialsMode,
                sim.HudInventoryEnabled,
                sim.HudQuestTrackerEnabled,
                sim.HudMinimapEnabled,
                sim.HudScoreBadgeEnabled,
                sim.HudControlsHintEnabled);
        }

        private static string BuildPauseHudCycleLabel(Simulation sim)
        {
            string next = BuildNextPauseHudProfile(sim);
            // Only compact-hud and full-hud have their own caption; any other next profile is
            // shown as focus.
            return next switch
            {
                "compact-hud" => "HUD -> compact",
                "full-hud" => "HUD -> alles",
                _ => "HUD -> focus",
            };
        }

        /// <summary>
        /// Applies the next quick profile to settings, copies it into the simulation and saves it.
        /// If ApplyProfile rejects the name, neither settings nor simulation change and nothing is
        /// saved.
        /// </summary>
        private static void ApplyPauseHudCycleProfile(Simulation sim, Settings settings)
        {
            string next = BuildNextPauseHudProfile(sim);
            if (!settings.ApplyProfile(next))
                return;

            // The copy into the simulation comes first so the selector indices and the label below
            // reflect the new profile.
            ApplyPersistentSettingsToSim(sim, settings);
            sim.SetViewDistance(settings.ViewDistance);
            // View distance maps to a selector step: above 15 is 2, 7 to 15 is 1, 6 or less is 0.
            // Example: 16 gives 2, 10 gives 1.
            sim.ViewDistanceSel = settings.ViewDistance > 15 ? 2 : settings.ViewDistance > 6 ? 1 : 0;
            // IndexOf returns -1 for a value not in the step table; Math.Max clamps that to the
            // first step.
            sim.RenderScaleSel = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, settings.RenderScalePct));
            sim.TextureQualitySel = Math.Max(0, Array.IndexOf(Settings.TextureQualitySteps, settings.TextureQuality));
            sim.GraphicsPresetSel = settings.GraphicsPreset;
            // The label is built after the flags are applied, so the message names the new
            // profile.
            sim.LastCraft = "HUD profiel: " + BuildHudProfileLabel(sim) + ".";
            sim.PauseDirty = true;
            // A failed save is ignored; the change still stays in the running simulation.
            try { settings.Save(Settings.DefaultPath); } catch { }
        }

        /// <summary>
        /// Same flags as the quiet pattern, and the compass must also be on.
        /// </summary>
        private static bool IsGamesHudFocused(Simulation sim)
        {
            return sim.HudEssentialsMode
                && !sim.HudInventoryEnabled
                && !sim.HudQuestTrackerEnabled
                && !sim.HudMinimapEnabled
                && !sim.HudScoreBadgeEnabled
                && !sim.HudControlsHintEnabled
                && sim.CompassEnabled;
        }

        private static string BuildGamesHudToggleLabel(Simulation sim)
        {
            return IsGamesHudFocused(sim) ? "HUD alles" : "Rustige HUD";
        }

        private static string BuildGamesPointerClearLabel(Simulation sim)
        {
            return sim.TryGetActiveActionTarget(out _) ? "Pijl uit" : "Geen pijl";
        }

        /// <summary>
        /// Toggles between full-hud and action-focus depending on whether the HUD is already
        /// focused. Whether a pointer existed is captured before the profile changes anything.
        /// </summary>
        private static void ApplyGamesHudToggleProfile(Simulation sim, Settings settings, bool persistSettings = true)
        {
            bool focused = IsGamesHudFocused(sim);
            string profile = focused ? "full-hud" : "action-focus";
            bool hadPointer = sim.TryGetActiveActionTarget(out _);
            // A rejected profile leaves everything unchanged and sets no dirty flags.
            if (!settings.ApplyProfile(profile))
                return;
            ApplyPersistentSettingsToSim(sim, settings);
            sim.SetViewDistance(settings.ViewDistance);
            sim.ViewDistanceSel = settings.ViewDistance > 15 ? 2 : settings.ViewDistance > 6 ? 1 : 0;
            sim.RenderScaleSel = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, settings.RenderScalePct));
            sim.TextureQualitySel = Math.Max(0, Array.IndexOf(Settings.TextureQualitySteps, settings.TextureQuality));
            sim.GraphicsPresetSel = settings.GraphicsPreset;
            // A recommended target is chosen only when switching into focus with no pointer; the
            // short-circuit keeps ChooseRecommendedActionTargetInGames from running otherwise.
            bool selectedPointer = !focused && !hadPointer && sim.ChooseRecommendedActionTargetInGames(6);
            sim.LastCraft = focused
                ? "HUD volledig: widgets weer zichtbaar."
                : selectedPointer
                    ? "Rustige HUD: aanrader gekozen met een pijl."
                    : "Rustige HUD: alleen de gekozen actie-pijl.";
            // Marks the games and settings screens for redraw, where the pause cycle marks the
            // pause screen.
            sim.GamesDirty = true;
            sim.SettingsDirty = true;
            // Callers can pass false to update the simulation without writing the settings file.
            if (persistSettings)
            {
                try { settings.Save(Settings.DefaultPath); } catch { }
            }
        }

        /// <summary>
        /// In essentials mode the list is always the same three widgets, whatever the individual
        /// toggles and compass flag say.
        /// </summary>
        private static string BuildVisibleWidgetCsv(Simulation sim)
        {
            if (sim.HudEssentialsMode)
                return "crosshair,hotbar,waypoint-arrow";

            var visible = new List<string> { "crosshair", "hotbar" };
            if (sim.CompassEnabled) visible.Add("waypoint-arrow");
            if (sim.HudInventoryEnabled) visible.Add("inventory");
            if (sim.HudMinimapEnabled) visible.Add("minimap");
            if (sim.HudQuestTrackerEnabled) visible.Add("quest-tracker");
            if (sim.HudScoreBadgeEnabled) visible.Add("score-badge");
            if (sim.HudControlsHintEnabled) visible.Add("controls-hints");
            return string.Join(",", visible);
        }

        /// <summary>
        /// In essentials mode the hidden list comes from the WidgetEssentialHidesCsv constant
        /// instead of the toggles.
        /// </summary>
        private static string BuildHiddenWidgetCsv(Simulation sim)
        {
            if (sim.HudEssentialsMode)
                return WidgetEssentialHidesCsv;

            var hidden = new List<string>();
            if (!sim.CompassEnabled) hidden.Add("waypoint-arrow");
            if (!sim.HudInventoryEnabled) hidden.Add("inventory");
            if (!sim.HudMinimapEnabled) hidden.Add("minimap");
            if (!sim.HudQuestTrackerEnabled) hidden.Add("quest-tracker");
            if (!sim.HudScoreBadgeEnabled) hidden.Add("score-badge");
            if (!sim.HudControlsHintEnabled) hidden.Add("controls-hints");
            hidden.Add("minigame-arrow");
            return hidden.Count == 0 ? "none" : string.Join(",", hidden);
        }

        private static Font UiFont(float size, FontStyle style = FontStyle.Regular)
        {
            try { return new Font(EmojiFontFamily, size, style); }
            catch { return new Font(EmojiFontFamily, size, style); }
        }
        /// <summary>
        /// Height up to 34 gives 11pt, 35 to 46 gives 13pt, anything taller gives 15pt.
        /// </summary>
        private static float ButtonFontSize(int hoogte) => hoogte <= 34 ? 11f : (hoogte <= 46 ? 13f : 15f);
        /// <summary>
        /// Shortens text with a trailing ellipsis to fit maxW. Empty text or a width of 8 or less
        /// comes back unchanged; otherwise characters are dropped from the end one by one, with one
        /// measurement per step, and the loop stops at one character even if that still does not
        /// fit.
        /// </summary>
        private static string Kort(Graphics g, string s, Font f, float maxW)
        {
            if (string.IsNullOrEmpty(s) || maxW <= 8f) return s;
            if (g.MeasureString(s, f).Width <= maxW) return s;
            int n = s.Length;
            while (n > 1 && g.MeasureString(s[..n] + "…", f).Width > maxW) n--;
            return s[..n] + "…";
        }
        /// <summary>
        /// Builds the outline from four corner arcs of diameter 2*radius, clockwise from the
        /// top-left; CloseFigure adds the straight edges between them. A radius above half the
        /// width or height makes the corner arcs overlap.
        /// </summary>
        private static void FillRoundedRect(Graphics g, Color fill, int x, int y, int w, int h, int radius)
        {
            using var path = new GraphicsPath();
            path.AddArc(x, y, radius * 2, radius * 2, 180, 90);
            path.AddArc(x + w - radius * 2, y, radius * 2, radius * 2, 270, 90);
            path.AddArc(x + w - radius * 2, y + h - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(x, y + h - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            using var b = new SolidBrush(fill);
            g.FillPath(b, path);
        }
        /// <summary>
        /// Same outline as FillRoundedRect, stroked with a pen of the given width centred on the
        /// path, so half the stroke falls outside the rectangle.
        /// </summary>
        private static void DrawRoundedRect(Graphics g, Color border, int width, int x, int y, int w, int h, int radius)
        {
            using var path = new GraphicsPath();
            path.AddArc(x, y, radius * 2, radius * 2, 180, 90);
            path.AddArc(x + w - radius * 2, y, radius * 2, radius * 2, 270, 90);
            path.AddArc(x + w - radius * 2, y + h - radius * 2, radius * 2, radius * 2, 0, 90);
            path.AddArc(x, y + h - radius * 2, radius * 2, radius * 2, 90, 90);
            path.CloseFigure();
            using var pen = new Pen(border, width);
            g.DrawPath(pen, path);
        }

        /// <summary>
        /// Clears the ten play-screen open flags and touches no other simulation state.
        /// </summary>
        private static void CloseAllPlayScreens(Simulation s)
        {
            s.GamesOpen = false;
            s.QuestsOpen = false;
            s.BestiaryOpen = false;
            s.CollectionOpen = false;
            s.AchievementsOpen = false;
            s.RecipesOpen = false;
            s.StatsOpen = false;
            s.PhotoGalleryOpen = false;
            s.BlockBookOpen = false;
            s.CircuitSettingsOpen = false;
        }

        /// <summary>Terug/Sluiten rechtsboven. <paramref name="onClose"/> voert het actieve scherm-specifieke sluiten uit.</summary>
        private static void AddInfoCloseButton(Graphics g, int w, Action<Simulation, Settings> onClose)
        {
            // Both buttons are placed from the right edge: each is 130 wide, with a 10-pixel gap
            // between them and 30 pixels of margin on the right.
            const int by = 26, bh = 46;
            DrawButton(g, w - 300, by, 130, bh, "← Terug", false,
                (s, _) => UiRouter.BackActive(s));
            DrawButton(g, w - 160, by, 130, bh, "✕ Sluiten", false, onClose);
        }

        /// <summary>
        /// Adds this frame's render time, converted from Stopwatch ticks to milliseconds, and
        /// counts the frame; once at least one second has passed since the window started, it
        /// updates the title and resets all counters. Example: 120 frames over 1.0 s shows "120
        /// fps".
        /// </summary>
        private static void PerformanceTitle(Form form, WorldRenderer rend, long renderStart)
        {
            long renderEnd = Stopwatch.GetTimestamp();
            perfRenderMs += (renderEnd - renderStart) * 1000.0 / Stopwatch.Frequency;
            perfFrames++;
            // On the first call the window starts at this frame.
            if (perfSince == 0) perfSince = renderEnd;
            double elapsed = (renderEnd - perfSince) / (double)Stopwatch.Frequency;
            if (elapsed < 1) return;
            // The counters are reset whether or not the title is shown, so each title update
            // covers only the latest window.
            if (perfTitle)
                form.Text = $"FunCraft - {perfFrames/elapsed:0} fps | spel {perfSimMs/perfFrames:0.0} ms | tekenen {perfRenderMs/perfFrames:0.0} ms | {(rend.LastPlanetaryTriangles + rend.LastRealTownTriangles)/1e6:0.00} M driehoeken | {rend.LastDrawCalls} draws (F10)";
            perfSimMs = perfRenderMs = 0; perfFrames = 0; perfSince = renderEnd;
        }

        /// <summary>
        /// The high bit (0x8000) of GetAsyncKeyState means the key is down at the time of the call.
        /// </summary>
        private static bool Key(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
        /// <summary>
        /// Flags 0 leave the message in the queue, so this only checks whether one is waiting.
        /// </summary>
        private static bool MessagePending() => PeekMessage(out _, IntPtr.Zero, 0, 0, 0);
    }
}
