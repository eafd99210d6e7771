/*
 * Reads the command line and either runs one maintenance, audit, smoke or report tool and exits
 * with its code, or starts the interactive game. Arguments are scanned in several passes over
 * args. In a tool pass, an earlier argument wins over a later one, and every tool in an earlier
 * pass wins over the tools in later passes. On the game path, Run builds the window, device, audio
 * and renderer in nested try/finally blocks, loads the world on a background task behind a loading
 * panel, resets the session fields, may start a LAN host or client, and drives frames from
 * Application.Idle.
 */
using System; using System.IO; using System.Diagnostics; using System.Collections.Generic; using System.Globalization; using System.Linq; using System.Numerics; using System.Reflection; using System.Runtime.InteropServices; using System.Security.Cryptography; using System.Text; using System.Text.Json; using System.Text.RegularExpressions; using System.Threading; using System.Threading.Tasks; using System.Windows.Forms; using ValteTor.Game;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game
{
    static partial class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread in a single-threaded apartment, so the attribute sits
        /// on the entry point that ends up calling Application.Run.
        /// </summary>
        [STAThread]
        static void Main(string[] args) => new GameLoop().Run(args);

        private sealed partial class GameLoop
        {
        /// <summary>
        /// Tools report success or failure through Environment.ExitCode and then return. The game
        /// path does not set the exit code in this method.
        /// </summary>
        internal void Run(string[] args)
        {
            // This is an exact, case-sensitive match anywhere in args. It is tested before
            // RealTownPack.InstallColliders runs, so this audit runs without that installation
            // step, which every later tool and the game get.
            if (Enumerable.Contains(args, "--native-render-audit")) { Environment.ExitCode = NativeRenderAudit.Run(args); return; }
            // Runs once per process before any other branch, so every tool in the passes below and
            // the game itself start with the colliders installed.
            RealTownPack.InstallColliders();
            // First pass. For each argument in order, all the tool prefixes below are tested, and
            // the first argument that matches any of them runs its tool and returns. A later tool
            // argument is then never looked at.
            foreach (var maintenanceArg in args)
            {
                // Exact names are compared without regard to case. The survey takes no value, and
                // its return value becomes the process exit code.
                if (maintenanceArg.Equals("--real-town-survey", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunRealTownSurvey(); return; }
                // This is a prefix match, so any suffix such as "=value" is accepted. The whole
                // argument is passed on, and the tool parses its own value.
                if (maintenanceArg.StartsWith("--world-heights", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunWorldHeights(maintenanceArg); return; }
                if (maintenanceArg.StartsWith("--web-world-map", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunWebWorldMap(maintenanceArg); return; }
                // Unlike the neighbouring prefixes, this one requires the '=' as part of the
                // match. A bare "--world-census" therefore falls through to the checks below.
                if (maintenanceArg.StartsWith("--world-census=", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunWorldCensus(maintenanceArg); return; }
                // Any argument that begins with "--world-map" lands here, including longer names
                // that share this start. The full text is handed to RunWorldMap.
                if (maintenanceArg.StartsWith("--world-map", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunWorldMap(maintenanceArg); return; }
                if (maintenanceArg.Equals("--real-town-audit", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunRealTownAudit(); return; }
                // Every "--town-life-..." variant goes to one entry point, which receives the
                // whole argument and picks the sub-tool from it.
                if (maintenanceArg.StartsWith("--town-life-", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunTownLifeTool(maintenanceArg); return; }
                // Both the bare flag and the "=value" form are accepted. The door audit also gets
                // the full args array, so it can read companion options anywhere on the line.
                if (maintenanceArg.Equals("--door-audit", StringComparison.OrdinalIgnoreCase) || maintenanceArg.StartsWith("--door-audit=", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunDoorAudit(maintenanceArg, args); return; }
                if (maintenanceArg.Equals("--drive-audit", StringComparison.OrdinalIgnoreCase) || maintenanceArg.StartsWith("--drive-audit=", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunDriveAudit(maintenanceArg); return; }
                // The seconds value is parsed from the text after the first '='. For example,
                // "--memory-bench=120" gives 120. A missing '=' or a non-numeric value such as
                // "=abc" falls back to 900.
                if (maintenanceArg.StartsWith("--memory-bench", StringComparison.OrdinalIgnoreCase)) { int memorySeconds = maintenanceArg.Contains("=") ? (int.TryParse(maintenanceArg.Substring(maintenanceArg.IndexOf("=") + 1, maintenanceArg.Length - maintenanceArg.IndexOf("=") - 1), out var parsedMemorySeconds) ? parsedMemorySeconds : 900) : 900; Environment.ExitCode = RunMemoryBench(memorySeconds); return; }
                // Uses the same parse pattern as the memory bench, with a default of 10 seconds
                // when there is no '=' or the number is not valid.
                if (maintenanceArg.StartsWith("--town-bench", StringComparison.OrdinalIgnoreCase)) { int townSeconds = maintenanceArg.Contains("=") ? (int.TryParse(maintenanceArg.Substring(maintenanceArg.IndexOf("=") + 1, maintenanceArg.Length - maintenanceArg.IndexOf("=") - 1), out var parsedTownSeconds) ? parsedTownSeconds : 10) : 10; Environment.ExitCode = RunTownBench(townSeconds); return; }
                // "--play-bench-check" also starts with "--play-bench", so it lands here too. The
                // second argument becomes true only for the -check spelling. Both forms default to
                // 600 seconds.
                if (maintenanceArg.StartsWith("--play-bench", StringComparison.OrdinalIgnoreCase)) { int playSeconds = maintenanceArg.Contains("=") ? (int.TryParse(maintenanceArg.Substring(maintenanceArg.IndexOf("=") + 1, maintenanceArg.Length - maintenanceArg.IndexOf("=") - 1), out var parsedPlaySeconds) ? parsedPlaySeconds : 600) : 600; Environment.ExitCode = RunPlayBench(playSeconds, maintenanceArg.StartsWith("--play-bench-check", StringComparison.OrdinalIgnoreCase)); return; }
                // The two exact spellings share one tool. The boolean passed on is true only for
                // the -joins variant.
                if (maintenanceArg.Equals("--real-town-smoke", StringComparison.OrdinalIgnoreCase)
                    || maintenanceArg.Equals("--real-town-smoke-joins", StringComparison.OrdinalIgnoreCase)) { Environment.ExitCode = RunRealTownSmoke(maintenanceArg.Equals("--real-town-smoke-joins", StringComparison.OrdinalIgnoreCase)); return; }
                // The look options are read from the whole args array, not just from the arguments
                // after this one, so they may appear before or after the reference flag.
                if (maintenanceArg.StartsWith("--brick-reference=", StringComparison.OrdinalIgnoreCase))
                {
                    // Optional look overrides: capture size, single atmosphere,
                    // weather and time of day.
                    int referenceWidth = 1600, referenceHeight = 900;
                    string referenceOnly = "";
                    // Weather and day-fraction defaults apply unless --look-weather= or
                    // --look-day= is found in the scan below.
                    float referenceDay = 0.31f;
                    string referenceWeather = "rain";
                    // Each matching option overwrites the previous one, so when an option is
                    // repeated, the last occurrence wins.
                    foreach (string referenceArg in args)
                    {
                        if (referenceArg.StartsWith("--look-size=", StringComparison.OrdinalIgnoreCase))
                        {
                            // The size is split on a lowercase 'x' only. "1280x720" gives two
                            // parts, 1280 and 720. "1280X720" gives a single part and is ignored,
                            // leaving 1600×900.
                            string[] parts = referenceArg.Substring("--look-size=".Length).Split('x');
                            // int.Parse, and float.Parse for --look-day=, throw on non-numeric
                            // text instead of keeping the default. This section runs before the
                            // try/catch further down.
                            if (parts.Length == 2) { referenceWidth = int.Parse(parts[0]); referenceHeight = int.Parse(parts[1]); }
                        }
                        else if (referenceArg.StartsWith("--look-only=", StringComparison.OrdinalIgnoreCase)) referenceOnly = referenceArg.Substring("--look-only=".Length);
                        else if (referenceArg.StartsWith("--look-weather=", StringComparison.OrdinalIgnoreCase)) referenceWeather = referenceArg.Substring("--look-weather=".Length);
                        else if (referenceArg.StartsWith("--look-day=", StringComparison.OrdinalIgnoreCase)) referenceDay = float.Parse(referenceArg.Substring("--look-day=".Length), CultureInfo.InvariantCulture);
                    }
                    // The text after "--brick-reference=" goes to the tool together with the size,
                    // filter, day, weather and a fixed final argument of 75.
                    Environment.ExitCode = RunBrickReference(maintenanceArg.Substring("--brick-reference=".Length), referenceWidth, referenceHeight, referenceOnly, referenceDay, referenceWeather, 75);
                    return;
                }
                // Works like the reference capture but reads only --look-size= and --look-only=,
                // with the same 1600×900 default and the same rule that the last occurrence wins.
                if (maintenanceArg.StartsWith("--brick-look=", StringComparison.OrdinalIgnoreCase))
                {
                    // These defaults stay in effect unless a --look-size= with exactly two parts
                    // is found.
                    int lookWidth = 1600;
                    int lookHeight = 900;
                    string lookOnly = "";
                    foreach (string lookArg in args)
                    {
                        // Parses the size in the same way as the reference branch, so an
                        // unparseable number throws there too.
                        if (lookArg.StartsWith("--look-size=", StringComparison.OrdinalIgnoreCase))
                        {
                            string[] parts = lookArg.Substring("--look-size=".Length).Split('x');
                            if (parts.Length == 2) { lookWidth = int.Parse(parts[0]); lookHeight = int.Parse(parts[1]); }
                        }
                        else if (lookArg.StartsWith("--look-only=", StringComparison.OrdinalIgnoreCase)) lookOnly = lookArg.Substring("--look-only=".Length);
                    }
                    // Receives the suffix after "--brick-look=" plus the resolved size and filter.
                    Environment.ExitCode = RunBrickLookDev(maintenanceArg.Substring("--brick-look=".Length), lookWidth, lookHeight, lookOnly); return;
                }
                if (maintenanceArg.StartsWith("--kerst-smoke=", StringComparison.OrdinalIgnoreCase))
                {
                    // FirstOrDefault keeps the first occurrence of each option. This differs from
                    // the look loops above, where a repeated option keeps the last value.
                    string dayArg = args.FirstOrDefault(a => a.StartsWith("--kerst-day=", StringComparison.OrdinalIgnoreCase));
                    string onlyArg = args.FirstOrDefault(a => a.StartsWith("--kerst-only=", StringComparison.OrdinalIgnoreCase));
                    // The day value is parsed with the invariant culture, so "0.6" works on any
                    // system locale. A missing or unparseable value falls back to 0.54.
                    float day = dayArg != null && float.TryParse(dayArg.Substring("--kerst-day=".Length),
                        NumberStyles.Float, CultureInfo.InvariantCulture, out float parsedDay) ? parsedDay : 0.54f;
                    // When --kerst-only= is absent, the ?. chain passes null. Otherwise the filter
                    // is lowercased with the invariant culture before use.
                    Environment.ExitCode = RunChristmasSmoke(maintenanceArg.Substring("--kerst-smoke=".Length), day, onlyArg?.Substring("--kerst-only=".Length).ToLowerInvariant());
                    return;
                }
                // These smoke tools each receive only the text after their '=' prefix.
                if (maintenanceArg.StartsWith("--brick-city-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunBrickCitySmoke(maintenanceArg.Substring("--brick-city-smoke=".Length)); return; }
                if (maintenanceArg.StartsWith("--parts-world-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunPartsWorldSmoke(maintenanceArg.Substring("--parts-world-smoke=".Length)); return; }
                if (maintenanceArg.StartsWith("--brick-edition-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunBrickEditionSmoke(maintenanceArg.Substring("--brick-edition-smoke=".Length)); return; }
                if (maintenanceArg.StartsWith("--planetary-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunPlanetaryRenderSmoke(maintenanceArg.Substring("--planetary-render-smoke=".Length)); return; }
            }

            // --data-dir=PATH points the data folder elsewhere before any
            // later tool or the game itself reads it.
            foreach (var dataDirectoryArg in args)
            {
                // Each --data-dir= found sets the variable again, so the last non-empty value
                // wins.
                if (!dataDirectoryArg.StartsWith("--data-dir=", StringComparison.OrdinalIgnoreCase)) continue;
                // Whitespace is trimmed before quotes, so "\"C:\\Games\"" becomes C:\Games. A
                // quote with spaces inside it keeps those inner spaces.
                var dataDirectory = dataDirectoryArg.Substring("--data-dir=".Length).Trim().Trim('"');
                // An empty value leaves the environment variable as it was when the process
                // started. Tools dispatched in the first pass have already returned by this point
                // and never see the override.
                if (dataDirectory.Length > 0) Environment.SetEnvironmentVariable("FUNCRAFT_DATA_DIR", dataDirectory);
            }

            // This pass runs after the data-directory override, so this audit sees the redirected
            // folder.
            foreach (var memoryUiArg in args)
            if (memoryUiArg.StartsWith("--memory-ui-audit=", StringComparison.OrdinalIgnoreCase))
            { Environment.ExitCode = RunMemoryUiAudit(memoryUiArg.Substring("--memory-ui-audit=".Length)); return; }

            // Second tool pass. As before, the earliest matching argument wins, and all of these
            // tools see the --data-dir= override.
            foreach (var activeAudit in args)
            {
                if (activeAudit.StartsWith("--all-games-lan-playtest=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunAllGamesLanPlaytest(activeAudit.Substring("--all-games-lan-playtest=".Length)); return; }
                if (activeAudit.StartsWith("--multiplayer-workflow-playtest=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunMultiplayerWorkflowPlaytest(activeAudit.Substring("--multiplayer-workflow-playtest=".Length)); return; }
                if (activeAudit.StartsWith("--coop-switch-playtest=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunCoopSwitchPlaytest(activeAudit.Substring("--coop-switch-playtest=".Length)); return; }
                if (activeAudit.StartsWith("--factory-workflow-playtest=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFactoryWorkflowPlaytest(activeAudit.Substring("--factory-workflow-playtest=".Length)); return; }
                if (activeAudit.StartsWith("--machine-workflow-playtest=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunMachineWorkflowPlaytest(activeAudit.Substring("--machine-workflow-playtest=".Length)); return; }
                if (activeAudit.StartsWith("--feature-workflow-playtest=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFeatureWorkflowPlaytest(activeAudit.Substring("--feature-workflow-playtest=".Length)); return; }
                if (activeAudit.StartsWith("--world-backups-ui-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunWorldBackupsUiSmoke(activeAudit.Substring("--world-backups-ui-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--story-mission-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunStoryMissionRenderSmoke(activeAudit.Substring("--story-mission-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--imported-train-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunImportedTrainRenderSmoke(activeAudit.Substring("--imported-train-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--figure-actions-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFigureActionsRenderSmoke(activeAudit.Substring("--figure-actions-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--ui-camera-look=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunUiCameraLook(activeAudit.Substring("--ui-camera-look=".Length)); return; }
                if (activeAudit.StartsWith("--salto-look=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunSaltoLook(activeAudit.Substring("--salto-look=".Length)); return; }
                if (activeAudit.StartsWith("--player-posture-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunPlayerPostureRenderSmoke(activeAudit.Substring("--player-posture-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--arcade-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunArcadeRenderSmoke(activeAudit.Substring("--arcade-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--own-city-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunOwnCityRenderSmoke(activeAudit.Substring("--own-city-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--garden-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunGardenRenderSmoke(activeAudit.Substring("--garden-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--town-story-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunTownStoryRenderSmoke(activeAudit.Substring("--town-story-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--parts-build-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunPartsBuildSmoke(activeAudit.Substring("--parts-build-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--build-undo-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunBuildUndoRenderSmoke(activeAudit.Substring("--build-undo-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--circuit-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunCircuitRenderSmoke(activeAudit.Substring("--circuit-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--factory-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFactoryRenderSmoke(activeAudit.Substring("--factory-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--buildable-transport-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunBuildableTransportSmoke(activeAudit.Substring("--buildable-transport-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--notifications-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunNotificationRenderSmoke(activeAudit.Substring("--notifications-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--fruit-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFruitRenderSmoke(activeAudit.Substring("--fruit-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--circuit-devices-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunCircuitDevicesRenderSmoke(activeAudit.Substring("--circuit-devices-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--cake-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunCakeRenderSmoke(activeAudit.Substring("--cake-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--figure-series-ui-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFigureSeriesUiSmoke(activeAudit.Substring("--figure-series-ui-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--figures-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunFiguresRenderSmoke(activeAudit.Substring("--figures-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--updates-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunUpdatesRenderSmoke(activeAudit.Substring("--updates-render-smoke=".Length)); return; }
                if (activeAudit.StartsWith("--treasure-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunTreasureRenderSmoke(activeAudit.Substring("--treasure-render-smoke=".Length)); return; }
                // The size flags are exact-match switches that may appear anywhere in args. Each
                // becomes an independent boolean for the boat capture.
                if (activeAudit.StartsWith("--boat-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunBoatRenderSmoke(activeAudit.Substring("--boat-render-smoke=".Length),
                    Array.Exists(args, value => value.Equals("--boat-render-large", StringComparison.OrdinalIgnoreCase)),
                    Array.Exists(args, value => value.Equals("--boat-render-fullhd", StringComparison.OrdinalIgnoreCase))); return; }
            }

            // Third tool pass, for UI captures. The two prefixes do not overlap, so their order
            // here does not matter.
            foreach (var uiAudit in args)
            {
                if (uiAudit.StartsWith("--vehicle-ui-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunVehicleFinderRenderSmoke(uiAudit.Substring("--vehicle-ui-render-smoke=".Length)); return; }
                // --ui-render-large is looked up across all arguments, in the same way as the boat
                // size flags.
                if (uiAudit.StartsWith("--ui-render-smoke=", StringComparison.OrdinalIgnoreCase))
                { Environment.ExitCode = RunUiRenderSmoke(uiAudit.Substring("--ui-render-smoke=".Length), Array.Exists(args, value => value.Equals("--ui-render-large", StringComparison.OrdinalIgnoreCase))); return; }
            }

            // --loadtest=out.png — no GPU or window: run the heavy loading-time
            // stages (world generation + spawn placement) with its progress
            // callback, and render the loading screen to a PNG so the two can
            // be checked headlessly, end to end.
            foreach (var a in args) if (a.StartsWith("--loadtest="))
            {
                // Unlike the passes above, "--loadtest=" is matched case-sensitively. The rest of
                // the argument is the output path.
                var outPath = a.Substring("--loadtest=".Length);
                // minF starts at 1 and maxF at 0, so the first callback sets both. If the callback
                // never fires, the printed range reads 1.00..0.00.
                int nSteps = 0; float minF = 1f, maxF = 0f; var msgs = new List<string>();
                var sw = Stopwatch.StartNew();
                // The constructor calls the callback with a fraction and a message. The callback
                // counts every update and records each distinct message once, in the order first
                // seen. The built simulation itself is discarded.
                _ = new Simulation(20240519, 256, 6, (f, m) => { nSteps++; if (f < minF) minF = f; if (f > maxF) maxF = f; if (!msgs.Contains(m)) msgs.Add(m); });
                // The stopwatch covers only the constructor call, so the printed time is world
                // generation plus spawn placement.
                sw.Stop();
                Console.WriteLine($"loadtest: wereld-gen+plaatsing in {sw.ElapsedMilliseconds} ms — {nSteps} updates, bereik {minF:0.00}..{maxF:0.00}, {msgs.Count} boodschappen:");
                foreach (var m in msgs) Console.WriteLine("   • " + m);
                // Both loading-screen images use fixed fractions and texts, not the values
                // measured above.
                LoadingPanel.RenderToPng(outPath, 1000, 680, 0.28f, "Landschap opbouwen: bergen, dalen, bomen & water...");
                // Every ".png" in the path is replaced. Given "out.png", the second file is
                // "out_2.png". A path without ".png" gives the same name, so the second image
                // overwrites the first.
                var outPath2 = outPath.Replace(".png", "_2.png");
                LoadingPanel.RenderToPng(outPath2, 1000, 680, 0.70f, "De wereld in beeld brengen...");
                Console.WriteLine("loadtest PNG -> " + outPath + " , " + outPath2);
                return;
            }
            // --vftest=out.png: build a simulation, stage one of each vehicle at
            // a player-relative bearing/distance, render the voertuig-zoeker
            // list to a PNG headlessly (no window) and exit.
            foreach (var a in args) if (a.StartsWith("--vftest="))
            {
                // Also a case-sensitive prefix match. Everything after '=' is the PNG path.
                var outPath = a.Substring("--vftest=".Length);
                var simv = new Simulation(20240519, 256, 6);
                // Four updates of 1/60 s each run before the player position is read as the origin
                // for the staged vehicles.
                for (int i = 0; i < 4; i++) simv.Update(new FrameInput { HotbarSet = -1 }, 1f/60f);
                var origin = simv.Player.Position;
                // Each vehicle is flagged alive and placed at a fixed offset from the player. For
                // example, the boat sits 40 units along x and 12 along z from the origin.
                simv.BoatAlive = true;       simv.BoatPos       = origin + new Vector3(40,0,12);
                simv.TrainCartAlive = true;  simv.TrainCartPos  = origin + new Vector3(-25,0,33);
                simv.HelicopterAlive = true; simv.HelicopterPos = origin + new Vector3(5,0,-60);
                simv.RocketAlive = true;     simv.RocketPos     = origin + new Vector3(-70,0,-10);
                // The airplane is 120 units above and the balloon 40 units below. Both have tiny
                // x/z offsets rather than zero, so they sit almost straight up or down from the
                // player.
                simv.AirplaneAlive = true;   simv.AirplanePos   = origin + new Vector3(0.4f,120,0.4f);
                simv.BalloonAlive = true;    simv.BalloonPos    = origin + new Vector3(0.5f,-40,0.5f);
                // The finder image's width and height come back through out parameters and are
                // passed straight to the PNG writer.
                var pix = BuildVehicleFinderImage(simv, out int tw, out int th);
                SaveRgbaAsPng(pix, tw, th, outPath);
                Console.WriteLine("vftest PNG saved");
                return;
            }
            // This is the default window size. The preset flags and --resolution= below overwrite
            // it, and the last size argument on the line wins.
            int width = 1024, height = 640;

            // persistent settings & progress
            settings = Settings.Load(Settings.DefaultPath);
            // The seed comes from saved settings unless --seed= gives a valid integer.
            int seed = settings.Seed;
            // A selftest value of 0 means no self-test. splitTest is used only together with a
            // self-test.
            int selftest = 0, splitTest = 0;
            bool btnTest = false, btnSamples = true;
            bool uiSamplesCheck = false;
            bool widgetStatusCheck = false;
            bool actionTargetStatusCheck = false;
            bool standaloneCheck = false;
            bool helpCheck = false, quickHelpCheck = false, openQuickHelp = false, dataDirCheck = false;
            bool healthCheck = false, allCheck = false, healthReport = false, openHealthReport = false;
            bool diagnoseCheck = false, diagnosticsReport = false, crashReportTest = false, crashSummaryCheck = false;
            bool crashAdviceCheck = false;
            bool supportSummaryCheck = false, supportDirCheck = false;
            bool backupDirCheck = false, backupCheck = false, backupsListCheck = false;
            bool supportBundleCheck = false, supportBundlesListCheck = false;
            bool integritySummaryCheck = false, reportsCheck = false, windowsErrorReportCheck = false;
            bool saveCheckMode = false, recoverSaveCheck = false, repairSaveCheck = false, repairSettingsCheck = false;
            bool startupRepairCheck = false;
            bool fatalTestCheck = false, unhandledTestCheck = false, lastChanceTestCheck = false, crashReportsDirCheck = false;
            bool crashReportsListCheck = false, crashReportArchiveCheck = false;
            bool accessibilityCheck = false, accessibilityReport = false, settingsProfilesList = false;
            // A value of -1 marks a cleanup as not requested. A keep count of 0 is accepted and
            // triggers the cleanup.
            int cleanupBackupsKeep = -1, cleanupSupportKeep = -1, cleanupCrashReportsKeep = -1;
            // null means the option was not given. The dispatch chain below tests each of these
            // against null.
            string verifyBackupPath = null, restoreBackupPath = null, verifySupportBundlePath = null, firewallCheckExe = null;
            string settingsProfile = null;
            bool settingsProfileBackup = true;
            bool maximizeCli = false;
            bool hostLan = false, demoPoppetjes = false;
            bool allowFirewallCli = false, firewallAllowNoElevate = false;
            // hasNameCli records whether --name= was given, because the default name is only a
            // fallback and is normalized later.
            string joinAddress = null, playerNameCli = "Telvatec";
            // Both --firewall-port= and --port= write this value. The --port= pass runs after this
            // loop, so it wins regardless of where each flag appears.
            int portCli = 7757;
            bool hasNameCli = false;
            // Main option scan. Within one argument the else-if chain stops at the first match.
            // Repeated options generally keep the last value.
            for (int i = 0; i < args.Length; i++)
            {
                var a = args[i];
                // --seed= and --viewdist= are separate if statements outside the else-if chain, so
                // their arguments still flow through the chain and match nothing there.
                if (a.StartsWith("--seed=")) { var t = a.Substring(7); if (int.TryParse(t, out int s)) seed = s; }
                // The view distance is written straight into settings and is not range-checked
                // here. ClampView further down runs before anything reads it.
                if (a.StartsWith("--viewdist=")) { var t = a.Substring(11); if (int.TryParse(t, out int v)) settings.ViewDistance = v; }
                // A bare --selftest means a count of 240. "--selftest-split=2" does not start with
                // "--selftest=", so it reaches its own branch, which sets the count to 240 and
                // clamps the split to 1..4; for example, 9 becomes 4.
                if (a == "--selftest") selftest = 240;
                else if (a.StartsWith("--selftest=")) { var t = a.Substring(11); if (int.TryParse(t, out int f)) selftest = f; }
                else if (a.StartsWith("--selftest-split=")) { var t = a.Substring(17); if (int.TryParse(t, out int sp)) { selftest = 240; splitTest = Math.Clamp(sp, 1, 4); } }
                else if (a == "--help" || a == "-h" || a == "/?") helpCheck = true;
                else if (a == "--quick-help") quickHelpCheck = true;
                else if (a == "--open-quick-help") { quickHelpCheck = true; openQuickHelp = true; }
                else if (a == "--data-dir") dataDirCheck = true;
                else if (a == "--allow-firewall") allowFirewallCli = true;
                else if (a == "--firewall-no-elevate") firewallAllowNoElevate = true;
                else if (a.StartsWith("--firewall-exe=")) firewallCheckExe = a.Substring("--firewall-exe=".Length);
                else if (a.StartsWith("--firewall-port=")) { if (int.TryParse(a.Substring("--firewall-port=".Length), out int fwPort)) portCli = fwPort; }
                else if (a == "--mousetest") { Environment.ExitCode = MouseTest(); return; }
                else if (a == "--print-version" || a == "--version")
                {
                    // The version branch, like --mousetest, returns during the scan, so arguments
                    // after it are never read.
                    Console.WriteLine(FunCraftVersion);
                    Console.WriteLine("gebouwd: " + BuildStamp);
                    Environment.ExitCode = 0;
                    return;
                }
                else if (a == "--button-test") { btnTest = true; btnSamples = true; }
                else if (a == "--button-test-nosamples") { btnTest = true; btnSamples = false; }
                else if (a == "--ui-samples-check") uiSamplesCheck = true;
                else if (a == "--widget-status") widgetStatusCheck = true;
                else if (a == "--action-target-status") actionTargetStatusCheck = true;
                else if (a == "--standalone-check" || a == "--standalone-status") standaloneCheck = true;
                else if (a == "--health-status" || a == "--health-check") healthCheck = true;
                else if (a == "--all-check" || a == "--alles-check") allCheck = true;
                else if (a == "--health-report") healthReport = true;
                else if (a == "--open-health-report") { healthReport = true; openHealthReport = true; }
                else if (a == "--diagnose" || a == "--diagnostics" || a == "--doctor") diagnoseCheck = true;
                else if (a == "--diagnostics-report") diagnosticsReport = true;
                else if (a == "--crash-report-test") crashReportTest = true;
                else if (a == "--crash-summary") crashSummaryCheck = true;
                else if (a == "--0xe0434352" || a == "--crash-advice" || a == "--application-error-help") crashAdviceCheck = true;
                else if (a == "--support-summary" || a == "--open-support-summary") supportSummaryCheck = true;
                else if (a == "--support-dir") supportDirCheck = true;
                else if (a == "--backup-dir") backupDirCheck = true;
                else if (a == "--backup-data") backupCheck = true;
                else if (a == "--list-backups") backupsListCheck = true;
                else if (a.StartsWith("--verify-backup=")) verifyBackupPath = a.Substring("--verify-backup=".Length);
                else if (a.StartsWith("--restore-backup=")) restoreBackupPath = a.Substring("--restore-backup=".Length);
                else if (a == "--support-bundle") supportBundleCheck = true;
                else if (a == "--list-support-bundles") supportBundlesListCheck = true;
                else if (a.StartsWith("--verify-support-bundle=")) verifySupportBundlePath = a.Substring("--verify-support-bundle=".Length);
                else if (a.StartsWith("--cleanup-backups=")) { if (int.TryParse(a.Substring("--cleanup-backups=".Length), out int cb)) cleanupBackupsKeep = cb; }
                else if (a.StartsWith("--cleanup-support=")) { if (int.TryParse(a.Substring("--cleanup-support=".Length), out int cs)) cleanupSupportKeep = cs; }
                else if (a.StartsWith("--cleanup-crash-reports=")) { if (int.TryParse(a.Substring(24), out int cc)) cleanupCrashReportsKeep = cc; }
                else if (a.StartsWith("--settings-profile-no-backup="))
                {
                    // This form both names the profile and turns off the backup.
                    // --no-settings-backup only ever sets false, so a combination of flags turns
                    // the backup off in any order.
                    settingsProfile = a.Substring("--settings-profile-no-backup=".Length);
                    settingsProfileBackup = false;
                }
                else if (a.StartsWith("--settings-profile=")) settingsProfile = a.Substring("--settings-profile=".Length);
                else if (a == "--no-settings-backup") settingsProfileBackup = false;
                else if (a == "--integrity-summary" || a == "--open-integrity-report") integritySummaryCheck = true;
                else if (a == "--reports") reportsCheck = true;
                else if (a == "--windows-error-report") windowsErrorReportCheck = true;
                else if (a == "--save-check") saveCheckMode = true;
                else if (a == "--recover-save") recoverSaveCheck = true;
                else if (a == "--repair-save") repairSaveCheck = true;
                else if (a == "--repair-settings") repairSettingsCheck = true;
                else if (a == "--startup-repair") startupRepairCheck = true;
                else if (a == "--fatal-test") fatalTestCheck = true;
                else if (a == "--unhandled-test") unhandledTestCheck = true;
                else if (a == "--last-chance-test") lastChanceTestCheck = true;
                else if (a == "--crash-reports-dir") crashReportsDirCheck = true;
                else if (a == "--list-crash-reports") crashReportsListCheck = true;
                else if (a == "--archive-crash-report") crashReportArchiveCheck = true;
                else if (a == "--accessibility-check") accessibilityCheck = true;
                else if (a == "--accessibility-report" || a == "--open-accessibility-report") accessibilityReport = true;
                else if (a == "--list-settings-profiles") settingsProfilesList = true;
                else if (a == "--maximize" || a == "--max") maximizeCli = true;
                else if (a == "--hd") { width = 1280; height = 720; }
                else if (a == "--fullhd" || a == "--1080p") { width = 1920; height = 1080; }
                else if (a == "--2k" || a == "--1440p") { width = 2560; height = 1440; }
                else if (a == "--4k" || a == "--2160p") { width = 3840; height = 2160; }
                else if (a.StartsWith("--resolution=") || a.StartsWith("--res="))
                {
                    // "--resolution=" is 13 characters long and "--res=" is 6. Each Substring
                    // drops its prefix.
                    var t = a.StartsWith("--resolution=") ? a.Substring(13) : a.Substring(6);
                    var p = t.Replace('X', 'x').Split('x');
                    // An uppercase X is accepted by the Replace above. The size must be within
                    // 320..7680 by 240..4320. "1920X1080" is applied, while "100x100" is silently
                    // ignored.
                    if (p.Length == 2 && int.TryParse(p[0], out int rw) && int.TryParse(p[1], out int rh)
                        && rw >= 320 && rw <= 7680 && rh >= 240 && rh <= 4320) { width = rw; height = rh; }
                }
            }
            // --host / --join=IP[:port]: LAN co-op
            foreach (var a in args)
            {
                if (a == "--host" || a == "--host-lan") hostLan = true;
                else if (a.StartsWith("--join=")) joinAddress = a.Substring(7);
                else if (a.StartsWith("--port="))
                { var t = a.Substring(7); if (int.TryParse(t, out int p)) portCli = p; }
                else if (a.StartsWith("--name="))
                { playerNameCli = a.Substring(7); hasNameCli = true; }
                else if (a == "--demo-poppetjes" || a == "--demo") demoPoppetjes = true;
            }
            // These are the headless LAN defaults. Duration is in seconds, and an autosave value
            // of 0 is kept as given.
            int lanAuditSeconds = 6;
            string lanAuditHost = "127.0.0.1";
            string lanEvidenceDir = null;
            string lanSaveFile = null;
            int lanAutosaveSeconds = 0;
            int lanExpectedReconnects = 0;
            bool lanServerAuditMode = false, lanClientAuditMode = false;
            foreach (var a in args)
            {
                // Headless options. Repeated values keep the last one, and --evidence-dir= and
                // --lan-evidence-dir= write the same variable.
                if (a == "--lan-server-headless") lanServerAuditMode = true;
                else if (a == "--lan-client-headless") lanClientAuditMode = true;
                else if (a.StartsWith("--host=")) lanAuditHost = a.Substring(7);
                else if (a.StartsWith("--duration=")) { if (int.TryParse(a.Substring(11), out int seconds)) lanAuditSeconds = Math.Clamp(seconds, 1, 900); }
                else if (a.StartsWith("--lan-evidence-dir=")) lanEvidenceDir = a.Substring("--lan-evidence-dir=".Length);
                else if (a.StartsWith("--evidence-dir=")) lanEvidenceDir = a.Substring("--evidence-dir=".Length);
                else if (a.StartsWith("--lan-save-file=")) lanSaveFile = a.Substring("--lan-save-file=".Length).Trim().Trim('"');
                else if (a.StartsWith("--lan-autosave-seconds=")) { if (int.TryParse(a.Substring("--lan-autosave-seconds=".Length), out int autosave)) lanAutosaveSeconds = Math.Clamp(autosave, 0, 300); }
                else if (a == "--lan-require-reconnect") lanExpectedReconnects = Math.Max(1, lanExpectedReconnects);
                else if (a.StartsWith("--lan-expected-reconnects=") && int.TryParse(a.Substring("--lan-expected-reconnects=".Length), out int expectedReconnects))
                    lanExpectedReconnects = Math.Clamp(expectedReconnects, 0, 20);
            }
            // The seed is written into settings before any report or tool below receives them. The
            // game path later saves settings, so the seed given with --seed= persists.
            settings.Seed = seed;
            // This runs after every argument pass, so the --viewdist= value is clamped before the
            // first reader.
            settings.ClampView();

            // From here on, precedence follows this fixed order in the code, not the position of
            // the arguments. For example, --help together with --data-dir prints only the help.
            if (allowFirewallCli)
            {
                Environment.ExitCode = PrintFirewallAllowCli(portCli, firewallCheckExe, !firewallAllowNoElevate);
                return;
            }

            if (helpCheck)
            {
                Environment.ExitCode = PrintCliHelp();
                return;
            }

            if (dataDirCheck)
            {
                Environment.ExitCode = PrintDataDirCli();
                return;
            }

            if (quickHelpCheck)
            {
                Environment.ExitCode = PrintQuickHelpCli(openQuickHelp);
                return;
            }

            // One-step settings profiles are deliberately available before any
            // game/LAN startup work. Scripts and Win+R can switch defaults or
            // save/restore profiles without hunting for settings.json.
            if (settingsProfile != null)
            {
                // Profiles receive the already-loaded settings object, including the seed given
                // with --seed=, and the backup choice from either backup switch.
                Environment.ExitCode = ApplySettingsProfileCli(settings, settingsProfile, settingsProfileBackup);
                return;
            }

            if (standaloneCheck)
            {
                Environment.ExitCode = PrintStandaloneCheckCli();
                return;
            }

            if (healthCheck)
            {
                Environment.ExitCode = PrintHealthCheckCli(settings);
                return;
            }

            if (allCheck)
            {
                Environment.ExitCode = PrintAllCheckCli(settings);
                return;
            }

            if (healthReport)
            {
                Environment.ExitCode = PrintHealthReportCli(settings, openHealthReport);
                return;
            }

            if (diagnoseCheck)
            {
                Environment.ExitCode = PrintDoctorCli(settings);
                return;
            }

            if (diagnosticsReport)
            {
                Environment.ExitCode = PrintDiagnosticsReportCli(settings);
                return;
            }

            if (crashReportTest)
            {
                Environment.ExitCode = PrintCrashReportTestCli();
                return;
            }

            if (crashSummaryCheck)
            {
                Environment.ExitCode = PrintCrashSummaryCli();
                return;
            }

            if (crashAdviceCheck)
            {
                Environment.ExitCode = PrintCrashAdviceCli();
                return;
            }

            if (supportSummaryCheck)
            {
                Environment.ExitCode = PrintSupportSummaryCli(settings);
                return;
            }

            if (supportDirCheck)
            {
                Environment.ExitCode = PrintSupportDirCli();
                return;
            }

            if (backupDirCheck)
            {
                Environment.ExitCode = PrintBackupDirCli();
                return;
            }

            if (backupCheck)
            {
                Environment.ExitCode = PrintBackupDataCli();
                return;
            }

            if (backupsListCheck)
            {
                Environment.ExitCode = PrintListBackupsCli();
                return;
            }

            if (verifyBackupPath != null)
            {
                Environment.ExitCode = PrintVerifyBackupCli(verifyBackupPath);
                return;
            }

            if (restoreBackupPath != null)
            {
                Environment.ExitCode = PrintRestoreBackupCli(restoreBackupPath);
                return;
            }

            if (supportBundleCheck)
            {
                Environment.ExitCode = PrintSupportBundleCli(settings);
                return;
            }

            if (supportBundlesListCheck)
            {
                Environment.ExitCode = PrintListSupportBundlesCli();
                return;
            }

            if (verifySupportBundlePath != null)
            {
                Environment.ExitCode = PrintVerifySupportBundleCli(verifySupportBundlePath);
                return;
            }

            if (integritySummaryCheck)
            {
                Environment.ExitCode = PrintIntegritySummaryCli(settings);
                return;
            }

            if (reportsCheck)
            {
                Environment.ExitCode = PrintReportsOverviewCli(settings);
                return;
            }

            if (windowsErrorReportCheck)
            {
                Environment.ExitCode = PrintWindowsErrorReportCli();
                return;
            }

            if (saveCheckMode)
            {
                Environment.ExitCode = PrintSaveCheckCli();
                return;
            }

            if (recoverSaveCheck)
            {
                Environment.ExitCode = PrintRecoverSaveCli();
                return;
            }

            if (repairSaveCheck)
            {
                Environment.ExitCode = PrintRepairSaveCli();
                return;
            }

            if (repairSettingsCheck)
            {
                Environment.ExitCode = PrintRepairSettingsCli(settings);
                return;
            }

            if (startupRepairCheck)
            {
                Environment.ExitCode = PrintStartupRepairCli(settings);
                return;
            }

            if (fatalTestCheck)
            {
                Environment.ExitCode = PrintFatalTestCli();
                return;
            }

            if (unhandledTestCheck)
            {
                Environment.ExitCode = PrintUnhandledTestCli(false);
                return;
            }

            if (lastChanceTestCheck)
            {
                Environment.ExitCode = PrintUnhandledTestCli(true);
                return;
            }

            if (crashReportsDirCheck)
            {
                Environment.ExitCode = PrintCrashReportsDirCli();
                return;
            }

            if (crashReportsListCheck)
            {
                Environment.ExitCode = PrintListCrashReportsCli();
                return;
            }

            if (crashReportArchiveCheck)
            {
                Environment.ExitCode = PrintArchiveCrashReportCli();
                return;
            }

            // A keep count of 0 passes the >= 0 test and runs the cleanup. Only the -1 sentinel
            // skips it.
            if (cleanupBackupsKeep >= 0)
            {
                Environment.ExitCode = PrintCleanupBackupsCli(cleanupBackupsKeep);
                return;
            }

            if (cleanupSupportKeep >= 0)
            {
                Environment.ExitCode = PrintCleanupSupportCli(cleanupSupportKeep);
                return;
            }

            if (cleanupCrashReportsKeep >= 0)
            {
                Environment.ExitCode = PrintCleanupCrashReportsCli(cleanupCrashReportsKeep);
                return;
            }

            if (widgetStatusCheck)
            {
                Environment.ExitCode = PrintWidgetStatusCli(settings);
                return;
            }

            if (actionTargetStatusCheck)
            {
                Environment.ExitCode = PrintActionTargetStatusCli(settings);
                return;
            }

            if (accessibilityCheck)
            {
                Environment.ExitCode = PrintAccessibilityCheckCli(settings);
                return;
            }

            if (accessibilityReport)
            {
                Environment.ExitCode = PrintAccessibilityReportCli(settings);
                return;
            }

            if (settingsProfilesList)
            {
                Environment.ExitCode = PrintSettingsProfilesCli();
                return;
            }

            // The self-test and both button checks use a world height of 256 and the clamped view
            // distance. They take precedence over the headless LAN modes.
            if (selftest > 0) { Environment.ExitCode = SelfTest(settings.ViewDistance, 256, seed, selftest, splitTest); return; }
            if (btnTest) { Environment.ExitCode = ButtonCoverageTest(seed, 256, settings.ViewDistance, btnSamples); return; }
            // The UI samples check is the button coverage test with samples forced on, preceded by
            // a heading line.
            if (uiSamplesCheck) { Console.WriteLine("FunCraft UI samples check"); Environment.ExitCode = ButtonCoverageTest(seed, 256, settings.ViewDistance, true); return; }
            // Headless LAN test without a window: `--lan-server-headless`
            // hosts a room on --port for --duration seconds;
            // `--lan-client-headless --host=... --port=...` joins it.
            if (lanServerAuditMode)
            {
                // The headless server listens on the port resolved from --port= or
                // --firewall-port=, otherwise 7757, and uses the evidence, save and autosave
                // options from the headless pass.
                Environment.ExitCode = LanServerHeadless(portCli, lanAuditSeconds, seed, lanEvidenceDir, lanSaveFile, lanAutosaveSeconds);
                return;
            }
            if (lanClientAuditMode)
            {
                // The headless client uses "Tester" unless --name= was given. The expected
                // reconnect count is forwarded for the client to compare against.
                Environment.ExitCode = LanClientHeadless(lanAuditHost, portCli, lanAuditSeconds, seed, lanEvidenceDir,
                    hasNameCli ? playerNameCli : "Tester", lanExpectedReconnects);
                return;
            }

            // This state is cleared here before the window and game loop start.
            fatalMsg = null;
            // The city-life object is created before the try whose finally disposes it. Every exit
            // path below, including the early return after the window closes during loading, ends
            // with its disposal.
            liveCityLife = new NativeCityLife(Log);
            try
            {
            // The per-session fields are reset here. The values left over from any earlier run do
            // not carry into this session.
            lastAttractionConnectionGeneration = -1;
            prevCoopStartReq = 0;
            // All per-player HUD caches below have five entries, and they are reset together.
            previousActivityHud = new string[5];
            firewallAutoEnsured = false;
            gamesRecommendedPrev = false; gamesNearestPrev = false; gamesCyclePrev = false; gamesClearPrev = false;
            p3PlacePrev = false; p4PlacePrev = false;
            p3HotbarPreviousPrev = p3HotbarNextPrev = p4HotbarPreviousPrev = p4HotbarNextPrev = false;
            // Force the first collection/score refresh.
            collectionHudClock = 0.5;
            // Compass last-committed state: nothing drawn yet.
            lastCompassHudName = null;
            lastCompassHudInstruction = null;
            // A distance of -1 in meters marks a compass that has not been drawn yet.
            lastCompassHudMeters = -1;
            // −1 = Hotbar-deel nog nooit getekend, zodat de
            // eerste frame altijd commiteert.
            selectedHudIndices = new[] { -1, -1, -1, -1, -1 };
            selectedHudEditions = new WorldEdition[5];
            selectedHudPartStates = new BrickPartSelection[5];
            selectedHudPrefabStates = new BrickPartPrefabSelection[5];
            selectedHudTownSetStates = new RealTownSetSelection[5];
            selectedHudCakeStates = new BlockType[5];
            selectedHudCakePendingStates = new bool[5];
            // The crafted-item cache starts at -1 per slot, like the hotbar indices, while its
            // counts start at 0.
            selectedHudCraftedStates = new[] { -1, -1, -1, -1, -1 };
            selectedHudCraftedCounts = new int[5];
            selectedHudCompactModes = new bool[5];
            lastRocketDestinationButtons = null;
            lastBoatPromptVisible = false;
            lastBoardingVehicleLabel = null;
            lastFigureActionLabel = null;
            lastCircuitSettingsLabel = null;
            vehicleButtonFinderOpen = null;
            vehicleButtonLocalPlayers = -1;
            splitVehicleHudClock = 0.25;
            lastSplitVehicleOwners = -1;
            lastSplitPostureHudState = -1;
            menuBtnBuiltOnce = false;
            menuBtnPointerMode = false;
            _lastPlaceTargetKey = -1;
            // rocketDestinationPrev, like prevDigit later, holds ten edge flags.
            rocketDestinationPrev = new bool[10];
            try
            {
            // This inner try/catch turns any startup or loop exception into a logged fatal
            // message, shown after all resources are disposed.
            Log($"start  seed={seed}  view={settings.ViewDistance}");
            // SetHighDpiMode has to run before the first window is created, so it comes before the
            // GameForm constructor.
            Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
            // The window is created at the size resolved from the presets or from --resolution=.
            form = new GameForm(width, height);
            try
            {
              // The form is shown and activated before the heavy initialization, so the loading
              // panel has a visible window to paint in.
              form.Show(); form.Activate();
              if (maximizeCli) form.WindowState = FormWindowState.Maximized;

              // Render the loading screen before graphics/audio initialization.
              var loadPanel = new LoadingPanel();
              // BringToFront keeps the panel above anything else that is added to the form's
              // controls.
              form.Controls.Add(loadPanel); loadPanel.BringToFront();
              loadPanel.Set(0.04f, "De wereld wordt gemaakt...");
              // DoEvents pumps pending window messages so the panel actually paints before the
              // blocking device setup.
              Application.DoEvents();

              // The atlas is sized from the saved texture quality. The device log line below
              // reports its final dimensions and upscale factor.
              var atlasDesc = new TextureAtlas(settings.TextureQuality);
              // Each resource from here down gets its own try/finally. Cleanup runs in reverse
              // order: renderer, surface, audio, device, form.
              gd = new GraphicsDevice(atlasDesc, software: false);
              try
              {
                Log($"device {(gd.IsWarp ? "WARP (software)" : "Hardware")}  atlas {atlasDesc.Width}×{atlasDesc.Height} (×{atlasDesc.UpscaleFactor})");
                audio = new AudioEngine();
                try
                {
                  Log("audio " + (audio.Available ? "ON" : "off (no device)"));
                  // Supersampling: off-screen target at scale% of the window (output stays full).
                  int rw = Math.Max(64, form.ClientSize.Width * settings.RenderScalePct / 100);
                  int rh = Math.Max(64, form.ClientSize.Height * settings.RenderScalePct / 100);
                  // The swap chain is bound to the form's window handle at the scaled size.
                  surf = new SwapChainSurface(gd, form.Handle, rw, rh);   // swap-chain
                  try
                  {
                    Log($"render scale {settings.RenderScalePct}% → {rw}×{rh}");
                    // The renderer takes the soft-edge option from the saved settings.
                    rend = new WorldRenderer(gd) { SoftEdgesEnabled = settings.SoftEdgesEnabled };
                    try
                    {
                        // Prebuild the static overlays ONCE (GDI+), off the per-frame path.
                        try { var hp = BuildHelpImage(0, 1000, HelpHeight(0), out int hpw, out int hph); rend.SetHelpImage(hp, hpw, hph); }
                        catch (Exception exh) { Log("help image: " + exh.Message); }
                        // Each overlay group sits in its own try, so a failure only logs and
                        // leaves that overlay unset; startup continues. Split labels are built for
                        // slots 1 to 4.
                        try { for (int slot = 1; slot <= 4; slot++) { var lp = BuildSplitLabelImage(slot, out int lw, out int lh); rend.SetSplitLabelImage(slot, lp, lw, lh); } }
                        catch (Exception exs) { Log("split label image: " + exs.Message); }
                        try { var lp = BuildMapLegendImage(out int lw, out int lh); rend.SetMapLegendImage(lp, lw, lh); }
                        catch (Exception exl) { Log("map legend image: " + exl.Message); }

                        // The real progress callback then advances the same progress bar.
                        loadPanel.Set(0.18f, "Tekenkracht starten...");
                        // 0.18 is also the starting point of the animated bar in the wait loop
                        // below.
                        Application.DoEvents();

                        form.Text = "FunCraft - een eindeloze wereld wordt gemaakt, even geduld...";
                        Application.DoEvents();
                        // This stopwatch times the background world build up to the point where
                        // the spawn area is ready.
                        var swLoad = Stopwatch.StartNew();
                        // Background simulation is prepared after the GPU and UI are live and
                        // reports its real phase progress back to the open loading window.
                        int worldSeed = SaveGame.PeekSeed(SaveGame.DefaultPath) ?? seed;
                        // The save's seed and height take precedence over --seed= and the default
                        // of 256. With no readable value, the CLI seed and 256 are used.
                        int worldHeight = SaveGame.PeekWorldHeight(SaveGame.DefaultPath) ?? 256;
                        // An unreadable edition next to an existing save fails closed
                        // rather than being silently rewritten as a new world.
                        WorldEdition worldEdition = (SaveGame.PeekWorldEdition(SaveGame.DefaultPath)
                            ?? ((File.Exists(SaveGame.DefaultPath) || File.Exists(SaveGame.DefaultPath + ".bak"))
                                ? throw new IOException("De opgeslagen wereldeditie is onbekend of beschadigd.")
                                : WorldEdition.Classic));
                        // Non-Parts editions always use layout 9. A Parts save without a readable
                        // layout version throws, and the outer catch turns that into the fatal
                        // message.
                        int partsLayoutVersion = worldEdition != WorldEdition.Parts
                            ? 9
                            : (SaveGame.PeekPartsLayoutVersion(SaveGame.DefaultPath)
                               ?? throw new IOException("De opgeslagen onderdelenindeling is onbekend of beschadigd."));
                        // The build task writes Frac and Msg to this shared object, and the UI
                        // thread polls them in the loop below.
                        LoadProgress loadProg = new LoadProgress();
                        // The build runs on the thread pool while the UI thread keeps pumping
                        // messages. session = this gives the builder access to this GameLoop.
                        var buildTask = Task.Run(new WorldLoad { loadProg = loadProg, worldSeed = worldSeed, worldHeight = worldHeight,
                            worldEdition = worldEdition, partsLayoutVersion = partsLayoutVersion, session = this }.BuildWorld);
                        // Keep UI/input alive while the simulation completes. Its
                        // callback advances toward each completed phase; the visual
                        // value deliberately cannot pass the actual phase fraction.
                        float displayedFrac = 0.18f;
                        // This loop keeps input and painting alive until the task finishes or the
                        // window is closed.
                        while (!buildTask.IsCompleted)
                        {
                            float target = loadProg.Frac;
                            // The bar closes 18% of the gap each tick plus a small creep. From
                            // 0.18 toward a target of 0.5, it moves 0.18 + 0.32×0.18 + 0.0012 =
                            // 0.2388.
                            displayedFrac += (target - displayedFrac) * 0.18f + 0.0012f;
                            // The creep may lead the real phase fraction by at most 0.05, and the
                            // bar never passes 0.985 before the build completes.
                            if (displayedFrac > target + .05f) displayedFrac = target + .05f;
                            if (displayedFrac > .985f) displayedFrac = .985f;
                            loadPanel.Set(displayedFrac, loadProg.Msg);
                            Application.DoEvents();
                            // Sleeping 16 ms gives roughly 60 panel updates per second.
                            Thread.Sleep(16);
                            // Leaving the loop on close does not cancel the build. GetResult below
                            // still waits for the task to finish.
                            if (form.IsDisposed) break;
                        }
                        // GetResult blocks until the task completes and rethrows the task's own
                        // exception, not an AggregateException, into the outer catch.
                        sim = buildTask.GetAwaiter().GetResult();
                        // The window was closed while the world was still loading.
                        if (form.IsDisposed) return;
                        // The name is always normalized, whether it comes from --name or from the
                        // save. "Telvatec" is the fallback.
                        sim.PlayerName = hasNameCli ? NetworkPlayerName.Normalize(playerNameCli, "Telvatec") : NetworkPlayerName.Normalize(sim.PlayerName, "Telvatec");
                        // This logs the time measured since the swLoad stopwatch started.
                        Log($"spawn area streamed in {swLoad.ElapsedMilliseconds} ms");
                        loadPanel.Set(1.0f, "Klaar! Veel plezier! 🎮");
                        Application.DoEvents();
                        // The brief pause keeps the full bar visible before the panel is removed
                        // and disposed.
                        Thread.Sleep(140);
                        form.Controls.Remove(loadPanel); loadPanel.Dispose();

                        // Persistent settings are applied to the loaded simulation. Saving right
                        // after writes settings.json with the current seed and any clamped values.
                        ApplyPersistentSettingsToSim(sim, settings);
                        settings.Save(Settings.DefaultPath);
                        // The simulation gets the resolved LAN port, so in-game hosting uses the
                        // same port as the command line.
                        sim.LanPort = portCli;
                        // ForceNoWarp is set from the saved RdpMouseMode option.
                        form.ForceNoWarp = settings.RdpMouseMode;

                        // demoConfig stays null unless --demo or --demo-poppetjes was given.
                        demoConfig = demoPoppetjes ? BuildDemoPoppetjes() : null;
                        if (demoConfig != null) { sim.LastCraft = "🎉 Demo-mode: 4 vriendjes om je heen — kijk hoe ze dansen!"; Log("demo-poppetjes ingeschakeld"); }

                        // Network objects start null. At most one of them is created below,
                        // depending on --host or --join=.
                        netServer = null; netClient = null;
                        remotePlayerSmoother = new RemotePlayerSmoother();
                        // The host and client queues are separate instances with the same
                        // argument, and both overflow flags start false.
                        blockChanges = new PendingBlockDeltaQueue(640000); clientBlockChanges = new PendingBlockDeltaQueue(640000);
                        hostBlockChangesOverflowed = clientBlockChangesOverflowed = false;
                        snapshotClock = 0; lanStatusClock = lanGamesRefreshClock = 0; lastNetClientCount = 0; lastNetConnectionGeneration = 0; lastLanClientSlot = -1; lanRemotePlayersStale = false;
                        // A remaining count of -1 means no world sync has started yet, which is
                        // distinct from 0 remaining.
                        lanWorldIdentityConfirmed = false; lanWorldSyncTotal = 0; lanWorldSyncRemaining = -1;
                        // The mask keeps 30 bits, so the value is never negative even after
                        // TickCount wraps. Max(1, …) turns a masked 0 into 1.
                        pendingEntityActionSequence = Math.Max(1, Environment.TickCount & 0x3FFFFFFF);
                        pendingEntityActionId = pendingEntityActionKind = pendingEntityActionValue = 0;
                        // The applied-sequence map starts empty for the new session.
                        appliedEntityActionSequences = new Dictionary<int, int>();
                        // baseline current request counters (consume any startup-time requests)
                        prevLanHostReq = sim.LanHostRequests;
                        prevLanJoinReq = sim.LanJoinLocalRequests;
                        prevLanJoinAddressPromptReq = sim.LanJoinAddressPromptRequests;
                        prevLanNamePromptReq = sim.LanNamePromptRequests;
                        prevLanCopyJoinCodeReq = sim.LanCopyJoinCodeRequests;
                        prevLanDiscoverHostReq = sim.LanDiscoverHostRequests;
                        prevLanJoinRemoteReq = sim.LanJoinRemoteRequests;
                        prevLanDisconnectReq = sim.LanDisconnectRequests;
                        prevLanFirewallReq = sim.LanFirewallRequests;
                        // No discovery task is running at startup.
                        lanDiscoveryTask = null;

                        // Both LAN requests are cleared, so neither the host branch nor the join
                        // branch below runs. The reason is logged and shown as the LAN status.
                        if (sim.World.CustomLandscape && (hostLan || joinAddress != null))
                        {
                            // An own-city landscape exists only on this computer,
                            // so a LAN start with it is refused.
                            Log("Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.");
                            sim.LanStatus = "Een eigen stad kun je niet via LAN delen: alleen jouw computer kent dit landschap.";
                            hostLan = false; joinAddress = null;
                        }
                        if (hostLan)
                        {
                            // The server is started on the resolved port before block changes are
                            // routed to it.
                            netServer = new NetServer(portCli);
                            netServer.Start();
                            // From this point, every world block change is handed to
                            // QueueHostBlock for broadcast.
                            sim.World.OnBlockChanged = QueueHostBlock;
                            var ips = NetServer.GetLocalIPs();
                            Log($"🌐 HOST: {netServer.Status}  IPs: {String.Join(", ", ips)}");
                            sim.LastCraft = $"🌐 Host AAN — poort {portCli}";
                            form.Text = $"FunCraft - HOST ({string.Join("/", ips)}:{portCli})";
                            // The host status starts with zero connected clients, and the lobby is
                            // marked dirty so it redraws.
                            sim.LanStatus = Simulation.LanHostStatus(0);
                            sim.LanLobbyDirty = true;
                        }
                        else if (joinAddress != null)
                        {
                            netClient = new NetClient();
                            // The shared attraction and ride state is reset before connecting, and
                            // the generation is set to -1 so the first connection counts as new.
                            sim.ResetNetworkWorldAttractions();
                            sim.ResetNetworkThemeParkRide();
                            lastAttractionConnectionGeneration = -1;
                            string host = joinAddress; int p = portCli;
                            int colon = joinAddress.IndexOf(':');
                            if (colon > 0) { host = joinAddress.Substring(0, colon); if (int.TryParse(joinAddress.Substring(colon + 1), out int jp)) p = jp; }
                            // The client connects with the player name already normalized above.
                            netClient.ConnectWithReconnect(host, p, sim.PlayerName);
                            // The address is stored as host:port, with the resolved port always
                            // written out.
                            sim.LanLastJoinAddress = host + ":" + p;
                            // Local block changes are queued for the host through
                            // QueueClientBlock.
                            sim.World.OnBlockChanged = QueueClientBlock;
                            Log($"🌐 JOIN: {netClient.Status}");
                            sim.LastCraft = $"🌐 Connecting → {host}:{p}";
                            form.Text = $"FunCraft - CLIENT -> {host}:{p}";
                            sim.LanStatus = netClient.Status;
                            sim.LanLobbyDirty = true;
                        }

                        // first-run onboarding: a tiny welcome wizard
                        if (!settings.TutorialShown)
                        {
                            // Opening the welcome wizard and marking it dirty makes it draw on the
                            // first frame.
                            sim.WelcomeOpen = true; sim.WelcomeDirty = true;
                            sim.LastCraft = "👋 Welkom in FunCraft!";
                            // Settings are saved right away, so the wizard is shown only once even
                            // if the session ends abnormally.
                            settings.TutorialShown = true; settings.Save(Settings.DefaultPath);
                            Log("first run -> showing welcome wizard");
                        }
                        else sim.LastCraft = $"🌈 Welkom terug {sim.PlayerName}! Dag {sim.DayNumber} — succes met bouwen!";

                        Log($"world ready (endless, view {settings.ViewDistance}), entering loop");

                        // All key-edge flags are cleared, so a key held during loading does not
                        // fire as a fresh press on the first frame.
                        flyEdge = lbEdge = rbEdge = mbEdge = pgUpPrev = pgDnPrev = pPrev = cPrev = iPrev = oPrev = tPrev = jPrev = false; tHeld = 0; rPrev = bPrev = nPrev = f1Prev = f2Prev = f3Prev = mPrev = xPrev = yPrev = vPrev = qPrev = false;
                        gamesRecommendedPrev = gamesNearestPrev = gamesCyclePrev = gamesClearPrev = false;
                        mountCdFrames = 0;
                        // The snowball frame counter starts at 99, not at zero, so the first throw needs no wait.
                        gUpFrames = 99;
                        homePrev = f5Prev = f9Prev = lPrev = uPrev = f4Prev = f6Prev = hPrev = zPrev = f7Prev = f8Prev = insertPrev = semicolonPrev = tabPrev = f10Prev = f11Prev = f12Prev = backtickPrev = obracketPrev = cbracketPrev = commaPrev = periodPrev = periodPaintPrev = lbrkPrev = rbrkPrev = false;
                        menuNavigation = new MenuNavigationState(); menuButtonBounds = new List<MenuBounds>();
                        menuPointer = default; menuPointerKnown = false;
                        apostrofPrev = backslashPrev = slashPrev = emote0Prev = emoteMinusPrev = emotePlusPrev = emoteBracketPrev = false;
                        p2BreakPrev = p2PlacePrev = p2PickPrev = p2FlyPrev = p2PlusPrev = p2MinusPrev = p2MountPrev = f6Prev2 = false;   // Player 2
                        p3MountPrev = p4MountPrev = false;
                        p3PlacePrev = p4PlacePrev = false;
                        escPrevOverlay = false;
                        questHudClock = 0; lastInteractHintVersion = -1;
                        vfFrameC = 0; vfWasOpen = false; vfKeyPrev = false; colKeyPrev = false;
                        prevTreasurePickups = 0;
                        // A value of -1 for the cached versions and score forces the first draw of
                        // these cached overlays.
                        lastCraftFxVersion = lastScoreShown = -1; scoreFrameC = 0; scoreBuiltOnce = false;   // dirty-cached overlays
                        craftFxShownUntil = -1;
                        lastCraftMsgVersion = 0; msgShownUntil = -1;   // dirty-cached craft message
                        totalElapsed = 0; fpsFrames = 0; fps = 0; fpsClock = 0;
                        // currentSeed takes the world's own seed, which can come from the save
                        // rather than from --seed=.
                        currentSeed = sim.WorldSeed;
                        // The counters are baselined to the loaded simulation, so values from a
                        // save are not treated as new events.
                        lastSave = 0; prevHotbar = sim.HotbarIndex; avdCooldown = 6; _splitscreenScaleDone = false;
                        prevPlace = sim.PlaceCount; prevBreak = sim.BreakCount; prevCraft = sim.CraftCount; prevStars = sim.Stars;
                        prevSnow = sim.SnowballsThrown; prevFish = sim.FishCaught; prevHouses = sim.HousesBuilt; prevFly = sim.Player.Flying;
                        prevSensSel = sim.SensitivitySel; prevVdSel = sim.ViewDistanceSel;
                        // A stored percentage or quality that is not in the step list gives
                        // IndexOf -1, and Max turns that into the first step.
                        sim.RenderScaleSel = Math.Max(0, Array.IndexOf(Settings.RenderScaleSteps, settings.RenderScalePct));
                        sim.TextureQualitySel = Math.Max(0, Array.IndexOf(Settings.TextureQualitySteps, settings.TextureQuality));
                        sim.GraphicsPresetSel = settings.GraphicsPreset;
                        // The prev copies match the selections just set, so no settings change is
                        // detected on the first frame.
                        prevRenderScale = sim.RenderScaleSel; prevTexQual = sim.TextureQualitySel; prevPreset = sim.GraphicsPresetSel;
                        prevResSel = sim.WindowResolutionSel; prevMaxReq = sim.MaximizeRequests; prevReseedReq = sim.WorldReseedRequest; prevHomeReq = sim.HomeWarpRequest;
                        pSnow = pParty = pTame = pMount = pWay = pSleep = pFish = pHunt = pHouse = pPhoto = pWand = pCraft = pMini = pBook = pFly = pRec = pSave = pShooAnimals = pLoad = pZoomIn = pZoomOut = pReset = pWStrength = pDayLen = pTShiftF = pTShiftB = 0;
                        // Each entry holds a width, a height and a display label.
                        resPresets = new (int, int, string)[] { (1280,720,"HD 1280×720"),(1920,1080,"Full HD 1920×1080"),(2560,1440,"2K 2560×1440"),(3840,2160,"4K 3840×2160"),(1024,640,"klein 1024×640") };
                        // Event counters are copied from the simulation, so only events after this
                        // point differ from their prev value.
                        prevFanfares = sim.FanfareEvents; prevDoubleJumps = sim.DoubleJumpEvents; prevBombTicks = sim.BombTicks;
                        prevFootsteps = sim.FootstepTicks; prevWaterChanges = sim.WaterStateChanges; prevSnowImpacts = sim.SnowballImpacts;
                        prevSpringBounces = sim.SpringpadBounces; prevNoteHits = sim.NoteHits;
                        // tipIndex and tipClock start at 0, so the first tip in this list is shown
                        // first.
                        tips = new[]{"I = hulp",
                            "H = jouw statistieken", "Z = opdrachten van vandaag", "R = receptenboek (210 combinaties)", "M = mini-kaartje",
                            "F7 = dieren-boek",
                            "L = vissen   ·   G = sneeuwbal", ".  = verf het aangewezen blok (kies eerst een wol-kleur)",
                            "V = voertuigen zoeken   ·   linker Shift+E = feestje   ·   F4 = dagboek",
                            "T = tem het diertje voor je   ·   X = erop stappen",
                            "B = markering   ·   Home = naar startpunt",
                            "U = tijd 1× / 2× / 3×   ·   N = slapen (nacht)",
                            "F5 / F9 = handmatig opslaan / herladen",
                            "O = instellingen (weer, tijd, wereld)",
                            "Wol = trampoline   ·   Taart: rechtsklik eten",
                            "Vuurwerk-bom: structuur \"Vuurwerk-bom\" plaatsen!",
                            "Kijk uit naar DORPSBEWONERS — ze harken, bouwen, schilderen...", "Zoek een Boer met 🌾, Bouwer met 🧱, Bakker met 🍰 boven hun hoofd"}; tipIndex = 0; tipClock = 0;
                        // Hold timers, the frame counter, the error count and the photo state all
                        // start from zero.
                        lbHold = rbHold = 0; qHold = eHold = 0; frame = 0; errCount = 0; photoSurf = null; photoCount = 0;
                        prevDigit = new bool[10];
                        // last = 0 lines up with the fresh stopwatch, so the first frame may run
                        // immediately. fatal = false re-arms the idle handler.
                        clock = Stopwatch.StartNew(); last = 0; fatal = false;
                        // The frame loop hands the start's arguments on to the update installer.
                        this.args = args;
                        // The mouse is captured only once the world is ready and the loop is about
                        // to start.
                        form.CaptureMouse();
                        // idle-driven frames; per-frame logic in Loop
                        EventHandler onIdle = null;   // captured below for self-unhook on close
                        onIdle = new EventHandler((_, __) =>
                        {
                            // Once fatal is set, further Idle events return at once while
                            // Application.Exit shuts the loop down.
                            if (fatal) return;
                            // Idle is raised once per empty queue: frames run on until a message
                            // waits, which Windows Forms handles before raising Idle again.
                            while (!fatal && !form.IsDisposed && !MessagePending())
                            try
                            {
                                while (clock.Elapsed.TotalSeconds - last < 1.0 / 60.0) Thread.Sleep(1);  // 60 Hz
                                // The Sleep(1) wait above caps frames at 60 per second, measured
                                // against last. The try is the whole body of the while loop, so a
                                // thrown frame ends only that iteration.
                                RunFrame();
                            }
                            catch (Exception ex)
                            {
                                // errCount is compared with 5 below.
                                errCount++;
                                // The full stack trace goes to the log for every frame fault.
                                Log($"FRAME FAULT #{errCount}: {ex.Message}\n{ex.StackTrace}");
                                // Reset terug naar een bekende goede toestand zodat een vervolgfout NIET het venster onder de gebruiker wegslaat
                                totalElapsed = 0; last = clock.Elapsed.TotalSeconds; flyEdge = lbEdge = rbEdge = mbEdge = pgUpPrev = pgDnPrev = pPrev = cPrev = iPrev = oPrev = tPrev = jPrev = rPrev = bPrev = nPrev = f1Prev = f2Prev = f3Prev = mPrev = xPrev = yPrev = vPrev = qPrev = gamesRecommendedPrev = gamesNearestPrev = gamesCyclePrev = gamesClearPrev = false; mountCdFrames = 0;
                                // Key edges and menu navigation go back to their start state, and
                                // last moves to now, so the next frame does not see a large time
                                // step.
                                homePrev = f5Prev = f9Prev = false;
                                menuNavigation = new MenuNavigationState();
                                // At the fifth fault, a crash report is written with the launch
                                // arguments. Any failure while writing it is swallowed.
                                if (errCount >= 5) try { WriteSyntheticCrashReport("FRAME FAULT", string.Join(" ", args), ex.GetType().FullName + ": " + ex.Message, synthetic: false); } catch { }
                                // fatal stops further frames, and Application.Exit ends the
                                // message loop that Application.Run is pumping.
                                if (errCount >= 5) { fatal = true; Log("te veel fouten — opgegeven, zodat het desktop veilig blijft"); try { System.Windows.Forms.Application.Exit(); } catch { } }
                            }
                        });
                        // From here on, frames run only from Application.Idle.
                        System.Windows.Forms.Application.Idle += onIdle;
                        // Close handlers run in subscription order, so Idle is unhooked before the
                        // WorldLoad close handler runs.
                        form.FormClosed += (_, __) =>
                        {
                            // Stop the per-frame update before the form/surface/
                            // device chain disposes.
                            if (onIdle != null) System.Windows.Forms.Application.Idle -= onIdle;
                        };
                        // Closing the window keeps the progress made since the last save.
                        form.FormClosed += new WorldLoad { onIdle = onIdle, session = this }.OnFormClosed;
                        // Hoge resolutiefrequentie voor nauwkeurigere timing (belangrijk met het 60 FPS-plafond).
                        bool fine = BeginFineTimer();
                        // Run blocks until the form closes. The finally ends the fine timer even
                        // if Run throws.
                        try { System.Windows.Forms.Application.Run(form); } finally { EndFineTimer(fine); }
                        // Photo and network resources are released before the renderer, surface,
                        // audio, device and form.
                        photoSurf?.Dispose(); netServer?.Dispose(); netClient?.Dispose();
                        Log("loop exited");
                    }
                    finally { rend?.Dispose(); }
                  }
                  finally { surf?.Dispose(); }
                }
                finally { audio?.Dispose(); }
              }
              finally { gd?.Dispose(); }
            }
            finally { form?.Dispose(); }
            }
            catch (Exception ex)
            {
                // Exceptions from the window setup, the world load or Application.Run end up here,
                // after all the inner finally blocks have disposed their resources.
                Log("FATAL: " + ex);
                // The message is kept so it can be shown once the form is gone.
                fatalMsg = "FunCraft fout:\n\n" + ex.Message;
                // Writing the crash report is best-effort, so a failure here cannot hide the
                // original fault.
                try { WriteSyntheticCrashReport("FATAL MAIN", string.Join(" ", args), ex.GetType().FullName + ": " + ex.Message, synthetic: false); } catch { }
            }
            // The box is shown only after a fatal error, with every graphics resource already
            // disposed. Any failure to show it is ignored.
            if (fatalMsg != null) { try { MessageBox.Show(fatalMsg, "FunCraft", MessageBoxButtons.OK, MessageBoxIcon.Information); } catch { } }
            }
            finally { liveCityLife?.Dispose(); }
        }
        }
    }
}
