/*
 * Renders each UI screen and HUD layout of the game into an offscreen surface for several display
 * profiles, saves every frame as a PNG and writes a text report; the result is 0 when no check
 * failed and 1 otherwise. RunUiRenderSmoke builds one simulation, one software graphics device and
 * one renderer, then for each profile creates a surface, builds panel images, uploads them to the
 * renderer and draws frames through DrawGameplayFrame. CountChangedPixels compares two captures
 * inside one region of a centred panel. The simulation, the settings object and static renderer
 * fields such as UiScale and the viewport context carry over from one audit to the next, so the
 * order of the steps matters. The outer finally resets those statics.
 */
using ValteTor.Core;
using ValteTor.Render;
using ValteTor.Ui;
using NAudio.Wave;
using System.Linq;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
#region UI audit
    /// <summary>
    /// largeDisplays picks six large or rescaled profiles in subfolders; without it, two small
    /// profiles write straight into outputDirectory.
    /// </summary>
    private static int RunUiRenderSmoke(string outputDirectory, bool largeDisplays = false)
    {
        // Console output is switched to UTF-8 before any line is written.
        SetConsoleUtf8BestEffort();
        try
        {
            // Surrounding whitespace is trimmed first, then quotes, so an argument such as ` "out"
            // ` becomes out before it is made absolute.
            string directory = Path.GetFullPath(outputDirectory.Trim().Trim('"'));
            Directory.CreateDirectory(directory);
            // One simulation serves every profile and every audit; each step below mutates it, and
            // later steps see those changes.
            var simulation = new Simulation(20240519, 256, 3);
            // The welcome screen is closed so ordinary frames don't show it; the welcome panel is
            // audited on its own further down.
            simulation.DistantTerrain = false; simulation.WelcomeOpen = false; var settings = new Settings();
            simulation.SetViewDistance(3);
            // One update runs at a 60 Hz step before anything renders, so the simulation has a
            // first frame of state.
            simulation.Update(new FrameInput { HotbarSet = -1 }, 1f / 60f);
            // A software device is requested; the report's first line records whether the device
            // is WARP or hardware.
            using var graphics = new GraphicsDevice(new TextureAtlas(), software: true);
            using var renderer = new WorldRenderer(graphics);
            // UiScale is static; it starts at 1 here, is raised only briefly in the HUD loop, and
            // is set back to 1 in the outer finally.
            WorldRenderer.UiScale = 1f;
            var report = new StringBuilder();
            report.AppendLine("device=" + (graphics.IsWarp ? "WARP" : "Hardware"));
            // Every failed check from every profile adds to this count; the exit code and the
            // final console line depend only on whether it is zero.
            int failures = 0;

            (int width, int height, int physicalWidth, int physicalHeight, int dpi, string folder)[] sizes = largeDisplays
                ? [
                    (1920, 1080, 1920, 1080, 96, "fullhd"),
                    (5120, 2880, 5120, 2880, 96, "5k"),
                    (5120, 1440, 5120, 1440, 96, "5k-ultrawide"),
                    (1920, 1080, 960, 540, 144, "fullhd-dpi150-render50"),
                    (1920, 1080, 2880, 1620, 96, "fullhd-render150"),
                    (5120, 2880, 2560, 1440, 192, "5k-dpi200-render50"),
                ]
                : [(1280, 720, 1280, 720, 96, ""), (960, 540, 960, 540, 96, "")];
            // Each profile gives the logical client size, the physical surface size, the dpi and a
            // subfolder. For example, fullhd-dpi150-render50 reports a 1920x1080 client but
            // renders into a 960x540 surface at 144 dpi, and its files carry the physical size,
            // 960x540.
            foreach (var size in sizes)
            {
                // An empty folder keeps the two small profiles in the root directory; their files
                // still differ by the physical size in their names.
                string profileDirectory = size.folder.Length == 0 ? directory : Path.Combine(directory, size.folder);
                Directory.CreateDirectory(profileDirectory);
                // The static viewport context must match the surface created next, because panel
                // placement and the HUD rects read from it.
                WorldRenderer.SetUiViewportContext(size.width, size.height, size.physicalWidth, size.physicalHeight, size.dpi);
                report.AppendLine($"profile={size.folder} client={size.width}x{size.height} surface={size.physicalWidth}x{size.physicalHeight} dpi={size.dpi}");
                // The surface belongs to this profile only and is disposed in the inner finally,
                // even when an audit throws.
                var surface = new OffscreenSurface(graphics, size.physicalWidth, size.physicalHeight);
                try
                {
                    int imageW, imageH;

                    // A passing check writes nothing. A failing one adds one to failures and a
                    // line with its name and the physical size.
                    void Check(bool passed, string name)
                    {
                        if (passed) return;
                        failures++;
                        report.AppendLine($"{name}-{size.physicalWidth}x{size.physicalHeight}: FAIL");
                    }

                    // Renders into this profile's surface; split draws four local players in
                    // quadrants.
                    void RenderGameplay(bool split) => DrawGameplayFrame(renderer, surface, simulation, split);

                    // Audit sets the scene up, builds the panel, hands it to the renderer, renders the
                    // frame (split four ways when complete) and saves it as id-WxH.png in this
                    // profile's folder. The panel must hold the pixels of the size it reports and
                    // fit the surface whole; a failure counts toward the same exit code.
                    void Audit(
                        string id,
                        Action draw,
                        Func<byte[]> image,
                        Action<byte[], int, int> upload,
                        Func<(int, int)> imageSize,
                        bool complete)
                    {
                        // draw sets up the simulation first, and image() builds the panel
                        // afterwards, so the panel reflects the state that draw set. imageSize is
                        // read only after the build.
                        draw();
                        byte[] pixels = image();
                        var (imageW, imageH) = imageSize();
                        upload(pixels, imageW, imageH);
                        RenderGameplay(complete);
                        SaveRgbaAsPng(surface.Capture(), size.physicalWidth, size.physicalHeight, Path.Combine(profileDirectory, $"{id}-{size.physicalWidth}x{size.physicalHeight}.png"));
                        // The panel's overlay rectangle is in NDC, where the full surface spans 2
                        // units on each axis.
                        var panel = CenterRect(imageW, imageH, size.physicalWidth, size.physicalHeight);
                        // The image must be RGBA, 4 bytes per pixel: a 1000x600 panel needs
                        // 2,400,000 bytes. A width or height above 2 would mean the centred panel
                        // sticks out past the surface.
                        Check(imageW > 0 && imageH > 0 && pixels.Length == imageW * imageH * 4 && panel.Width <= 2f && panel.Height <= 2f, id);
                    }

                    // Opens one screen as the only one (on the given pause or settings page) so the
                    // rendered frame shows it.
                    void OpenPause(int page) => OpenAuditScreen(simulation, settings, ScreenId.Pause, s => { s.PausePage = page; s.PauseOpen = true; });
                    // The static KitSettings and _kitSettingsPage are set before the screen opens,
                    // so the settings image is built for the requested page.
                    void StartSettingsMenu(int page, Settings st) { KitSettings = st; _kitSettingsPage = page; OpenAuditScreen(simulation, st, ScreenId.Settings, s => s.SettingsOpen = true); }
                    // The sizes from the build are discarded; the settings audits read
                    // _settingsImgW and _settingsImgH instead.
                    byte[] Settings_BuildSettingsImage() => KitSettingsImage(simulation, settings, out _, out _);

                    // The size reported to Audit is the width and height passed in. Each caller
                    // passes the same values to its builder, so the length check compares the
                    // image with the requested size.
                    void AuditPanel(string id, Action draw, Func<byte[]> image, int width, int height, Action<byte[], int, int> upload, bool complete, bool characterEditor)
                        => Audit(id, draw, image, upload, () => (width, height), complete);

                    // A HUD audit uploads no panel and always renders unsplit; check runs only
                    // after the frame has been captured.
                    void AuditHud(string id, Action draw, Func<bool> check)
                    {
                        draw();
                        RenderGameplay(false);
                        SaveRgbaAsPng(surface.Capture(), size.physicalWidth, size.physicalHeight, Path.Combine(profileDirectory, $"{id}-{size.physicalWidth}x{size.physicalHeight}.png"));
                        Check(check(), id);
                    }

                    // The per-simulation panel state has its first settings section reset before
                    // the kit audits start.
                    PanelStates.GetOrCreateValue(simulation).SettingsSections[0] = 0;
                    KitSettings = settings;
                    UiKit.Reset();
                    // Every command returned here counts as a failure and is reported by name,
                    // before any frame is drawn.
                    foreach (string command in KitUnhandledCommands())
                    { failures++; report.AppendLine("kit/unhandled-command: FAIL " + command); }

                    // Themes 0 and 1 each audit two pause pages and every settings page; the name
                    // only goes into the file names.
                    for (int theme = 0; theme < 2; theme++)
                    {
                        settings.UiTheme = theme; string name = theme == 0 ? "groen" : "blauwgoud";
                        Audit("kit-menu-" + name, () => OpenPause(0), () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), renderer.SetPauseImage, () => (_pauseImgW, _pauseImgH), false);
                        Audit("kit-wereldkaarten-" + name, () => OpenPause(8), () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), renderer.SetPauseImage, () => (_pauseImgW, _pauseImgH), false);
                        simulation.PausePage = 0;
                        // The draw lambda captures shown, but Audit calls it straight away within
                        // the same iteration, so it sees the current page.
                        for (int shown = 0; shown < Kit.Settings.Pages.Count; shown++)
                            Audit("kit-instellingen-" + Kit.Settings.Pages[shown].Id + "-" + name, () => StartSettingsMenu(shown, settings), Settings_BuildSettingsImage, renderer.SetSettingsImage, () => (_settingsImgW, _settingsImgH), false);
                    }
                    settings.UiTheme = 0; settings.ChristmasMode = simulation.ChristmasMode = "aan";
                    Audit("kit-menu-kerst", () => OpenPause(0), () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), renderer.SetPauseImage, () => (_pauseImgW, _pauseImgH), false);
                    Audit("kit-instellingen-kerst", () => StartSettingsMenu(0, settings), Settings_BuildSettingsImage, renderer.SetSettingsImage, () => (_settingsImgW, _settingsImgH), false);
                    settings.ChristmasMode = simulation.ChristmasMode = "uit"; simulation.PausePage = 0; settings.UiTheme = 0;
                    // Passing true for complete renders these two screens split four ways as well.
                    Audit("kit-instellingen-split4", () => StartSettingsMenu(0, settings), Settings_BuildSettingsImage, renderer.SetSettingsImage, () => (_settingsImgW, _settingsImgH), true);
                    Audit("kit-menu-split4", () => OpenPause(0), () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), renderer.SetPauseImage, () => (_pauseImgW, _pauseImgH), true);
                    // A split render sets LocalPlayers to 4 and never resets it, so the HUD audits
                    // set it back to one player first.
                    simulation.LocalPlayers = 1;
                    // Nothing is drawn for this check; it passes only while the static HUD bar
                    // logical width is above zero.
                    AuditHud("kit-hud-balk", () => { }, () => WorldRenderer.HudBarLogicalSize.Item1 > 0);
                    AuditHud("kit-hud-aanwijs", () => renderer.QualityWindowVisible = false, () => !renderer.QualityWindowVisible);
                    AuditHud("kit-hud-kwaliteitsvenster", () => { settings.QualityWindowShown = true; renderer.QualityWindowVisible = true; }, () => renderer.QualityWindowVisible);
                    AuditHud("kit-hud-schoon-scherm", () => { settings.CleanScreen = true; renderer.CleanScreen = true; }, () => renderer.CleanScreen);
                    // The settings flags and the renderer flags are cleared together, so later
                    // frames show neither the quality window nor the clean screen.
                    settings.CleanScreen = false; settings.QualityWindowShown = false; _kitBarKey = _kitQualityKey = "";
                    renderer.CleanScreen = false; renderer.QualityWindowVisible = false;
                    // The HUD bar logical size is set back to 180x48 for the steps that follow.
                    WorldRenderer.HudBarLogicalSize = (180, 48);
                    settings.UiTheme = 0; _kitSettingsPage = 0;
                    // The help screen opens on page 0, and its panel is built for page 0 at width
                    // 1000.
                    AuditPanel("help", () => OpenAuditScreen(simulation, settings, ScreenId.Help, s => { s.HelpPage = 0; s.HelpOpen = true; }), () => BuildHelpImage(0, 1000, HelpHeight(0), out _, out _, simulation), 1000, HelpHeight(0), renderer.SetHelpImage, false, false);
                    AuditPanel("games", () => OpenAuditScreen(simulation, settings, ScreenId.Games, s => s.GamesOpen = true), () => BuildGamesImage(simulation, 1000, GamesHeight(), out _, out _), 1000, GamesHeight(), renderer.SetGamesImage, false, false);
                    {
                        // The current quests are copied so they can be restored once the refusal
                        // check ends; until then, three quests replace them.
                        var questsBefore = simulation.Quests.ToArray();
                        simulation.Quests.Clear();
                        // Each quest has Target 10 and Reward 3. It reads PlaceCount and starts
                        // from the current PlaceCount, so its progress begins at zero.
                        foreach (string title in new[] { "Plaats 10 blokken", "Loop 50 meter", "Combineer 3 grondstoffen" })
                            simulation.Quests.Add(new Simulation.Quest { Title = title, Target = 10, Reward = 3,
                                Read = s => s.PlaceCount, Start = simulation.PlaceCount });
                        // Clearing the hovered rect removes any hover highlight that would
                        // otherwise change pixels between the two captures.
                        simulation.GamesTab = 0; simulation.GamesFilter = 1; simulation.HoveredButtonRectNdc = (0, 0, 0, 0);
                        simulation.ClearGamesChoiceFailure();
                        // The baseline frame is rendered split, so the report line says players=4.
                        renderer.SetGamesImage(BuildGamesImage(simulation, 1000, GamesHeight(), out imageW, out imageH), imageW, imageH);
                        RenderGameplay(true);
                        byte[] beforeRefusal = surface.Capture();
                        // Choosing a seventh point of interest must be refused: the call has to
                        // return false.
                        bool refused = !simulation.ChoosePointOfInterestInGames(new Simulation.PointOfInterest("Gooi 5 sneeuwballen", simulation.Player.Position, Simulation.PoiKind.Activity, -1), 6);
                        renderer.SetGamesImage(BuildGamesImage(simulation, 1000, GamesHeight(), out imageW, out imageH), imageW, imageH);
                        // The toast is built from LastCraft. Whether it draws above the modal is
                        // taken from UiRouter, and the check below requires that it does not.
                        byte[] toast = BuildMessageToastImage(simulation.LastCraft, out int toastW, out int toastH);
                        renderer.SetMessageImage(toast, toastW, toastH, UiRouter.MessageAboveModal(simulation));
                        RenderGameplay(true);
                        byte[] afterRefusal = surface.Capture();
                        // Offsets are in panel pixels inside the 1000-wide panel centred on the
                        // surface. The first region (y 204, height 310) must change by more than
                        // 100 pixels. The header strip (y from 20, height 100) must not change
                        // at all.
                        var refusalPanel = CenterRect(1000, GamesHeight(), size.physicalWidth, size.physicalHeight);
                        int changedPixels = CountChangedPixels(beforeRefusal, afterRefusal, size.physicalWidth, size.physicalHeight, refusalPanel, 1000, GamesHeight(), 32, 204, 968, 310);
                        int headerChanges = CountChangedPixels(beforeRefusal, afterRefusal, size.physicalWidth, size.physicalHeight, refusalPanel, 1000, GamesHeight(), 32, 20, 968, 100);
                        // Passes only if every part holds: the choice was refused, the games
                        // screen stayed open, the quest count stayed at 3, the content region
                        // changed and the header did not, and the message sits below the modal.
                        bool refusalOk = refused && simulation.GamesOpen && simulation.Quests.Count == 3 && changedPixels > 100 && headerChanges == 0 && !UiRouter.MessageAboveModal(simulation);
                        // Unlike Check, this result adds to failures directly and writes its line
                        // in both cases, with the pixel counts, to the report and to the console.
                        if (!refusalOk) failures++;
                        string refusalLine = $"quest-full-set-refusal-{size.physicalWidth}x{size.physicalHeight}: {(refusalOk ? "OK" : "FAIL")} changedPixels={changedPixels} headerChanges={headerChanges} players=4";
                        report.AppendLine(refusalLine);
                        Console.WriteLine(refusalLine);
                        SaveRgbaAsPng(afterRefusal, size.physicalWidth, size.physicalHeight, Path.Combine(profileDirectory, $"quest-full-set-refusal-{size.physicalWidth}x{size.physicalHeight}.png"));
                        // The message, the choice failure, LastCraft and the original quests are
                        // all restored, so later panels see the state from before the refusal
                        // test.
                        renderer.ClearMessageImage();
                        simulation.ClearGamesChoiceFailure();
                        simulation.LastCraft = ""; simulation.Quests.Clear(); simulation.Quests.AddRange(questsBefore);
                    }
                    // Each listed catalog index is selected in turn, and the games panel is
                    // audited with its rules.
                    foreach (int selected in new[] { 6, 9, 10, 14 })
                        AuditPanel("game-rules-" + GameCatalogIds[selected], () => simulation.SelectedGame = selected, () => BuildGamesImage(simulation, 1000, GamesHeight(), out _, out _), 1000, GamesHeight(), renderer.SetGamesImage, false, false);

                    AuditPanel("album", () => { }, () => BuildCollectionImage(simulation, 1010, CollectionHeight(1010), out _, out _), 1010, CollectionHeight(1010), renderer.SetCollectionImage, false, false);
                    AuditPanel("progress", () => { }, () => BuildStatsImage(simulation, 1100, 760, out _, out _), 1100, 760, renderer.SetStatsImage, false, false);
                    AuditPanel("quests", () => { }, () => BuildQuestsImage(simulation, 1100, QuestsHeight(simulation), out _, out _), 1100, QuestsHeight(simulation), renderer.SetQuestsImage, false, false);
                    AuditPanel("milestones", () => { }, () => BuildAchievementsImage(simulation, 1100, AchievementsHeight(1100), out _, out _), 1100, AchievementsHeight(1100), renderer.SetAchievementsImage, false, false);
                    AuditPanel("recipes", () => { }, () => BuildRecipesImage(simulation, 1200, RecipesHeight(), out _, out _), 1200, RecipesHeight(), renderer.SetRecipesImage, false, false);
                    AuditPanel("buildbook", () => { }, () => BuildBlockBookImage(simulation, 1100, BlockBookHeight(), out _, out _), 1100, BlockBookHeight(), renderer.SetBlockBookImage, false, false);
                    // The first BuildBookMaterialsPerPage inventory slots are given 4 items each
                    // before the craft picker is built.
                    for (int material = 0; material < BuildBookMaterialsPerPage; material++) simulation.Inventory[material] = 4;
                    AuditPanel("craft-picker", () => { }, () => BuildCraftPickerImage(simulation, 1100, CraftPickerHeight(simulation), out _, out _), 1100, CraftPickerHeight(simulation), renderer.SetCraftPickerImage, false, false);
                    AuditPanel("chest", () => { }, () => BuildChestImage(simulation, 1100, ChestHeight(), out _, out _), 1100, ChestHeight(), renderer.SetChestImage, false, false);

                    // The pause-playing audit shows pause page 1.
                    simulation.PausePage = 1;
                    AuditPanel("pause-playing", () => { }, () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), 1100, PauseHeight(simulation), renderer.SetPauseImage, false, false);
                    foreach (int visiblePage in new[] { 2, 5 })
                    {
                        simulation.PausePage = visiblePage;
                        // The page is copied into a local for the draw lambda, which sets it again
                        // just before the panel is built.
                        int selectedPage = visiblePage;
                        AuditPanel("pause-quests-p" + visiblePage, () => simulation.PausePage = selectedPage, () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), 1100, PauseHeight(simulation), renderer.SetPauseImage, true, false);
                    }
                    simulation.PausePage = 0;
                    simulation.SetLanRaceRole(true, false, 1, 0);
                    AuditPanel("pause-lan-continues", () => { }, () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), 1100, PauseHeight(simulation), renderer.SetPauseImage, false, false);
                    simulation.SetLanRaceRole(false, false, 1, 0);
                    simulation.PausePage = 3;
                    AuditPanel("pause-world-split4", () => { }, () => BuildPauseImage(simulation, 1100, PauseHeight(simulation), out _, out _), 1100, PauseHeight(simulation), renderer.SetPauseImage, true, false);

                    AuditPanel("animals", () => { }, () => BuildBestiaryImage(simulation, 1100, BestiaryHeight(simulation, 1100), out _, out _), 1100, BestiaryHeight(simulation, 1100), renderer.SetBestiaryImage, false, false);
                    AuditPanel("welcome", () => { }, () => BuildWelcomeImage(simulation.WelcomePage, 1100, WelcomeHeight(), out _, out _, simulation), 1100, WelcomeHeight(), renderer.SetWelcomeImage, false, false);
                    AuditPanel("adventure", () => { }, () => BuildAdventureBookImage(simulation, 1100, AdventureBookHeight(), out _, out _), 1100, AdventureBookHeight(), renderer.SetAdventureBookImage, false, false);
                    AuditPanel("lan", () => { }, () => BuildLanLobbyImage(simulation, 1100, LanLobbyHeight(simulation), out _, out _), 1100, LanLobbyHeight(simulation), renderer.SetLanLobbyImage, false, false);
                    // The LAN role is reset and the remote players are cleared after the LAN lobby
                    // panel.
                    simulation.SetLanRaceRole(false, false, 1, 0); simulation.RemotePlayers = null;
                    AuditPanel("diary", () => { }, () => BuildDiaryImage(simulation, 1000, DiaryHeight(simulation), out _, out _), 1000, DiaryHeight(simulation), renderer.SetDiaryImage, false, false);
                    AuditPanel("chat", () => { }, () => BuildChatImage(simulation, 1000, ChatHeight(simulation), out _, out _), 1000, ChatHeight(simulation), renderer.SetChatImage, false, false);

                    // Up to 8 captures already saved in this profile's folder for this physical
                    // size become the gallery content, so the earlier audits supply the photos.
                    string[] photos = Directory.GetFiles(profileDirectory, $"*-{size.physicalWidth}x{size.physicalHeight}.png").Take(8).ToArray();
                    AuditPanel("photos", () => { }, () => BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out _, out _, photos, 0, simulation), 1000, PhotoGalleryHeight(), renderer.SetPhotoGalleryImage, false, false);
                    AuditPanel("photo-large", () => { }, () => BuildPhotoGalleryImage(1000, PhotoGalleryHeight(), out _, out _, photos, 0, simulation), 1000, PhotoGalleryHeight(), renderer.SetPhotoGalleryImage, false, false);

                    AuditPanel("character-studio", () => { }, () => BuildCharacterEditorImage(simulation, CharacterEditorWidth, CharacterEditorHeight(simulation), out _, out _), CharacterEditorWidth, CharacterEditorHeight(simulation), renderer.SetCharacterEditorImage, false, true);
                    // Appearance part 1 is shown for the looks audit, then set back to 0 on the
                    // next line.
                    AuditPanel("character-looks", () => PanelStates.GetOrCreateValue(simulation).AppearancePart = 1, () => BuildCharacterEditorImage(simulation, CharacterEditorWidth, CharacterEditorHeight(simulation), out _, out _), CharacterEditorWidth, CharacterEditorHeight(simulation), renderer.SetCharacterEditorImage, false, true);
                    PanelStates.GetOrCreateValue(simulation).AppearancePart = 0;
                    AuditAllesDicht(simulation);
                    simulation.HoveredButtonRectNdc = (0, 0, 0, 0);

                    // These HUD images are uploaded once and stay on the renderer for every frame
                    // in the loop below.
                    renderer.SetScoreImage(BuildScoreBadgeImage(simulation.Score, 0f, 0, 360, 120, out imageW, out imageH), imageW, imageH);
                    renderer.SetCompactScoreImage(BuildCompactScoreImage(simulation.Score, out imageW, out imageH), imageW, imageH);
                    renderer.SetMenuButtonImage(BuildHudButtonImage("≡ Menu · Esc", null, false, 200, 52, out imageW, out imageH), imageW, imageH);
                    renderer.SetResumeButtonImage(BuildHudButtonImage("▶ Doorgaan", null, true, 200, 52, out imageW, out imageH), imageW, imageH);
                    renderer.SetCollectionHintImage(BuildCollectionHintImage(simulation, out imageW, out imageH), imageW, imageH);
                    renderer.SetMapLegendImage(BuildMapLegendImage(out imageW, out imageH), imageW, imageH);
                    renderer.SetQuestTrackerImage(BuildQuestsTrackerImage(simulation, 460, QuestTrackerHeight(simulation), out imageW, out imageH), imageW, imageH);
                    renderer.SetCompactQuestTrackerImage(BuildCompactQuestTrackerImage(simulation, out imageW, out imageH), imageW, imageH);
                    // An adventure is chosen before the compass status image is built, so
                    // ActiveArrowLabel has a value.
                    simulation.ChooseAdventure(0);
                    renderer.SetCompassStatusImage(BuildCompassStatusImage(simulation.ActiveArrowLabel, 25, out imageW, out imageH), imageW, imageH);
                    // The waypoint is set 24 units along x and 16 along z from the player.
                    simulation.Waypoint = simulation.Player.Position + new Vector3(24f, 0f, 16f);
                    // Labels are built only for players 2 to 4.
                    for (int split = 2; split <= 4; split++)
                        renderer.SetSplitLabelImage(split, BuildSplitLabelImage(split, out imageW, out imageH), imageW, imageH);

                    // The HUD checks run once on a full surface and once split; file names get a
                    // -split4 suffix in the split pass.
                    foreach (bool split in new[] { false, true })
                    {
                        // ToPhysical maps a point in the selected-item image's pixels to viewport
                        // pixels through selectedRect, which is read as left, bottom, right, top
                        // in NDC. For example, with left -0.5, right 0.5, an image 200 wide and a
                        // 1280-wide viewport, image x 100 gives NDC 0 and so pixel 640; y is
                        // flipped using the top edge.
                        int selectedW = 0, selectedH = 0;
                        int viewportW = 0, viewportH = 0;
                        (float, float, float, float) selectedRect = default;
                        int hitCategory = 0, otherCategory = 0;

                        void RefreshHud()
                        {
                            // The zero-step update applies hotbar slot 2. The selected-item image
                            // is rebuilt for the current split, and again after every UiScale
                            // change, so its size matches the scale.
                            simulation.Update(new FrameInput { HotbarSet = 2 }, 0f);
                            renderer.SetSelectedItemImage(1, BuildSelectedItemHudImage(simulation.Selected, simulation.HotbarIndex, 1, out selectedW, out selectedH, split, simulation.Edition), selectedW, selectedH);
                        }

                        void CaptureHud(string name)
                        {
                            RenderGameplay(split);
                            SaveRgbaAsPng(surface.Capture(), size.physicalWidth, size.physicalHeight, Path.Combine(profileDirectory, $"{name}{(split ? "-split4" : "")}-{size.physicalWidth}x{size.physicalHeight}.png"));
                        }

                        (int x, int y) ToPhysical(float left, float top) => (
                            (int)((1f + selectedRect.Item1 + left / selectedW * (selectedRect.Item3 - selectedRect.Item1)) * viewportW / 2f),
                            (int)((1f - selectedRect.Item4 + top / selectedH * (selectedRect.Item4 - selectedRect.Item2)) * viewportH / 2f));

                        // The interact hint must not overlap the map, the menu controls, the toast
                        // or the score, and the toast must not overlap the map. A press inside the
                        // hint must then hit the board button.
                        void CheckBoatPrompt(string prefix, bool pointerMode, string buttonCheck)
                        {
                            var hint = renderer.LastInteractHintRectNdc;
                            var mapRect = WorldRenderer.MinimapHudRect(viewportW, viewportH, pointerMode);
                            var controlRect = WorldRenderer.HudControlRects(viewportW, viewportH, pointerMode).Item1;
                            Check(!HudRectsOverlap(hint, mapRect), prefix + "PromptDoesNotCoverMap");
                            Check(!HudRectsOverlap(renderer.LastMessageRectNdc, mapRect), prefix + "ToastDoesNotCoverMap");
                            Check(!HudRectsOverlap(hint, controlRect), prefix + "PromptDoesNotCoverMenu");
                            Check(!HudRectsOverlap(hint, renderer.LastMessageRectNdc), prefix + "ToastDoesNotCoverPrompt");
                            Check(!HudRectsOverlap(hint, renderer.LastScoreRectNdc), prefix + "PromptDoesNotCoverScore");
                            // The press point lies 0.8622222 of the hint's width from its left
                            // edge: a hint from -0.5 to 0.5 in a 1280-wide viewport gives (1 - 0.5
                            // + 0.862) × 640, which is pixel 871.
                            int pressX = (int)((1f + hint.Item1 + 0.8622222f * (hint.Item3 - hint.Item1)) * viewportW / 2f);
                            // NDC y points up and pixel rows go down, so the top edge is
                            // subtracted; the press lands halfway down the hint.
                            int pressY = (int)((1f - hint.Item4 + 0.5f * (hint.Item4 - hint.Item2)) * viewportH / 2f);
                            Check(HitBoatBoardPrompt(pressX, pressY, viewportW, viewportH, size.physicalWidth, size.physicalHeight, hint), buttonCheck);
                        }

                        RefreshHud();
                        RenderGameplay(split);
                        string gameplayName = $"gameplay{(split ? "-split4" : "")}-{size.physicalWidth}x{size.physicalHeight}.png";
                        SaveRgbaAsPng(surface.Capture(), size.physicalWidth, size.physicalHeight, Path.Combine(profileDirectory, gameplayName));
                        report.AppendLine(gameplayName + ": captured for visual inspection");
                        // Viewport sizes are known only once split is fixed. Split shows one
                        // quadrant, so 1280x720 becomes 640x360.
                        viewportW = split ? size.physicalWidth / 2 : size.physicalWidth;
                        viewportH = split ? size.physicalHeight / 2 : size.physicalHeight;
                        // The compass rect must still have positive width after the other players'
                        // passes have rendered.
                        Check(simulation.CompassRectNdc.Item3 > simulation.CompassRectNdc.Item1, "primaryCompassSurvivesSecondaryPasses");
                        selectedRect = WorldRenderer.SelectedItemHudRect(selectedW, selectedH, viewportW, viewportH);
                        // NDC y points up, so the quest tracker's bottom must be above the
                        // selected item's top.
                        Check(simulation.QuestTrackerRectNdc.Item2 > selectedRect.Item4, "questDoesNotCoverSelectedItem");
                        int categoryCount = PlaceableRegistry.HotbarCategoryNames.Length;
                        // Clicking the centre of each category chip must report that chip's own
                        // index.
                        for (int category = 0; category < categoryCount; category++)
                        {
                            var rect = WorldRenderer.SelectedCategoryPixelRect(selectedW, selectedH, category, categoryCount);
                            var point = ToPhysical(rect.Left + rect.Width / 2f, rect.Top + rect.Height / 2f);
                            Check(renderer.TryHitSelectedCategoryHud(point.x, point.y, viewportW, viewportH, out hitCategory) && hitCategory == category, "selectedCategoryChip" + category);
                        }
                        var firstCategory = WorldRenderer.SelectedCategoryPixelRect(selectedW, selectedH, 0, categoryCount);
                        var gapCategory = WorldRenderer.SelectedCategoryPixelRect(selectedW, selectedH, 1, categoryCount);
                        // The midpoint between chip 0's right edge and chip 1's left edge, and a
                        // point 8 pixels above the image's bottom in the item name, must not hit
                        // any chip.
                        var gap = ToPhysical((firstCategory.Right + gapCategory.Left) / 2f, firstCategory.Top + firstCategory.Height / 2f);
                        var name = ToPhysical(selectedW / 2, selectedH - 8);
                        Check(!renderer.TryHitSelectedCategoryHud(gap.x, gap.y, viewportW, viewportH, out otherCategory), "selectedCategoryGapDoesNotActivate");
                        Check(!renderer.TryHitSelectedCategoryHud(name.x, name.y, viewportW, viewportH, out otherCategory), "selectedItemNameDoesNotActivateCategory");
                        simulation.VehicleFinderOpen = true;
                        renderer.SetVehicleFinderImage(BuildVehicleFinderImage(simulation, out imageW, out imageH), imageW, imageH);
                        CaptureHud("vehicle-finder");
                        // While the vehicle finder is open, the quest tracker's click rect
                        // collapses to zero width.
                        Check(simulation.QuestTrackerRectNdc.Item1 == simulation.QuestTrackerRectNdc.Item3, "vehicleFinderClearsHiddenQuestClickTarget");
                        // The finder is also captured at UI scale 3. RefreshHud follows each scale
                        // change so the selected-item image matches.
                        WorldRenderer.UiScale = 3f; RefreshHud(); CaptureHud("vehicle-finder-ui300");
                        WorldRenderer.UiScale = 1f; RefreshHud();
                        simulation.VehicleFinderOpen = false; renderer.ClearVehicleFinderImage();
                        simulation.MinimapOpen = true; CaptureHud("map");
                        simulation.PointerMode = true;
                        RenderGameplay(split);
                        var menu = simulation.HudMenuRectNdc;
                        // The menu rect is converted from NDC to physical pixels, then to logical
                        // pixels. In fullhd-dpi150-render50 an NDC width of 0.25 unsplit gives
                        // 0.25 × 480 = 120 physical pixels, × 1920/960 = 240 logical pixels,
                        // against a 125 × 35 minimum.
                        float menuWidth = (menu.Item3 - menu.Item1) * viewportW / 2f * size.width / size.physicalWidth;
                        float menuHeight = (menu.Item4 - menu.Item2) * viewportH / 2f * size.height / size.physicalHeight;
                        Check(menuWidth >= 125f && menuHeight >= 35f, "menuHasReadableClickTarget");
                        var map = WorldRenderer.MinimapHudRect(viewportW, viewportH, true);
                        // The menu's bottom must lie above the map's top in NDC, so the map sits
                        // below the menu buttons.
                        Check(menu.Item2 > map.Item4, "mapBelowMenuButtons");
                        simulation.PointerVisible = true;
                        // The pointer is centred on the menu button and the button is marked
                        // hovered, so the capture shows the hover state.
                        simulation.PointerNdc = ((menu.Item1 + menu.Item3) / 2f, (menu.Item2 + menu.Item4) / 2f);
                        simulation.HoveredButtonRectNdc = menu; CaptureHud("pointer-map");
                        simulation.PointerMode = simulation.PointerVisible = false;
                        simulation.HoveredButtonRectNdc = (0, 0, 0, 0);
                        simulation.InteractHint = "⛵ Boot · [X] Instappen";
                        renderer.SetInteractHintImage(BuildInteractHintImage(simulation.InteractHint, 900, 80, out imageW, out imageH, true, false), imageW, imageH);
                        simulation.LastCraft = "Boot gevonden. Druk X om in te stappen.";
                        renderer.SetMessageImage(BuildMessageToastImage(simulation.LastCraft, out imageW, out imageH), imageW, imageH, false);
                        // The prompt is checked with the toast visible and pointer mode off.
                        CaptureHud("boat-prompt");
                        CheckBoatPrompt("boat", false, "boatButtonMatchesRenderedPositionWithToast");
                        simulation.PointerMode = true;
                        CaptureHud("boat-pointer-prompt");
                        CheckBoatPrompt("boatPointer", true, "boatPointerButtonMatchesRenderedPositionWithControls");
                        // Scales 2 and 3 give the names boat-pointer-ui200 and boat-pointer-ui300.
                        foreach (float scale in new[] { 2f, 3f })
                        {
                            WorldRenderer.UiScale = scale;
                            RefreshHud();
                            string scaleName = "boat-pointer-ui" + (int)(scale * 100f);
                            CaptureHud(scaleName);
                            CheckBoatPrompt(scaleName, true, scaleName + "BoatButtonMatchesRenderedPosition");
                        }
                        WorldRenderer.UiScale = 1f; RefreshHud();
                        simulation.PointerMode = false; simulation.InteractHint = ""; simulation.LastCraft = ""; renderer.ClearMessageImage(); simulation.MinimapOpen = false;
                        // Each mini-game is started, its progress and instructions go into the
                        // interact hint, and activity images are built for players 1 to 4. The
                        // game is captured with the map open, checked, then ended before the next
                        // one starts.
                        foreach (var (code, run) in new (string, Action)[] { ("simon", () => simulation.StartSimon()), ("treasure", () => simulation.StartTreasureHunt()), ("collect", () => simulation.StartCollectRace()) })
                        {
                            run();
                            simulation.InteractHint = simulation.MiniGameProgressText + "\n" + simulation.MiniGameInstruction + " · F1 uitleg";
                            renderer.SetInteractHintImage(BuildInteractHintImage(simulation.InteractHint, 900, 80, out imageW, out imageH, true, true), imageW, imageH);
                            for (int player = 1; player <= 4; player++)
                                renderer.SetActivityHudImage(player, BuildActivityHudImage(simulation, player, out int hudW, out int hudH), hudW, hudH);
                            simulation.MinimapOpen = true;
                            CaptureHud("game-instructions-" + code);
                            var activityRect = renderer.LastActivityHudRectNdc;
                            Check(renderer.LastActivityHudPlayer > 0 && activityRect.Item3 > activityRect.Item1, code + "InstructionsVisible");
                            Check(!HudRectsOverlap(activityRect, WorldRenderer.MinimapHudRect(viewportW, viewportH, false)), code + "InstructionsDoNotCoverMap");
                            Check(!HudRectsOverlap(activityRect, renderer.LastInteractHintRectNdc), code + "BoatActionDoesNotCoverInstructions");
                            simulation.EndActiveMiniGames();
                        }
                        simulation.InteractHint = ""; simulation.LastCraft = ""; renderer.ClearMessageImage(); simulation.MinimapOpen = false;
                        // Only in split: drivers 2 and 4 must count as in a vehicle, while players
                        // 1 and 3 must not.
                        if (split)
                        {
                            simulation.BoatSplitDriver = 2;
                            simulation.PlaneSplitDriver = 4;
                            CaptureHud("vehicle-seats");
                            Check(!WorldRenderer.LocalPlayerInVehicle(simulation, 1) && WorldRenderer.LocalPlayerInVehicle(simulation, 2)
                                && !WorldRenderer.LocalPlayerInVehicle(simulation, 3) && WorldRenderer.LocalPlayerInVehicle(simulation, 4), "vehicleAndHandUseOwnPlayer");
                            simulation.BoatSplitDriver = simulation.PlaneSplitDriver = 0;
                        }
                    }
                }
                finally
                {
                    // The surface is disposed per profile, including when an audit throws.
                    surface.Dispose();
                }
            }
            report.AppendLine("failures=" + failures);
            // The report is written without a byte order mark, and only when the run reaches this
            // point.
            File.WriteAllText(Path.Combine(directory, "report.txt"), report.ToString(), new UTF8Encoding(false));
            Console.WriteLine("uiRenderSmoke=" + (failures == 0 ? "OK" : "FAIL"));
            return failures == 0 ? 0 : 1;
        }
        catch (Exception error)
        {
            // Any exception fails the whole run with exit code 1; report.txt is not written in
            // that case.
            Console.WriteLine("uiRenderSmoke=FAIL " + error);
            return 1;
        }
        finally
        {
            // The static viewport context and UI scale are reset whether the run passed, failed or
            // threw.
            WorldRenderer.SetUiViewportContext(0, 0, 0, 0, 96);
            WorldRenderer.UiScale = 1f;
        }
    }

    /// <summary>
    /// Renders one gameplay frame with the HUD: player one's view over the whole surface, or, split,
    /// four local players in a 2x2 grid with any open screen drawn once over all of them.
    /// </summary>
    private static void DrawGameplayFrame(WorldRenderer renderer, OffscreenSurface surface, Simulation sim, bool split)
    {
        int width = surface.Width, height = surface.Height;
        // LocalPlayers stays at 4 after a split frame; callers reset it themselves.
        if (split) sim.LocalPlayers = 4;
        // The frame is drawn in two passes with the same inputs, and the cloud time is fixed at 40
        // before each one.
        for (int pass = 0; pass < 2; pass++)
        {
            renderer.SetCloudTimeForHarness(40f);
            if (!split)
            {
                renderer.RenderPass(surface, sim, true, 0, 0, width, height, true, true, 1);
                continue;
            }
            // Camera and target are swapped per player, then restored in finally, even if a pass
            // throws.
            var camera = sim.Camera;
            var target = sim.Target;
            try
            {
                for (int player = 1; player <= 4; player++)
                {
                    var view = LocalViewport(sim, width, height, player);
                    sim.Camera = LocalCamera(sim, player);
                    // Player 1 uses the saved target; players 2 to 4 use Target2, Target3 and
                    // Target4.
                    sim.Target = player switch { 2 => sim.Target2, 3 => sim.Target3, 4 => sim.Target4, _ => target };
                    // Each quadrant comes from LocalViewport; the two flags before the player
                    // number are true only for player one.
                    renderer.RenderPass(surface, sim, true, view.X, view.Y, view.Width, view.Height, player == 1, player == 1, player);
                }
            }
            finally
            {
                sim.Camera = camera;
                sim.Target = target;
            }
            // An open screen is drawn once over all four quadrants, after they have been rendered.
            if (UiRouter.Active(sim) != ScreenId.None) renderer.RenderModalOverlay(surface, sim);
        }
    }

    /// <summary>
    /// Pixels whose summed RGB difference exceeds 40 inside a region of a centred panel: the region
    /// is given in the panel's own pixels (x, y, width, height) and mapped through the panel's
    /// overlay rectangle (in NDC) onto the surface.
    /// </summary>
    private static int CountChangedPixels(byte[] first, byte[] second, int width, int height, RectangleF panel,
        int imageW, int imageH, int x, int y, int regionW, int regionH)
    {
        // panel.Bottom is Y plus Height, which is the NDC top here. A panel at Y -0.5 with height
        // 1 has its top row at (1 - 0.5) × 0.5 × 720 = 180 on a 720-high surface.
        float left = (panel.Left + 1f) * 0.5f * width, top = (1f - panel.Bottom) * 0.5f * height;
        // Scale factors convert panel pixels to surface pixels: an NDC width of 1 on a 1280-wide
        // surface spans 640 pixels, so a 1000-wide panel scales by 0.64.
        float scaleX = panel.Width * 0.5f * width / imageW, scaleY = panel.Height * 0.5f * height / imageH;
        // The region is clipped to the surface, so no index falls outside the capture buffers.
        var bounds = Rectangle.Intersect(new Rectangle(0, 0, width, height), Rectangle.FromLTRB(
            (int)(left + x * scaleX), (int)(top + y * scaleY), (int)(left + (x + regionW) * scaleX), (int)(top + (y + regionH) * scaleY)));
        int changed = 0;
        for (int py = bounds.Top; py < bounds.Bottom; py++)
            for (int px = bounds.Left; px < bounds.Right; px++)
            {
                // Captures are RGBA, 4 bytes per pixel; only the three colour bytes are compared
                // and alpha is ignored.
                int p = (py * width + px) * 4;
                // The summed channel difference must exceed 40: channels each off by 14 give 42
                // and count as changed, while 13 each gives 39 and does not.
                if (Math.Abs(first[p] - second[p]) + Math.Abs(first[p + 1] - second[p + 1]) + Math.Abs(first[p + 2] - second[p + 2]) > 40)
                    changed++;
            }
        return changed;
    }
#endregion
}
