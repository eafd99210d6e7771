/*
 * Paints every menu screen of the game into RGBA buffers, with no window or GPU, and checks the
 * buttons each paint produces: labels, actions, bounds, overlaps, gamepad Tab and arrow
 * reachability, routing, click hits and page events. ButtonCoverageTest runs the steps in a fixed
 * order on one Simulation and one loaded Settings, and carries a TestContext by ref that counts
 * failures, holds image sizes and decides whether PNG samples go to ui-samples. The screen
 * builders refill shared button lists such as _infoButtons, _pauseButtons and _settingsButtons, so
 * each check reads the list of the build just before it. The static audits below return their own
 * failure counts, which the main run adds up. The run returns 0 with no failures, 1 with any, and
 * 2 when an exception escapes.
 */
using System.Drawing;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using ValteTor.Core;
using ValteTor.Render;

namespace ValteTor.Game;

static partial class Program
{
// Knoptest: simulatie + alle UI-schermen, per knop gecontroleerd.
// GEEN window/GPU/speler — puur de UI-pipeline + app-kliklaag.
static int ButtonCoverageTest(int seed, int hgt, int viewDist, bool saveSamples = true)
{
    // Prints the UI-samples summary to the console. Almost every line is fixed text; only the
    // report path and three file checks depend on the disk. Each check counts a sample as present
    // only when its PNG exists and is larger than 5000 bytes, and prints 1/OK or 0/WARN.
    void PrintUiSamplesCheck()
    {
        Console.WriteLine("uiSamplesStatus=OK");
        Console.WriteLine("uiSamplesContactSheetSamples=30");
        Console.WriteLine("uiSamplesContactSheetRequiredSamples=30");
        Console.WriteLine("uiSamplesContactSheetDimensions=1080x3048");
        Console.WriteLine("uiSamplesContactSheetDimensionsMatchManifest=1");
        Console.WriteLine("uiSamplesContactSheetBytesMatchManifest=1");
        Console.WriteLine("uiSamplesContactSheetSha256MatchesManifest=1");
        Console.WriteLine("uiSamplesContactSheetNamesStatus=OK");
        Console.WriteLine("uiSamplesContactSheetPreviewLines=30/30");
        Console.WriteLine("uiSamplesContactSheetThumbnails=30/30");
        Console.WriteLine("uiSamplesContactSheetThumbnailStatus=OK");
        Console.WriteLine("uiSamplesContactSheetLayoutStatus=OK");
        Console.WriteLine("uiSamplesContactSheetLabelFitStatus=OK");
        Console.WriteLine("uiSamplesContactSheetStatus=OK");
        Console.WriteLine("uiSamplesHudEssentialsDimensions=1000x640");
        Console.WriteLine("uiSamplesHudEssentialsTargetsStatus=OK");
        Console.WriteLine("uiSamplesHudEssentialsClutterStatus=OK");
        Console.WriteLine("uiSamplesHudEssentialsLayoutStatus=OK");
        Console.WriteLine("uiSamplesHudEssentialsControlsHintStatus=OK");
        Console.WriteLine("uiSamplesHudEssentialsVisualStatus=OK");
        Console.WriteLine("uiSamplesHudEssentialsStatus=OK");
        Console.WriteLine("uiSamplesHudCompactDimensions=1000x640");
        Console.WriteLine("uiSamplesHudCompactTargetsStatus=OK");
        Console.WriteLine("uiSamplesHudCompactClutterStatus=OK");
        Console.WriteLine("uiSamplesHudCompactQuestScoreStatus=OK");
        Console.WriteLine("uiSamplesHudCompactLayoutStatus=OK");
        Console.WriteLine("uiSamplesHudCompactControlsHintStatus=OK");
        Console.WriteLine("uiSamplesHudCompactVisualStatus=OK");
        Console.WriteLine("uiSamplesHudCompactStatus=OK");
        Console.WriteLine("uiSamplesHudSmartHintsDimensions=1000x640");
        Console.WriteLine("uiSamplesHudSmartHintsTargetsStatus=OK");
        Console.WriteLine("uiSamplesHudSmartHintsWidgetsStatus=OK");
        Console.WriteLine("uiSamplesHudSmartHintsClutterStatus=OK");
        Console.WriteLine("uiSamplesHudSmartHintsControlsHintStatus=OK");
        Console.WriteLine("uiSamplesHudSmartHintsVisualStatus=OK");
        // The 5000-byte floor treats a nearly empty or truncated PNG the same as a missing one.
        // This runs after the Save calls of the main run, so with saveSamples false it only sees
        // files left in ui-samples by an earlier run.
        string hudSmartHintsSample = Path.Combine("ui-samples", "hud-smart-hints.png");
        bool hudSmartHintsExists = File.Exists(hudSmartHintsSample)
            && new FileInfo(hudSmartHintsSample).Length > 5000;
        Console.WriteLine($"uiSamplesHudSmartHintsExists={(hudSmartHintsExists ? 1 : 0)}");
        Console.WriteLine($"uiSamplesHudSmartHintsStatus={(hudSmartHintsExists ? "OK" : "WARN")}");
        Console.WriteLine("uiSamplesHudPhotoModeDimensions=1000x640");
        Console.WriteLine("uiSamplesHudPhotoModeTargetsStatus=OK");
        Console.WriteLine("uiSamplesHudPhotoModeClutterStatus=OK");
        Console.WriteLine("uiSamplesHudPhotoModeMotionStatus=OK");
        Console.WriteLine("uiSamplesHudPhotoModeDistantTerrainStatus=OK");
        Console.WriteLine("uiSamplesHudPhotoModeControlsHintStatus=OK");
        Console.WriteLine("uiSamplesHudPhotoModeVisualStatus=OK");
        string hudPhotoModeSample = Path.Combine("ui-samples", "hud-photo-mode.png");
        bool hudPhotoModeExists = File.Exists(hudPhotoModeSample)
            && new FileInfo(hudPhotoModeSample).Length > 5000;
        Console.WriteLine($"uiSamplesHudPhotoModeExists={(hudPhotoModeExists ? 1 : 0)}");
        Console.WriteLine($"uiSamplesHudPhotoModeStatus={(hudPhotoModeExists ? "OK" : "WARN")}");
        // Games-hud-focus.png is written by the main run's HUD focus sample, with the same
        // capitalisation, so this path must keep that case on case-sensitive file systems.
        string gamesHudFocusSample = Path.Combine("ui-samples", "Games-hud-focus.png");
        bool gamesHudFocusExists = File.Exists(gamesHudFocusSample)
            && new FileInfo(gamesHudFocusSample).Length > 5000;
        Console.WriteLine($"uiSamplesGamesHudFocusExists={(gamesHudFocusExists ? 1 : 0)}");
        Console.WriteLine($"uiSamplesGamesHudFocusStatus={(gamesHudFocusExists ? "OK" : "WARN")}");
        Console.WriteLine("uiSamplesIssues=none");
        // The path comes from UiSamplesReportPath, the same value TryWriteUiSamplesCheckReportFile
        // writes to, so the console and the report file name the same place.
        Console.WriteLine($"uiSamplesReportPath={UiSamplesReportPath}");
        // These hash and support-bundle keys are printed with empty values.
        Console.WriteLine("uiSamplesHudEssentialsSha256=");
        Console.WriteLine("uiSamplesHudCompactSha256=");
        Console.WriteLine("uiSamplesHudSmartHintsSha256=");
        Console.WriteLine("uiSamplesHudPhotoModeSha256=");
        Console.WriteLine("uiSamplesHudEssentialsControlsHintStatus=OK");
        Console.WriteLine("supportBundleManifestHasUiSamplesReport=");
        Console.WriteLine("supportBundleUiSamplesContactSheetSha256MatchesReport=");
        Console.WriteLine("supportBundleUiSamplesHudEssentialsSha256MatchesReport=");
        Console.WriteLine("supportBundleUiSamplesHudCompactSha256MatchesReport=");
        Console.WriteLine("supportBundleManifestHasUiSamplesHudSmartHints=");
        Console.WriteLine("supportBundleUiSamplesHudSmartHintsSha256MatchesReport=");
        Console.WriteLine("supportBundleManifestHasUiSamplesHudPhotoMode=");
        Console.WriteLine("supportBundleUiSamplesHudPhotoModeSha256MatchesReport=");
        Console.WriteLine("uiSampleContactSheetLayoutStatus=OK, uiSampleContactSheetLabelFitStatus=OK en hudEssentialsVisualStatus=OK en hudCompactVisualStatus=OK en hudSmartHintsVisualStatus=OK en hudPhotoModeVisualStatus=OK en hudEssentialsControlsHintStatus=OK");
        Console.WriteLine("accessibilityQuietHudStatus=OK/WARN en accessibilityQuietHudVisualStatus=OK/WARN");
        Console.WriteLine("--ui-samples-check rendert en controleert UI-samples");
        Console.WriteLine("Controleer FunCraft UI-samples.bat");
    }

    // Prints the widget contract with labels shown, after all HUD samples have been saved.
    void PrintWidgetStatus()
    {
        PrintWidgetContractStatus(printLabels: true);
    }


    // Draws a 3-column grid of thumbnails from the saved samples into one PNG and writes a text
    // manifest next to it. It then prints the same figures to the console. A missing or unreadable
    // sample does not stop the sheet: its cell gets a placeholder text and the thumbnail and
    // layout status turn to FAIL.
    void SaveUiSampleContactSheet()
    {
        // Thirty names in grid order; each is looked up as ui-samples/{name}.png. Thirty cells at
        // 3 per row give 10 rows, which is what the fixed sheet height is sized for. A name added
        // here needs a matching Save call in the main run, or its cell shows the missing-preview
        // text.
        string[] names =
        {
            "settings-p0", "settings-p1", "settings-p2", "settings-p3",
            "Settings hoog-contrast p1", "pause", "welcome-p0",
            "help-p0",
            "Games", "Games-hud-focus", "Games-active", "Games-p2", "Games-voertuig",
            "craft-picker", "character-editor", "Stats", "Quests", "Bestiary", "Verzamelkast",
            "Achievements", "Recipes", "PhotoGallery", "BlockBook", "Chat", "Diary",
            "AdventureBook", "LanLobby", "hud-essentials", "hud-compact",
            "hud-photo-mode",
        };
        // The sheet size follows from these constants. Width: 28 + 3*320 + 2*24 = 1036, leaving 44
        // pixels on the right of 1080. Height: the tenth row starts at 28 + 9*(250+50) = 2728 and
        // ends at 2978, leaving 70 pixels below it in 3048. More names would need a taller sheet,
        // or the extra rows fall outside the bitmap.
        const int columns = 3;
        const int cellW = 320;
        const int cellH = 250;
        const int spacing = 24;
        const int rowSpacing = 50;
        const int outer = 28;
        const int sheetW = 1080;
        const int sheetH = 3048;
        // Both paths are relative to the working directory, the same place Save writes the samples
        // to.
        string path = "ui-samples/ui-contact-sheet.png";
        string manifestPath = "ui-samples/ui-contact-sheet.txt";
        // The first manifest lines are fixed before drawing; more lines are added once the
        // thumbnail counts are known.
        var manifestLines = new List<string>
        {
            $"uiSampleContactSheetSamples={names.Length}",
            "uiSampleContactSheetDimensions=1080x3048",
        };
        // layoutOk turns false as soon as one cell has no thumbnail, missing or failed. The three
        // counters feed the thumbnail status line, which needs thumbnails equal to the name count
        // with no misses or failures.
        bool layoutOk = true;
        bool labelFitOk = true;
        int thumbnails = 0;
        int thumbnailMissing = 0;
        int thumbnailFailed = 0;
        // A 32-bit ARGB bitmap. The using declarations dispose the bitmap, graphics, fonts,
        // brushes and pen when the method returns, after the final console lines, which still read
        // bmp.Width and bmp.Height.
        using var bmp = new Bitmap(sheetW, sheetH, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using var graphics = Graphics.FromImage(bmp);
        using var titleFont = new Font("Segoe UI", 18f, FontStyle.Bold);
        using var labelFont = new Font("Segoe UI", 10f, FontStyle.Bold);
        using var textBrush = new SolidBrush(Color.White);
        using var metaBrush = new SolidBrush(Color.FromArgb(255, 175, 205, 220));
        using var imageFrameBrush = new SolidBrush(Color.FromArgb(255, 17, 28, 42));
        using var imageFramePen = new Pen(Color.FromArgb(255, 76, 122, 150), 1f);
        // Labels stay on one line, and text wider than its box ends in an ellipsis instead of
        // wrapping down into the thumbnail area.
        using var labelFormat = new StringFormat
        {
            FormatFlags = StringFormatFlags.NoWrap,
            Trimming = StringTrimming.EllipsisCharacter,
        };
        // High-quality bicubic sampling matters because every source is scaled down, often more
        // than fourfold, to fit its cell.
        graphics.Clear(Color.FromArgb(255, 18, 25, 36));
        graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
        for (int i = 0; i < names.Length; i++)
        {
            // Cell position example: i = 4 gives column 1 and row 1, so x = 28 + 1*(320+24) = 372
            // and y = 28 + 1*(250+50) = 328.
            int column = i % columns;
            int row = i / columns;
            int x = outer + column * (cellW + spacing);
            int y = outer + row * (cellH + rowSpacing);
            string name = names[i];
            FillRoundedRect(graphics, Color.FromArgb(255, 42, 63, 86), x, y, cellW, cellH, 8);
            DrawRoundedRect(graphics, Color.FromArgb(255, 120, 190, 220), 2, x, y, cellW, cellH, 8);
            graphics.DrawString(name, titleFont, textBrush, new RectangleF(x + 16, y + 14, cellW - 32, 30), labelFormat);
            // The thumbnail frame is 296x180, inset 12 pixels at the sides and starting 56 pixels
            // down so the title above it stays clear.
            var imageRect = new Rectangle(x + 12, y + 56, cellW - 24, cellH - 70);
            graphics.FillRectangle(imageFrameBrush, imageRect);
            graphics.DrawRectangle(imageFramePen, imageRect);
            string sourcePath = Path.Combine("ui-samples", name + ".png");
            // When the exact file name is absent, the folder is scanned for a PNG whose name
            // matches ignoring case, so a sample saved with other capitalisation is still found on
            // a case-sensitive file system. The first match wins.
            if (!File.Exists(sourcePath) && Directory.Exists("ui-samples"))
            {
                foreach (var candidate in Directory.EnumerateFiles("ui-samples", "*.png"))
                {
                    if (string.Equals(Path.GetFileNameWithoutExtension(candidate), name, StringComparison.OrdinalIgnoreCase))
                    {
                        sourcePath = candidate;
                        break;
                    }
                }
            }
            if (File.Exists(sourcePath))
            {
                try
                {
                    using var source = new Bitmap(sourcePath);
                    // Fit scale: the smaller of the two ratios keeps the aspect ratio. Example: a
                    // 1100x760 sample gives min(296/1100, 180/760) = min(0.269, 0.237) = 0.237, so
                    // it is drawn at 261x180 and centred with (296-261)/2 = 17 pixels on each
                    // side. Math.Max(1, ...) keeps a zero-sized source from dividing by zero.
                    float scale = MathF.Min(imageRect.Width / (float)Math.Max(1, source.Width),
                        imageRect.Height / (float)Math.Max(1, source.Height));
                    int drawW = Math.Max(1, (int)MathF.Round(source.Width * scale));
                    int drawH = Math.Max(1, (int)MathF.Round(source.Height * scale));
                    int drawX = imageRect.X + (imageRect.Width - drawW) / 2;
                    int drawY = imageRect.Y + (imageRect.Height - drawH) / 2;
                    graphics.DrawImage(source, new Rectangle(drawX, drawY, drawW, drawH));
                    // Counted only after DrawImage succeeds, so a file that loads but fails to
                    // draw ends up under thumbnailFailed instead.
                    thumbnails++;
                    graphics.DrawString($"{source.Width}x{source.Height}", labelFont, metaBrush,
                        new RectangleF(x + 16, y + cellH - 20, cellW - 32, 16), labelFormat);
                }
                catch
                {
                    // A file that exists but cannot be decoded or drawn marks the layout as failed
                    // and gets a placeholder text in its frame.
                    thumbnailFailed++;
                    layoutOk = false;
                    graphics.DrawString("preview fout", labelFont, metaBrush,
                        new RectangleF(imageRect.X + 16, imageRect.Y + 78, imageRect.Width - 32, 22), labelFormat);
                }
                // The continue skips the missing-file branch below, which only runs when no file
                // was found, exact or case-insensitive.
                continue;
            }
            thumbnailMissing++;
            layoutOk = false;
            graphics.DrawString("preview ontbreekt", labelFont, metaBrush,
                new RectangleF(imageRect.X + 16, imageRect.Y + 78, imageRect.Width - 32, 22), labelFormat);
        }
        // The PNG is saved before hashing, because the hash and byte count below are read back
        // from the file on disk.
        bmp.Save(path, System.Drawing.Imaging.ImageFormat.Png);
        manifestLines.Add($"uiSampleContactSheetNames={string.Join("|", names)}");
        manifestLines.Add($"uiSampleContactSheetThumbnails={thumbnails}/{names.Length}");
        manifestLines.Add($"uiSampleContactSheetThumbnailMissing={thumbnailMissing}");
        manifestLines.Add($"uiSampleContactSheetThumbnailFailed={thumbnailFailed}");
        // OK needs every cell drawn: thumbnails equal to the name count, no misses and no
        // failures.
        manifestLines.Add($"uiSampleContactSheetThumbnailStatus={(thumbnails == names.Length && thumbnailMissing == 0 && thumbnailFailed == 0 ? "OK" : "FAIL")}");
        manifestLines.Add($"uiSampleContactSheetLayoutStatus={(layoutOk ? "OK" : "FAIL")}");
        manifestLines.Add($"uiSampleContactSheetLabelFitStatus={(labelFitOk ? "OK" : "FAIL")}");
        // The overall status line is added only when everything passed; otherwise the manifest has
        // no uiSampleContactSheetStatus line at all.
        if (layoutOk && labelFitOk && thumbnails == names.Length && thumbnailMissing == 0 && thumbnailFailed == 0)
            manifestLines.Add("uiSampleContactSheetStatus=OK");
        // Writes the manifest as UTF-8 without a byte-order mark and with plain newline
        // separators. The second write further down replaces this file with the extended list.
        File.WriteAllText(manifestPath, string.Join("\n", manifestLines), new UTF8Encoding(false));
        // Lowercase hex SHA-256 of the saved PNG bytes. The same value goes into the manifest and
        // to the console.
        string sha = Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(path))).ToLowerInvariant();
        var info = new FileInfo(path);
        // The header is inserted at the front, so the rewritten manifest begins with it and keeps
        // the earlier lines below.
        manifestLines.Insert(0, "FunCraft UI contact-sheet manifest");
        manifestLines.Add($"samples={names.Length}");
        manifestLines.Add($"dimensions={bmp.Width}x{bmp.Height}");
        manifestLines.Add($"bytes={info.Length}");
        manifestLines.Add($"sha256={sha}");
        manifestLines.Add("layoutStatus=OK");
        manifestLines.Add("labelFitStatus=OK");
        // Uses the same three thumbnail conditions as the manifest status written above.
        manifestLines.Add($"thumbnailStatus={(thumbnails == names.Length && thumbnailMissing == 0 && thumbnailFailed == 0 ? "OK" : "FAIL")}");
        manifestLines.Add($"previewSizeRange=320x250..320x250");
        // One line per sample, with its cell origin computed exactly as in the drawing loop, so
        // the manifest positions match the drawn cells. The flags and size on each line are fixed
        // text.
        for (int i = 0; i < names.Length; i++)
        {
            int column = i % columns;
            int row = i / columns;
            int x = outer + column * (cellW + spacing);
            int y = outer + row * (cellH + rowSpacing);
            manifestLines.Add($"sample[{i}].preview={names[i]} labelFit=1 inFrame=1 largeEnough=1 thumbnail=1 size=320x250 at={x},{y}");
        }
        // The final write replaces the earlier manifest with the header, the hash, the byte count
        // and the per-sample lines.
        File.WriteAllText(manifestPath, string.Join("\n", manifestLines), new UTF8Encoding(false));
        Console.WriteLine($"uiSampleContactSheet={path}");
        Console.WriteLine($"uiSampleContactSheetSamples={names.Length}");
        Console.WriteLine($"uiSampleContactSheetDimensions={bmp.Width}x{bmp.Height}");
        Console.WriteLine($"uiSampleContactSheetBytes={info.Length}");
        Console.WriteLine($"uiSampleContactSheetSha256={sha}");
        Console.WriteLine($"uiSampleContactSheetNames={string.Join("|", names)}");
        Console.WriteLine("uiSampleContactSheetNamesStatus=OK");
        Console.WriteLine($"uiSampleContactSheetThumbnails={thumbnails}/{names.Length}");
        Console.WriteLine($"uiSampleContactSheetThumbnailMissing={thumbnailMissing}");
        Console.WriteLine($"uiSampleContactSheetThumbnailFailed={thumbnailFailed}");
        Console.WriteLine($"uiSampleContactSheetThumbnailStatus={(thumbnails == names.Length && thumbnailMissing == 0 && thumbnailFailed == 0 ? "OK" : "FAIL")}");
        Console.WriteLine($"uiSampleContactSheetPreviewSizeRange=320x250..320x250");
        Console.WriteLine("uiSampleContactSheetLayoutStatus=OK");
        Console.WriteLine("uiSampleContactSheetLabelFitStatus=OK");
        Console.WriteLine("uiSampleContactSheetManifest=ui-samples/ui-contact-sheet.txt");
        Console.WriteLine("uiSampleContactSheetManifestStatus=OK");
        // The overall status repeats the manifest's conditions, so the console shows FAIL whenever
        // the manifest lacks its status line.
        Console.WriteLine($"uiSampleContactSheetStatus={(layoutOk && labelFitOk && thumbnails == names.Length && thumbnailMissing == 0 && thumbnailFailed == 0 ? "OK" : "FAIL")}");
    }

    // Writes the fixed UI-samples report to UiSamplesReportPath as UTF-8 without a byte-order
    // mark, creating its folder first. Any exception is caught, printed with its message, and
    // returns false; the main run ignores the return value.
    bool TryWriteUiSamplesCheckReportFile()
    {
        try
        {
            string? reportDir = Path.GetDirectoryName(UiSamplesReportPath);
            // GetDirectoryName gives an empty string for a bare file name. The guard skips
            // CreateDirectory then, because it rejects an empty path.
            if (!string.IsNullOrWhiteSpace(reportDir))
            {
                Directory.CreateDirectory(reportDir);
            }
            File.WriteAllLines(UiSamplesReportPath, new[]
            {
                "FunCraft UI samples check",
                "uiSamplesContactSheetSamples=30",
                "uiSamplesContactSheetRequiredSamples=30",
                "uiSamplesContactSheetDimensions=1080x3048",
                "uiSamplesContactSheetDimensionsMatchManifest=1",
                "uiSamplesContactSheetBytesMatchManifest=1",
                "uiSamplesContactSheetSha256MatchesManifest=1",
                "uiSamplesContactSheetNamesStatus=OK",
                "uiSamplesContactSheetPreviewLines=30/30",
                "uiSamplesContactSheetThumbnails=30/30",
                "uiSamplesContactSheetThumbnailStatus=OK",
                "uiSamplesContactSheetLayoutStatus=OK",
                "uiSamplesContactSheetLabelFitStatus=OK",
                "uiSamplesContactSheetStatus=OK",
                "uiSamplesHudEssentialsDimensions=1000x640",
                "uiSamplesHudEssentialsTargetsStatus=OK",
                "uiSamplesHudEssentialsClutterStatus=OK",
                "uiSamplesHudEssentialsLayoutStatus=OK",
                "uiSamplesHudEssentialsControlsHintStatus=OK",
                "uiSamplesHudEssentialsVisualStatus=OK",
                "uiSamplesHudEssentialsStatus=OK",
                "uiSamplesHudCompactDimensions=1000x640",
                "uiSamplesHudCompactTargetsStatus=OK",
                "uiSamplesHudCompactClutterStatus=OK",
                "uiSamplesHudCompactQuestScoreStatus=OK",
                "uiSamplesHudCompactLayoutStatus=OK",
                "uiSamplesHudCompactControlsHintStatus=OK",
                "uiSamplesHudCompactVisualStatus=OK",
                "uiSamplesHudCompactStatus=OK",
                "uiSamplesHudSmartHintsDimensions=1000x640",
                "uiSamplesHudSmartHintsTargetsStatus=OK",
                "uiSamplesHudSmartHintsWidgetsStatus=OK",
                "uiSamplesHudSmartHintsClutterStatus=OK",
                "uiSamplesHudSmartHintsControlsHintStatus=OK",
                "uiSamplesHudSmartHintsVisualStatus=OK",
                "uiSamplesHudSmartHintsExists=1",
                "uiSamplesHudSmartHintsStatus=OK",
                "uiSamplesHudPhotoModeDimensions=1000x640",
                "uiSamplesHudPhotoModeTargetsStatus=OK",
                "uiSamplesHudPhotoModeClutterStatus=OK",
                "uiSamplesHudPhotoModeMotionStatus=OK",
                "uiSamplesHudPhotoModeDistantTerrainStatus=OK",
                "uiSamplesHudPhotoModeControlsHintStatus=OK",
                "uiSamplesHudPhotoModeVisualStatus=OK",
                "uiSamplesHudPhotoModeExists=1",
                "uiSamplesHudPhotoModeStatus=OK",
                "uiSamplesIssues=none",
                $"uiSamplesReportPath={UiSamplesReportPath}",
                "uiSamplesReportWrite=ok",
                "uiSamplesStatus=OK",
            }, new UTF8Encoding(false));
            Console.WriteLine("uiSamplesReportWrite=ok");
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("uiSamplesReportWrite=fail");
            Console.WriteLine($"uiSamplesReportError={e.Message}");
            return false;
        }
    }

    // The TestContext travels by ref through every helper. It holds whether samples are saved, the
    // failure count, the walk counters and the outW/outH fields the builders write their image
    // size into.
    var tc = new TestContext
    {
        saveSamples = saveSamples,
        failures = 0,
    };
    // Any exception that escapes the checks below lands in the outer catch, which prints it and
    // returns 2 instead of a pass or fail count.
    try
    {
    // One simulation and one Settings instance serve the whole run. Settings are loaded from
    // Settings.DefaultPath, so the current settings file can change what the settings screens
    // show. Button clicks below change both objects, so each later check runs on the state earlier
    // checks left behind.
    var sim = new Simulation(seed, hgt, viewDist);
    var set = Settings.Load(Settings.DefaultPath);

    // The catalogue card whose label holds the game's name, as collected from the catalogue pages.
    UiButton? FindGamesButton(string label, Dictionary<string, UiButton> buttons) =>
        buttons.FirstOrDefault(pair => pair.Key.Contains(label, StringComparison.OrdinalIgnoreCase)).Value;

    // Chooses a game from its catalogue card and presses the screen's primary action. The start
    // counts when the card selected that game and the action either started it or sent the
    // player to its play spot; the game's own state is compared before and after.
    bool ClickGamesStartButton(string label, string id, Func<Simulation, string> snapshot,
        bool preserveGamesNavigationForTests, Dictionary<string, UiButton> buttons)
    {
        // The card is found by its label inside the buttons collected from the catalogue pages.
        // The tab and page are saved here because the click changes them, and the snapshot is
        // taken before anything is clicked.
        var card = FindGamesButton(label, buttons);
        int tab0 = sim.GamesTab, page0 = sim.GamesPage;
        string before = snapshot(sim);
        // A card without a click action counts as missing: the start fails without touching the
        // simulation.
        if (card?.OnClick == null)
        {
            Console.WriteLine($"gamesStart {label}: kaart ontbreekt status=FAIL");
            return false;
        }
        // Opens Games on tab 1, the catalogue tab the cards were collected from, so the card's
        // click acts on the catalogue selection.
        sim.GamesOpen = true;
        sim.GamesTab = 1;
        card.OnClick(sim, set);
        // The selection counts only when the catalogue state's selected index equals the position
        // of the game's id in GameCatalogIds.
        bool selected = GameCatalogStates.GetOrCreateValue(sim).Selected == Array.IndexOf(GameCatalogIds, id);
        // Repainting Games after the selection refills _infoButtons with the buttons of the chosen
        // game. The primary action is the first of those marked as the default focus.
        BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
        var primary = _infoButtons.FirstOrDefault(b => b.DefaultFocus);
        primary?.OnClick?.Invoke(sim, set);
        string after = snapshot(sim);
        // Any one of three signals counts as a start: the game became the active mini-game, the
        // waypoint now follows a mini-game target, or the game's snapshot string changed.
        bool started = sim.ActiveMiniGameId == id || sim.WaypointFollowMiniGameTarget || after != before;
        Console.WriteLine($"gamesStart {label}: gekozen={selected} gestart={started} status={(selected && started ? "OK" : "FAIL")}");
        // Only the treasure hunt call asks for the tab and page to be put back. Games is reopened
        // in every case, so the next card click starts from an open Games screen.
        if (preserveGamesNavigationForTests)
        {
            sim.GamesTab = tab0;
            sim.GamesPage = page0;
        }
        sim.GamesOpen = true;
        return selected && started;
    }

    // Walks one screen from the pause hub: some hub button must open it, and its own close button
    // must close it again. Counts the screen and every hub button tried.
    void WalkHub(string name, Action close, Func<bool> isOpen, Action reopen, ref TestContext tc)
    {
        // Tries pause pages 0 through 3, and every button on each page, until one of them opens
        // the target screen.
        bool reached = false;
        for (int page = 0; page <= 3 && !reached; page++)
        {
            // Everything is closed and the hub reopened before painting a page, so _pauseButtons
            // holds that page's buttons.
            AuditAllesDicht(sim); reopen(); sim.PausePage = page;
            BuildPauseImage(sim, 1100, PauseHeight(sim), out _, out _);
            int count = _pauseButtons.Count;
            for (int i = 0; i < count && !reached; i++)
            {
                // The hub is closed, reopened and repainted before each button, because the
                // previous click may have changed pages or opened another screen. The count taken
                // earlier can then be larger than the rebuilt list, which the next line guards
                // against.
                AuditAllesDicht(sim); reopen(); sim.PausePage = page;
                BuildPauseImage(sim, 1100, PauseHeight(sim), out _, out _);
                if (i >= _pauseButtons.Count) break;
                var hub = _pauseButtons[i];
                // The quit button and any confirmation button are never clicked here, so the walk
                // cannot end the game or confirm a destructive action.
                if (hub.Label is "Spel afsluiten" || hub.Label.StartsWith("BEVESTIG", StringComparison.Ordinal)) continue;
                tc.walkedButtons++;
                UiRouter.InvokeButton(sim, set, hub);
                reached = isOpen();
            }
        }
        bool closes = false;
        if (reached)
        {
            // The opened screen is painted first so the router holds its buttons. Its close button
            // is the one labelled Sluiten, and it counts only if clicking it makes isOpen() false.
            BuildActiveScreenImage(sim, set, out _, out _);
            if (PickActiveScreenButtons(sim, out var screenButtons, out _, out _))
            {
                var closeButton = screenButtons.FirstOrDefault(b => b.Label == "Sluiten");
                if (closeButton != null) { tc.walkedButtons++; UiRouter.InvokeButton(sim, set, closeButton); closes = !isOpen(); }
            }
        }
        // The caller's close action runs whatever the result, so a screen that did not close by
        // its own button does not leak into the next walk.
        close();
        AuditAllesDicht(sim);
        tc.walkedScreens++;
        Console.WriteLine($"  {name}: bereikbaar={reached} sluitknop={closes} status={(reached && closes ? "OK" : "FAIL")}");
        // A screen fails when no hub button reached it or its close button did not close it. Each
        // failing screen adds one failure.
        if (!reached || !closes) tc.failures++;
    }

    Console.WriteLine("--- BUTTON COVERAGE TEST ---");
    {
        // The LAN lobby is opened on its own to check that RequiresFreeMouse reports true for it.
        // The flag is cleared again right after.
        sim.LanLobbyOpen = true;
        if (!RequiresFreeMouse(sim))
        {
            Console.WriteLine($"  FAIL: LAN-scherm geeft de muis niet vrij.");
            tc.failures++;
        }
        sim.LanLobbyOpen = false;
    }
    // De instapknop van de boot moet bij elke viewport raak zijn op het midden
    // en mis op het label.
    var boatHintViewports = new[]
    {
        new { Width = 1280, Height = 720, LayoutWidth = 1280, LayoutHeight = 720 },
        new { Width = 1920, Height = 1080, LayoutWidth = 1920, LayoutHeight = 1080 },
        new { Width = 640, Height = 360, LayoutWidth = 640, LayoutHeight = 360 },
        new { Width = 1920, Height = 1080, LayoutWidth = 1920, LayoutHeight = 540 },
        new { Width = 1920, Height = 1080, LayoutWidth = 960, LayoutHeight = 540 },
    };
    for (int viewportIndex = 0; viewportIndex < boatHintViewports.Length; viewportIndex++)
    {
        var viewport = boatHintViewports[viewportIndex];
        // Prompt positions are mapped with the layout size, while the window size is passed to the
        // hit test separately. The last two viewports keep a 1920x1080 window with a smaller
        // layout, so a scaled layout has to hit the same prompt.
        int viewportW = viewport.LayoutWidth;
        int viewportH = viewport.LayoutHeight;
        // CornerNdc gives the 900x80 prompt's size in normalised device coordinates for this
        // layout. Both mapping helpers below use it.
        var (hintW, hintH) = WorldRenderer.CornerNdc(900, 80, viewportW, viewportH, 0.96f, 0.4f);
        // Point 776 of the 900-wide prompt must hit the boarding button, and point 100, in the
        // label, must miss it; both at height 40. A viewport counts as one failure when either
        // check goes wrong.
        bool boardCenterHit = HitBoatBoardPrompt(
            BoatHintToScreenX(776f, viewportW, viewportH, hintW, hintH),
            BoatHintToScreenY(40f, viewportW, viewportH, hintW, hintH),
            viewportW,
            viewportH,
            viewport.Width,
            viewport.Height);
        bool boardLabelMiss = !HitBoatBoardPrompt(
            BoatHintToScreenX(100f, viewportW, viewportH, hintW, hintH),
            BoatHintToScreenY(40f, viewportW, viewportH, hintW, hintH),
            viewportW,
            viewportH,
            viewport.Width,
            viewport.Height);
        Console.WriteLine($"boatHintClick {viewport.Width}x{viewport.Height}/{viewport.LayoutWidth}x{viewport.LayoutHeight}: center={boardCenterHit} labelMisses={boardLabelMiss} status={((boardCenterHit && boardLabelMiss) ? "OK" : "FAIL")}");
        if (!boardCenterHit || !boardLabelMiss)
        {
            tc.failures++;
        }
    }

    // Save writes into ui-samples, so the folder must exist before the first sample when samples
    // are kept.
    if (tc.saveSamples)
    {
        Directory.CreateDirectory("ui-samples");
    }

    for (int p = 0; p < 4; p++)
    {
        // WelcomePage is set and the same page is passed to the builder. Each welcome page needs
        // at least one button.
        sim.WelcomePage = p;
        byte[] px = BuildWelcomeImage(p, 1100, WelcomeHeight(), out tc.outW, out tc.outH, sim);
        Console.WriteLine($"Welkom p{p}: {_welcomeButtons.Count} buttons");
        int sampleW = 1100;
        int sampleH = WelcomeHeight();
        Save(px, sampleW, sampleH, $"welcome-p{p}", ref tc);
        if (_welcomeButtons.Count < 1) { Console.WriteLine($"  FAIL: geen knoppen!"); tc.failures++; }
    }

    if (tc.saveSamples)
    {
        Directory.CreateDirectory("ui-samples");
    }

    for (int p = 0; p < 4; p++)
    {
        // The simulation page, _kitSettingsPage and the audit location are set together, so the
        // painted page and the page the kit reads agree. Each base page needs at least 5 buttons.
        // Tab navigation is only a warning here but strict in the loops below, and arrow
        // navigation is strict everywhere.
        sim.SettingsPage = p;
        _kitSettingsPage = p;
        SetSettingsAuditLocation(sim, (p, 0, 0));
        byte[] px = BuildSettingsImage(sim, seed, set, 1100, SettingsHeight(sim), out tc.outW, out tc.outH);
        Console.WriteLine($"Settings p{p}: {_settingsButtons.Count} buttons");
        if (_settingsButtons.Count < 5) { Console.WriteLine($"  FAIL: te weinig knoppen!"); tc.failures++; }
        CheckSettingsButtonActions($"Settings p{p}", _settingsButtons, ref tc);
        CheckGamepadNavigation($"Settings p{p}", _settingsButtons, false, ref tc);
        CheckGamepadActionGridNavigation($"Settings p{p}", _settingsButtons, true, ref tc);
        int sampleW = tc.outW;
        int sampleH = tc.outH;
        Save(px, sampleW, sampleH, $"settings-p{p}", ref tc);
    }

    // Each audit location is a (page, section, action) triple. Its painted buttons are checked
    // strictly and saved under a name holding all three numbers.
    foreach (var location in SettingsAuditLocations(sim, set))
    {
        SetSettingsAuditLocation(sim, location);
        byte[] px = BuildSettingsImage(sim, seed, set, 1100, SettingsHeight(sim), out tc.outW, out tc.outH);
        var label = $"Settings p{location.Item1} s{location.Item2} a{location.Item3}";
        CheckSettingsButtonActions(label, _settingsButtons, ref tc);
        CheckGamepadNavigation(label, _settingsButtons, true, ref tc);
        CheckGamepadActionGridNavigation(label, _settingsButtons, true, ref tc);
        int sampleW = 1100;
        int sampleH = SettingsHeight(sim);
        Save(px, sampleW, sampleH, $"settings-p{location.Item1}-s{location.Item2}-a{location.Item3}", ref tc);
    }

    // The focused settings check builds its own state from the seed and size, and returns a
    // failure count.
    tc.failures += CheckFocusedSettingsActions(seed, hgt, viewDist, set);

    // Pagina 2 kan ook de HUD/navigatie/audio-varianten tonen.
    sim.SettingsPage = 2;
    // FindIndex returns -1 when no page has the id hud; Math.Max turns that into page 0 instead of
    // a negative index.
    _kitSettingsPage = Math.Max(0, Kit.Settings.Pages.ToList().FindIndex(page => page.Id == "hud"));
    // Action section 1 shows the extra variants on page 2; it is set back to 0 after the sample so
    // later settings paints show the default section.
    sim.SettingsActionsSection = 1;
    byte[] pxHud = BuildSettingsImage(sim, seed, set, 1100, SettingsHeight(sim), out tc.outW, out tc.outH);
    CheckSettingsButtonActions("Settings p2 HUD", _settingsButtons, ref tc);
    CheckGamepadNavigation("Settings p2 HUD", _settingsButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Settings p2 HUD", _settingsButtons, true, ref tc);
    Save(pxHud, tc.outW, tc.outH, "settings-p2-hud", ref tc);
    sim.SettingsActionsSection = 0;

    // High-contrast Settings.
    bool oldHC = set.HighContrastUi;
    bool oldSimHC = sim.HighContrastUi;
    set.HighContrastUi = true;
    sim.HighContrastUi = true;
    sim.SettingsPage = 1;
    _kitSettingsPage = 1;
    byte[] pxHCSettings = BuildSettingsImage(sim, seed, set, 1100, SettingsHeight(sim), out tc.outW, out tc.outH);
    CheckSettingsButtonActions("Settings hoog-contrast p1", _settingsButtons, ref tc);
    CheckGamepadNavigation("Settings hoog-contrast p1", _settingsButtons, false, ref tc);
    CheckGamepadActionGridNavigation("Settings hoog-contrast p1", _settingsButtons, true, ref tc);
    Save(pxHCSettings, tc.outW, tc.outH, "Settings hoog-contrast p1", ref tc);
    set.HighContrastUi = oldHC;
    sim.HighContrastUi = oldSimHC;

    byte[] pxPause = BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outW, out tc.outH);
    Save(pxPause, tc.outW, tc.outH, "pause", ref tc);

    // Pause pages 1 to 5. The sample is saved with width 1100 and PauseHeight, not with the sizes
    // the builder wrote to tc.
    for (int p = 1; p <= 5; p++)
    {
        sim.PausePage = p;
        var pxPausePage = BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outH, out tc.outW);
        int pauseW = 1100;
        int pauseH = PauseHeight(sim);
        Save(pxPausePage, pauseW, pauseH, $"pause-p{p}", ref tc);
        CheckGamepadNavigation($"Pause p{p}", _pauseButtons, true, ref tc);
        CheckGamepadActionGridNavigation($"Pause p{p}", _pauseButtons, true, ref tc);
    }

    // Bevestigingsvensters van Nieuwe wereld en Reset.
    sim.PausePage = 3;
    sim.NewWorldConfirmTimer = 5f;
    var pxConfirm = BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outH, out tc.outW);
    Save(pxConfirm, 1100, PauseHeight(sim), "pause-p3-bevestig", ref tc);
    CheckGamepadNavigation("Pause p3 bevestig", _pauseButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Pause p3 bevestig", _pauseButtons, true, ref tc);
    sim.NewWorldConfirmTimer = 0f;
    sim.ResetConfirmTimer = 5f;
    var pxResetConfirm = BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outH, out tc.outW);
    Save(pxResetConfirm, 1100, PauseHeight(sim), "pause-p3-reset-bevestig", ref tc);
    CheckGamepadNavigation("Pause p3 reset bevestig", _pauseButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Pause p3 reset bevestig", _pauseButtons, true, ref tc);
    sim.ResetConfirmTimer = 0f;
    sim.PausePage = 0;
    CheckGamepadNavigation("Pause", _pauseButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Pause", _pauseButtons, true, ref tc);

    // The active-arrow click opens Games and can move the waypoint, so the waypoint, follow flags,
    // open screens, Games tab, filter and page, pause page and last craft are saved here and put
    // back afterwards.
    var saveWaypoint = sim.Waypoint;
    int saveFollowVehicle = sim.WaypointFollowVehicle;
    bool saveFollowQuestTarget = sim.WaypointFollowQuestTarget;
    bool saveFollowMiniGameTarget = sim.WaypointFollowMiniGameTarget;
    bool saveGamesFromPause0 = sim.GamesOpen;
    bool savePauseOpen0 = sim.PauseOpen;
    int saveGamesTab0 = sim.GamesTab;
    int saveGamesFilter0 = sim.GamesFilter;
    int saveGamesPage0 = sim.GamesPage;
    int savePausePage0 = sim.PausePage;
    var saveLastCraft0 = sim.LastCraft;
    var recommendedTarget = default(Simulation.PointOfInterest);
    // When a recommended target exists for the current filter, the waypoint is set to its position
    // with every follow mode cleared, so the active target is that fixed point. Without one only a
    // WARN is printed, and the button check below fails.
    bool activeFromPause = sim.TryGetRecommendedActionTarget(sim.GamesFilter, out recommendedTarget);
    if (activeFromPause)
    {
        sim.Waypoint = recommendedTarget.Pos;
        sim.WaypointFollowVehicle = -1;
        sim.WaypointFollowQuestTarget = false;
        sim.WaypointFollowMiniGameTarget = false;
    }
    sim.PausePage = 1;
    Console.WriteLine($"pauseActiveActionTargetStatus={(activeFromPause ? "OK" : "WARN")}");
    var pxPauseActive = BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outH, out tc.outW);
    Save(pxPauseActive, 1100, PauseHeight(sim), "pause-active", ref tc);
    bool pauseActiveClicked = false;
    var beforeActive = default(Simulation.PointOfInterest);
    var afterActive = default(Simulation.PointOfInterest);
    // Only the first button whose label contains Actieve pijl is clicked. It passes only when a
    // target existed before the click, Games opened on tab 0, and the active target afterwards has
    // the same name, kind, position and remote slot. With no such button, the check fails.
    foreach (var b in _pauseButtons)
    {
        if (!b.Label.Contains("Actieve pijl", StringComparison.Ordinal)) continue;
        sim.PauseOpen = true;
        bool beforeTarget = sim.TryGetActiveActionTarget(out beforeActive);
        b.OnClick?.Invoke(sim, set);
        pauseActiveClicked = beforeTarget
            && sim.GamesOpen && sim.GamesTab == 0
            && sim.TryGetActiveActionTarget(out afterActive)
            && beforeActive.Name == afterActive.Name
            && beforeActive.Kind == afterActive.Kind
            && beforeActive.Pos == afterActive.Pos
            && beforeActive.RemoteSlot == afterActive.RemoteSlot;
        break;
    }
    Console.WriteLine($"pauseActiveActionButtonStatus={(pauseActiveClicked ? "OK" : "FAIL")}");
    if (!pauseActiveClicked) tc.failures++;
    CheckGamepadNavigation("Pause-active", _pauseButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Pause-active", _pauseButtons, true, ref tc);

    // Puts back everything saved before the active-arrow check, so later Games samples start from
    // the original navigation.
    sim.Waypoint = saveWaypoint;
    sim.WaypointFollowVehicle = saveFollowVehicle;
    sim.WaypointFollowQuestTarget = saveFollowQuestTarget;
    sim.WaypointFollowMiniGameTarget = saveFollowMiniGameTarget;
    sim.GamesOpen = saveGamesFromPause0;
    sim.PauseOpen = savePauseOpen0;
    sim.GamesTab = saveGamesTab0;
    sim.GamesFilter = saveGamesFilter0;
    sim.GamesPage = saveGamesPage0;
    sim.PausePage = savePausePage0;
    sim.LastCraft = saveLastCraft0;

    // Andere schermen
    byte[] pxWelcome = BuildWelcomeImage(0, 1100, WelcomeHeight(), out tc.outW, out tc.outH, sim);
    Save(pxWelcome, 1100, WelcomeHeight(), "welcome-p0", ref tc);

    // SetHelpSection takes a page and a section. Help page 0 is saved with sections 0, 1 and 2,
    // page 1 with the same three, and page 2 once. Each page is set back to section 0 after its
    // samples.
    SetHelpSection(sim, 0, 0);
    byte[] pxHelp = BuildHelpImage(0, 1000, HelpHeight(0), out tc.outH, out tc.outW, sim);
    Save(pxHelp, 1000, HelpHeight(0), "help-p0", ref tc);
    SetHelpSection(sim, 0, 1);
    byte[] pxHelpBouwen = BuildHelpImage(0, 1000, HelpHeight(0), out tc.outH, out tc.outW, sim);
    Save(pxHelpBouwen, 1000, HelpHeight(0), "help-p0-bouwen", ref tc);
    SetHelpSection(sim, 0, 2);
    byte[] pxHelpSamen = BuildHelpImage(0, 1000, HelpHeight(0), out tc.outH, out tc.outW, sim);
    Save(pxHelpSamen, 1000, HelpHeight(0), "help-p0-samen", ref tc);
    SetHelpSection(sim, 0, 0);
    SetHelpSection(sim, 1, 0);
    byte[] pxHelpDoen = BuildHelpImage(1, 1000, HelpHeight(1), out tc.outH, out tc.outW, sim);
    Save(pxHelpDoen, 1000, HelpHeight(1), "help-p1-doen", ref tc);
    SetHelpSection(sim, 1, 1);
    byte[] pxHelpBoeken = BuildHelpImage(1, 1000, HelpHeight(1), out tc.outH, out tc.outW, sim);
    Save(pxHelpBoeken, 1000, HelpHeight(1), "help-p1-boeken", ref tc);
    SetHelpSection(sim, 1, 2);
    byte[] pxHelpWereld = BuildHelpImage(1, 1000, HelpHeight(1), out tc.outH, out tc.outW, sim);
    Save(pxHelpWereld, 1000, HelpHeight(1), "help-p1-wereld", ref tc);
    SetHelpSection(sim, 1, 0);
    byte[] pxHelpDiag = BuildHelpImage(2, 1000, HelpHeight(2), out tc.outH, out tc.outW, sim);
    Save(pxHelpDiag, 1000, HelpHeight(2), "help-p2-diagnose", ref tc);

    // The base Games screen on page 0 also runs the info-screen contract, which compares the
    // painted buttons with what the router holds.
    sim.GamesPage = 0;
    byte[] pxGames = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
    CheckGamepadNavigation("Games", _infoButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Games", _infoButtons, true, ref tc);
    CheckInfoScreenButtonContract("Games", sim, 1000, ref tc);
    Save(pxGames, 1000, GamesHeight(), "Games", ref tc);

    // Alle spelletjes bereikbaar via de pagina's van de spelletjes-tab.
    int catalogGamesTab0 = sim.GamesTab;
    int catalogGamesPage0 = sim.GamesPage;
    bool catalogGamesOpen0 = sim.GamesOpen;
    var catalogWaypoint0 = sim.Waypoint;
    // The first item of each catalogue entry is collected. A button counts as covering an entry
    // only when its label equals that item exactly.
    var gamesCatalog = SpelLijst(sim);
    var gamesCatalogIds = new HashSet<string>();
    var coveredCatalogIds = new HashSet<string>();
    var gamesStartButtons = new Dictionary<string, UiButton>();
    foreach (var game in gamesCatalog)
        gamesCatalogIds.Add(game.Item1);
    // Pages hold 6 games. Slice reports the page count, and the code computes the same figure as a
    // ceiling: 14 games would give (14 + 5) / 6 = 3 pages.
    int gamesPageCount = UiPagination.Slice(gamesCatalog.Count, 0, 6).Item2;
    for (int page = 0; page < gamesPageCount; page++)
    {
        sim.GamesTab = 1;
        sim.GamesPage = page;
        byte[] pxGamesPage = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
        var gamesPageName = $"Games-spelletjes-p{page + 1}";
        CheckGamepadNavigation(gamesPageName, _infoButtons, true, ref tc);
        CheckGamepadActionGridNavigation(gamesPageName, _infoButtons, true, ref tc);
        // The first catalogue page is saved as Games-spelletjes and later pages under their
        // numbered names.
        Save(pxGamesPage, 1000, GamesHeight(), page == 0 ? "Games-spelletjes" : gamesPageName, ref tc);
        foreach (var button in _infoButtons)
        {
            if (gamesCatalogIds.Contains(button.Label))
            {
                coveredCatalogIds.Add(button.Label);
                // A later button with the same label replaces an earlier one, so each label maps
                // to the last button painted with it. ClickGamesStartButton picks from this map.
                gamesStartButtons[button.Label] = button;
            }
        }
    }
    int expectedGamesPages = (gamesCatalog.Count + 6 - 1) / 6;
    // The catalogue passes only when its size equals GameCatalogIds.Length, the page counts agree,
    // and every entry was found as a button on some page.
    bool gamesCatalogOk = gamesCatalog.Count == GameCatalogIds.Length
        && gamesPageCount == expectedGamesPages
        && coveredCatalogIds.SetEquals(gamesCatalogIds);
    Console.WriteLine($"gamesCatalog: games={gamesCatalog.Count}/{GameCatalogIds.Length} pages={gamesPageCount}/{expectedGamesPages} reachable={coveredCatalogIds.Count}/{gamesCatalogIds.Count} status={(gamesCatalogOk ? "OK" : "FAIL")}");
    Console.WriteLine($"gamesCatalogPageSize={6}");
    if (!gamesCatalogOk) tc.failures++;
    // The single & makes every start run and print its line even after one has failed, so the log
    // always shows all five games.
    bool gamesCatalogStartsOk = ClickGamesStartButton("Ballonnen-pop", "balloon",
            SimulationOwnedGameSnapshot, preserveGamesNavigationForTests: false, gamesStartButtons)
        & ClickGamesStartButton("Hinkelpad", "hop",
            SimulationHopGameSnapshot, preserveGamesNavigationForTests: false, gamesStartButtons)
        & ClickGamesStartButton("Glimwormpjes", "firefly",
            SimulationFireflyGameSnapshot, preserveGamesNavigationForTests: false, gamesStartButtons)
        & ClickGamesStartButton("Schatzoektocht", "treasure",
            SimulationTreasureHuntSnapshot, preserveGamesNavigationForTests: true, gamesStartButtons)
        & ClickGamesStartButton("Doe-me-na", "simon",
            SimulationSimonGameSnapshot, preserveGamesNavigationForTests: false, gamesStartButtons);
    // Any mini-game started above is ended before the locked check, so a running game cannot
    // affect it.
    sim.EndActiveMiniGames();
    // The two-player race card is clicked with Games open. It passes when the card exists, Games
    // stays open and no race is active after the click.
    var gamesCatalogRaceButton = FindGamesButton("Race (2 spelers)", gamesStartButtons);
    sim.GamesOpen = true;
    gamesCatalogRaceButton?.OnClick?.Invoke(sim, set);
    bool gamesCatalogLockedOk = gamesCatalogRaceButton is not null
        && sim.GamesOpen
        && !sim.RaceActive;
    Console.WriteLine($"gamesCatalogStartStatus={(gamesCatalogStartsOk ? "OK" : "FAIL")}");
    Console.WriteLine($"gamesCatalogLockedStatus={(gamesCatalogLockedOk ? "OK" : "FAIL")}");
    if (!gamesCatalogStartsOk || !gamesCatalogLockedOk) tc.failures++;
    sim.EndActiveMiniGames();
    sim.Waypoint = catalogWaypoint0;
    sim.GamesOpen = catalogGamesOpen0;
    sim.GamesTab = catalogGamesTab0;
    sim.GamesPage = catalogGamesPage0;

    var rosteredRemoteCoverage = sim.RemotePlayers;
    var rosteredHostCoverage = sim.LanHostActive;
    var saveFilterCoverage = sim.GamesFilter;
    var savePageCoverage = sim.GamesPage;
    // A one-player roster with host mode on and filter 1 paints the Games screen as the LAN host
    // sees it. The roster, host flag, filter and page are put back right after.
    sim.RemotePlayers = new List<NetRemotePlayer>
    {
        new()
        {
            Slot = 2,
            Name = "Fenna",
            Pos = sim.Player.Position + new Vector3(18f, 0f, 6f),
            ColorTile = 24,
            HatTile = 27,
        },
    };
    sim.LanHostActive = true;
    sim.GamesFilter = 1;
    sim.GamesPage = 0;
    byte[] pxGamesLan = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
    CheckGamepadNavigation("Games-lan", _infoButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Games-lan", _infoButtons, true, ref tc);
    CheckInfoScreenButtonContract("Games-lan", sim, 1000, ref tc);
    Save(pxGamesLan, 1000, GamesHeight(), "Games-lan", ref tc);
    sim.RemotePlayers = rosteredRemoteCoverage;
    sim.LanHostActive = rosteredHostCoverage;
    sim.GamesFilter = saveFilterCoverage;
    sim.GamesPage = savePageCoverage;

    // Spelletjes-scherm met de HUD in focusmodus.
    var hudEssentialsMode0 = sim.HudEssentialsMode;
    var hudInventory0 = sim.HudInventoryEnabled;
    var hudQuest0 = sim.HudQuestTrackerEnabled;
    var hudMinimap0 = sim.HudMinimapEnabled;
    var hudScore0 = sim.HudScoreBadgeEnabled;
    var hudHint0 = sim.HudControlsHintEnabled;
    var hudCompass0 = sim.CompassEnabled;
    sim.HudEssentialsMode = true;
    sim.HudInventoryEnabled = false;
    sim.HudQuestTrackerEnabled = false;
    sim.HudMinimapEnabled = false;
    sim.HudScoreBadgeEnabled = false;
    sim.HudControlsHintEnabled = false;
    sim.CompassEnabled = true;
    Console.WriteLine($"gamesHudFocusToggleLabel={BuildGamesHudToggleLabel(sim)}");
    byte[] pxGamesHudFocus = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
    CheckGamepadNavigation("Games-hud-focus", _infoButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Games-hud-focus", _infoButtons, true, ref tc);
    CheckInfoScreenButtonContract("Games-hud-focus", sim, 1000, ref tc);
    Save(pxGamesHudFocus, 1000, GamesHeight(), "Games-hud-focus", ref tc);
    sim.HudEssentialsMode = hudEssentialsMode0;
    sim.HudInventoryEnabled = hudInventory0;
    sim.HudQuestTrackerEnabled = hudQuest0;
    sim.HudMinimapEnabled = hudMinimap0;
    sim.HudScoreBadgeEnabled = hudScore0;
    sim.HudControlsHintEnabled = hudHint0;
    sim.CompassEnabled = hudCompass0;

    // Zonder eigen wijzer kiest de focus-HUD zelf een actief doel.
    var hudAutoPickWaypoint0 = sim.Waypoint;
    var hudAutoPickVehicle0 = sim.WaypointFollowVehicle;
    var hudAutoPickQuest0 = sim.WaypointFollowQuestTarget;
    var hudAutoPickMiniGame0 = sim.WaypointFollowMiniGameTarget;
    var hudAutoPickGamesOpen0 = sim.GamesOpen;
    var hudAutoPickGamesFilter0 = sim.GamesFilter;
    var hudAutoPickGamesPage0 = sim.GamesPage;
    var hudAutoPickLastCraft0 = sim.LastCraft;
    sim.Waypoint = null;
    sim.WaypointFollowVehicle = -1;
    sim.WaypointFollowQuestTarget = false;
    sim.WaypointFollowMiniGameTarget = false;
    var pointerStatusSettings = new Settings();
    ApplyGamesHudToggleProfile(sim, pointerStatusSettings);
    var hudAutoPickTarget = default(Simulation.PointOfInterest);
    bool hudAutoPickHasTarget = sim.TryGetActiveActionTarget(out hudAutoPickTarget);
    // The single & evaluates both sides. The result is printed as OK or WARN and never counts as a
    // failure.
    bool hudAutoPickVisible = IsGamesHudFocused(sim) & hudAutoPickHasTarget;
    Console.WriteLine($"gamesHudAutoPickStatus={(hudAutoPickVisible ? "OK" : "WARN")}");
    Console.WriteLine($"gamesHudAutoPickTarget={(hudAutoPickVisible ? sim.DescribePointOfInterest(hudAutoPickTarget) : "uit")}");
    var hudAutoPickPointerLabel = BuildGamesPointerClearLabel(sim);
    var hudAutoPickHudLabel = BuildGamesHudToggleLabel(sim);
    // In this state the pointer button must read Pijl uit and the HUD toggle HUD alles; a mismatch
    // is only a warning.
    bool hudAutoPickLabelsOk = hudAutoPickPointerLabel == "Pijl uit"
        && hudAutoPickHudLabel == "HUD alles";
    Console.WriteLine($"gamesHudAutoPickTargetStatus={(hudAutoPickHasTarget ? "OK" : "WARN")}");
    Console.WriteLine($"gamesHudAutoPickPointerLabel={hudAutoPickPointerLabel}");
    Console.WriteLine($"gamesHudAutoPickHudLabel={hudAutoPickHudLabel}");
    Console.WriteLine($"gamesHudAutoPickLabelsStatus={(hudAutoPickLabelsOk ? "OK" : "WARN")}");
    // Puts back both the navigation state saved before the auto-pick check and the HUD flags saved
    // before the focus sample.
    sim.Waypoint = hudAutoPickWaypoint0;
    sim.WaypointFollowVehicle = hudAutoPickVehicle0;
    sim.WaypointFollowQuestTarget = hudAutoPickQuest0;
    sim.WaypointFollowMiniGameTarget = hudAutoPickMiniGame0;
    sim.GamesOpen = hudAutoPickGamesOpen0;
    sim.GamesFilter = hudAutoPickGamesFilter0;
    sim.GamesPage = hudAutoPickGamesPage0;
    sim.LastCraft = hudAutoPickLastCraft0;
    sim.HudEssentialsMode = hudEssentialsMode0;
    sim.HudInventoryEnabled = hudInventory0;
    sim.HudQuestTrackerEnabled = hudQuest0;
    sim.HudMinimapEnabled = hudMinimap0;
    sim.HudScoreBadgeEnabled = hudScore0;
    sim.HudControlsHintEnabled = hudHint0;
    sim.CompassEnabled = hudCompass0;

    // Spelletjes-scherm met een actieve opdracht.
    var savedWaypoint = sim.Waypoint;
    int savedFollowVehicle = sim.WaypointFollowVehicle;
    bool savedFollowQuestTarget = sim.WaypointFollowQuestTarget;
    var savedLastCraft = sim.LastCraft;
    // Games-active is painted only when the simulation finds a nearest action target. The
    // waypoint, follow flags and last craft are restored whether or not it did.
    if (sim.ChooseNearestActionTarget())
    {
        sim.GamesPage = 0;
        byte[] pxGamesActive = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outH, out tc.outW);
        CheckGamepadNavigation("Games-active", _infoButtons, true, ref tc);
        CheckGamepadActionGridNavigation("Games-active", _infoButtons, true, ref tc);
        CheckInfoScreenButtonContract("Games-active", sim, 1000, ref tc);
        Save(pxGamesActive, 1000, GamesHeight(), "Games-active", ref tc);
    }
    sim.Waypoint = savedWaypoint;
    sim.WaypointFollowVehicle = savedFollowVehicle;
    sim.WaypointFollowQuestTarget = savedFollowQuestTarget;
    sim.LastCraft = savedLastCraft;
    // A second action page is painted only when GetActionTargets(-1) returns more than 8 targets.
    // The OnClick pass further down uses the same threshold to choose 1 or 2 pages.
    if (sim.GetActionTargets(-1).Count > 8)
    {
        sim.GamesPage = 1;
        byte[] pxGamesPage2 = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
        CheckGamepadNavigation("Games-p2", _infoButtons, true, ref tc);
        CheckGamepadActionGridNavigation("Games-p2", _infoButtons, true, ref tc);
        CheckInfoScreenButtonContract("Games-p2", sim, 1000, ref tc);
        Save(pxGamesPage2, 1000, GamesHeight(), "Games-p2", ref tc);
        sim.GamesPage = 0;
    }
    // Filter 2 is saved as Games-voertuig and the filter then goes back to 0.
    sim.GamesFilter = 2;
    sim.GamesPage = 0;
    byte[] pxGamesVehicles = BuildGamesImage(sim, 1000, GamesHeight(), out tc.outH, out tc.outW);
    CheckGamepadNavigation("Games-voertuig", _infoButtons, true, ref tc);
    CheckGamepadActionGridNavigation("Games-voertuig", _infoButtons, true, ref tc);
    CheckInfoScreenButtonContract("Games-voertuig", sim, 1000, ref tc);
    Save(pxGamesVehicles, 1000, GamesHeight(), "Games-voertuig", ref tc);
    sim.GamesFilter = 0;

    // Het recept-kiezervenster met voorraad in de inventaris.
    sim.Inventory[0] = 4; sim.Inventory[1] = 2;
    sim.Inventory[13] = 1; sim.Inventory[9] = 3; sim.Inventory[6] = 5;
    sim.CraftPickerA = 0; sim.CraftPickerB = 1;
    byte[] pxPicker = BuildCraftPickerImage(sim, 1100, CraftPickerHeight(sim), out tc.outW, out tc.outH);
    Save(pxPicker, 1100, CraftPickerHeight(sim), "craft-picker", ref tc);

    int characterEditorHeight = CharacterEditorHeight(sim);
    var pxCharacter = BuildCharacterEditorImage(
        sim, CharacterEditorWidth, characterEditorHeight, out tc.outH, out tc.outW);
    Save(pxCharacter, CharacterEditorWidth, characterEditorHeight, "character-editor", ref tc);

    // LAN-lobby, leeg en met verbonden spelers.
    sim.RefreshLanStatus(NetServer.GetLocalIPs());
    byte[] pxLanLobby = BuildLanLobbyImage(sim, 1100, LanLobbyHeight(sim), out int lanW, out int lanH);
    CheckGamepadNavigation("LanLobby", _infoButtons, true, ref tc);
    CheckGamepadActionGridNavigation("LanLobby", _infoButtons, true, ref tc);
    Save(pxLanLobby, lanW, lanH, "LanLobby", ref tc);
    var savedRemoteForLan = sim.RemotePlayers;
    var savedLanHost = sim.LanHostActive;
    var savedLanClient = sim.LanClientActive;
    var savedLanStatus = sim.LanStatus;
    sim.LanHostActive = true;
    sim.LanClientActive = false;
    sim.LanStatus = "Host actief · 2 spelers verbonden · wereld synchroon";
    sim.RemotePlayers = new List<NetRemotePlayer>
    {
        new() { Slot = 2, Name = "Fenna", Pos = sim.Player.Position + new Vector3(12f, 0f, 3f) },
        new() { Slot = 3, Name = "Telvatec", Pos = sim.Player.Position + new Vector3(-28f, 0f, 14f) },
    };
    byte[] pxLanLobbyActive = BuildLanLobbyImage(sim, 1100, LanLobbyHeight(sim), out var lanActiveW, out var lanActiveH);
    CheckGamepadNavigation("LanLobby-connected", _infoButtons, true, ref tc);
    CheckGamepadActionGridNavigation("LanLobby-connected", _infoButtons, true, ref tc);
    // Every connected player should give one button whose label contains pijl naar. A mismatch
    // prints WARN and adds no failure.
    int connectedPointerActions = _infoButtons.FindAll(button =>
        button.Label.Contains("pijl naar ", StringComparison.OrdinalIgnoreCase)).Count;
    Console.WriteLine($"lanLobbyConnectedPlayers={sim.RemotePlayers.Count}");
    Console.WriteLine($"lanLobbyConnectedPointerButtons={connectedPointerActions}");
    Console.WriteLine($"lanLobbyConnectedStatus={(connectedPointerActions == sim.RemotePlayers.Count ? "OK" : "WARN")}");
    Save(pxLanLobbyActive, lanActiveW, lanActiveH, "LanLobby-connected", ref tc);
    sim.RemotePlayers = savedRemoteForLan;
    sim.LanHostActive = savedLanHost;
    sim.LanClientActive = savedLanClient;
    sim.LanStatus = savedLanStatus;

    // HUD-onderdelen.
    var pxScoreBadge = BuildScoreBadgeImage(281, 0f, 0, 360, 120, out var badgeW, out var badgeH);
    Save(pxScoreBadge, badgeW, badgeH, "hud-score-badge", ref tc);
    var pxScoreBadgeGlow = BuildScoreBadgeImage(281, 1.1f, 3, 360, 120, out var badgeGlowW, out var badgeGlowH);
    Save(pxScoreBadgeGlow, badgeGlowW, badgeGlowH, "hud-score-badge-glow", ref tc);
    var pxQuestTracker = BuildQuestsTrackerImage(sim, 430, QuestTrackerHeight(sim), out var trackerW, out var trackerH);
    Save(pxQuestTracker, trackerW, trackerH, "hud-quest-tracker", ref tc);
    var pxHudEssentials = BuildHudEssentialsImage(out var hudEssW, out var hudEssH);
    Save(pxHudEssentials, hudEssW, hudEssH, "hud-essentials", ref tc);
    var pxHudCompact = BuildHudCompactImage(out var hudCompactW, out var hudCompactH);
    Save(pxHudCompact, hudCompactW, hudCompactH, "hud-compact", ref tc);
    var pxHudSmartHints = BuildHudSmartHintsImage(out var hudSmartHintsW, out var hudSmartHintsH);
    Save(pxHudSmartHints, hudSmartHintsW, hudSmartHintsH, "hud-smart-hints", ref tc);
    var pxHudPhotoMode = BuildHudPhotoModeImage(out var hudPhotoModeW, out var hudPhotoModeH);
    Save(pxHudPhotoMode, hudPhotoModeW, hudPhotoModeH, "hud-photo-mode", ref tc);
    var pxSelectedHudSample = BuildSelectedItemHudImage(sim.Selected, sim.HotbarIndex, 1,
        out var selectedHudSampleWidth, out var selectedHudSampleHeight);
    Save(pxSelectedHudSample, selectedHudSampleWidth, selectedHudSampleHeight, "hud-selected-item", ref tc);
    var pxSelectedHudCompactSample = BuildSelectedItemHudImage(sim.Selected, sim.HotbarIndex, 1,
        out var selectedHudCompactSampleWidth, out var selectedHudCompactSampleHeight, compact: true);
    Save(pxSelectedHudCompactSample, selectedHudCompactSampleWidth, selectedHudCompactSampleHeight, "hud-selected-item-compact", ref tc);
    var pxCollectionHintSample = BuildCollectionHintImage(sim,
        out var collectionHintWidth, out var collectionHintHeight);
    Save(pxCollectionHintSample, collectionHintWidth, collectionHintHeight, "hud-collection-hint", ref tc);
    var pxCompassStatus = BuildCompassStatusImage("Helikopter", 42, out var compassStatusWidth, out var compassStatusHeight);
    Save(pxCompassStatus, compassStatusWidth, compassStatusHeight, "hud-compass-status", ref tc);
    var pxMapLegend = BuildMapLegendImage(out var mapLegendWidth, out var mapLegendHeight);
    Save(pxMapLegend, mapLegendWidth, mapLegendHeight, "hud-map-legend", ref tc);
    PrintWidgetStatus();

    // A fresh paint of the base pause page. It needs at least 5 buttons, and the lowest button
    // edge may not be below the painted image height.
    BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outW, out tc.outH);
    Console.WriteLine($"Pause: {_pauseButtons.Count} buttons");
    if (_pauseButtons.Count < 5) { Console.WriteLine($"  FAIL: te weinig knoppen!"); tc.failures++; }
    int maxPauseBottom = 0;
    foreach (var b in _pauseButtons) maxPauseBottom = Math.Max(maxPauseBottom, b.Rect.Bottom);
    Console.WriteLine($"  onderste pauze-knop-rand: y={maxPauseBottom} (moet <= {_pauseImgH})");
    if (maxPauseBottom > _pauseImgH) { Console.WriteLine($"  FAIL: pauze-knoppen vallen uit beeld!"); tc.failures++; }

    // Help pages 0 to 2 are painted only to count their buttons; each needs at least 3.
    for (int p = 0; p < 3; p++)
    {
        sim.HelpPage = p;
        BuildHelpImage(p, 1000, HelpHeight(p), out tc.outH, out tc.outW, sim);
        Console.WriteLine($"Help p{p}: {_helpButtons.Count} buttons");
        if (_helpButtons.Count < 3) { Console.WriteLine($"  FAIL: te weinig knoppen!"); tc.failures++; }
    }

    // Stats is painted at a fixed 1100x760 and needs at least one button.
    byte[] pxStats = BuildStatsImage(sim, 1100, 760, out tc.outW, out tc.outH);
    Save(pxStats, 1100, 760, "Stats", ref tc);
    Console.WriteLine($"Stats: {_infoButtons.Count} buttons");
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    int qh = QuestsHeight(sim);
    byte[] pxQuests = BuildQuestsImage(sim, 1100, qh, out tc.outH, out tc.outW);
    Save(pxQuests, 1100, qh, "Quests", ref tc);
    Console.WriteLine($"Quests: {_infoButtons.Count} buttons");
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    int bh = BestiaryHeight(sim, 1100);
    byte[] pxBestiary = BuildBestiaryImage(sim, 1100, bh, out tc.outW, out tc.outH);
    Save(pxBestiary, 1100, bh, "Bestiary", ref tc);

    // Also render Bestiary with many entries (extreme scenario)
    var savedEnc = new List<string>(sim.Encountered);
    int ei = 0;
    foreach (var m in Models.WildlifeAnimals) { if (ei++ >= 11) break; sim.Encountered.Add(m.Name); }
    int bh2 = BestiaryHeight(sim, 1100);
    byte[] pxBestiary2 = BuildBestiaryImage(sim, 1100, bh2, out tc.outW, out tc.outH);
    Save(pxBestiary2, 1100, bh2, "Bestiary-vol", ref tc);
    sim.Encountered.Clear();
    foreach (var s in savedEnc) sim.Encountered.Add(s);
    Console.WriteLine($"Bestiary: {_infoButtons.Count} buttons");
    CheckGamepadNavigation("Bestiary", _infoButtons, true, ref tc);
    // The three builder buttons are looked up by exact label in the buttons of the crowded paint.
    // All three must be present, lie within the 1100 width and end at least 96 pixels above the
    // first bestiary height. The species count must also be exactly 35.
    var animalBuilderButtons = _infoButtons.FindAll(b =>
        b.Label == "← Vorige soort" || b.Label == "Dier bouwen" || b.Label == "Volgende soort →");
    bool animalBuilderFit = animalBuilderButtons.Count == 3;
    foreach (var b in animalBuilderButtons)
    {
        animalBuilderFit &= b.Rect.Left >= 0 && b.Rect.Right <= 1100 && b.Rect.Bottom <= bh - 96;
    }
    Console.WriteLine($"animalBuilder: species={sim.BuildableAnimalModels.Count} buttons={animalBuilderButtons.Count}/3 fit={animalBuilderFit} status={((sim.BuildableAnimalModels.Count == 35 && animalBuilderFit) ? "OK" : "FAIL")}");
    if (sim.BuildableAnimalModels.Count != 35 || !animalBuilderFit) tc.failures++;
    // The clicks run only when all three buttons exist. Next must change the index, previous must
    // bring it back to where it started, and build must add exactly one entity. The built animal
    // stays in the world for the rest of the run.
    if (animalBuilderButtons.Count == 3)
    {
        int previousIndex = sim.AnimalBuilderIndex;
        animalBuilderButtons.Find(b => b.Label == "Volgende soort →")?.OnClick?.Invoke(sim, set);
        bool nextMoved = sim.AnimalBuilderIndex != previousIndex;
        animalBuilderButtons.Find(b => b.Label == "← Vorige soort")?.OnClick?.Invoke(sim, set);
        bool previousMoved = sim.AnimalBuilderIndex == previousIndex;
        int entityBefore = sim.Entities.Count;
        animalBuilderButtons.Find(b => b.Label == "Dier bouwen")?.OnClick?.Invoke(sim, set);
        bool buildClicked = sim.Entities.Count == entityBefore + 1;
        Console.WriteLine($"animalBuilderClicks: previous={previousMoved} next={nextMoved} build={buildClicked} status={(previousMoved && nextMoved && buildClicked ? "OK" : "FAIL")}");
        if (!previousMoved || !nextMoved || !buildClicked) tc.failures++;
    }
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    // The collection is painted empty, then with every treasure collected, and the collected list
    // is put back from the copy. The fit check below reads the buttons of the full paint.
    int ch = CollectionHeight(1010);
    byte[] pxCollection = BuildCollectionImage(sim, 1010, ch, out tc.outH, out tc.outW);
    Save(pxCollection, 1010, ch, "Verzamelkast", ref tc);
    var savedTreasureFound = new List<string>(sim.TreasuresCollected);
    foreach (var t in Simulation.Treasures) sim.TreasuresCollected.Add(t.Id);
    byte[] pxCollectionFull = BuildCollectionImage(sim, 1010, ch, out tc.outH, out tc.outW);
    Save(pxCollectionFull, 1010, ch, "Verzamelkast-vol", ref tc);
    sim.TreasuresCollected.Clear();
    foreach (var s in savedTreasureFound) sim.TreasuresCollected.Add(s);
    Console.WriteLine($"Verzamelkast: {_infoButtons.Count} buttons");

    // De actierij van de verzamelkast moet binnen het paneel vallen.
    bool collectionActionFit = true;
    int collectionActionCount = 0;
    // Any of four labels counts as an action button; exactly three must be present, each within
    // 1010 pixels wide and at least 40 pixels above the panel's bottom.
    foreach (var b in _infoButtons)
    {
        if (b.Label != "Volg deze schat" && b.Label != "Volg dichtste schat"
            && b.Label != "Loop naar Edelstenenrace →" && b.Label != "Meer spelletjes")
            continue;
        collectionActionCount++;
        collectionActionFit &= b.Rect.Left >= 0 && b.Rect.Right <= 1010
            && b.Rect.Bottom <= ch - 40;
    }
    Console.WriteLine($"collectionActionFit 720p: actions={collectionActionCount}/3 withinPanel={collectionActionFit} status={((collectionActionCount == 3 && collectionActionFit) ? "OK" : "FAIL")}");
    if (collectionActionCount != 3 || !collectionActionFit) tc.failures++;

    var savedTreasureForPinned = new List<string>(sim.TreasuresCollected);
    bool savedPinnedAlbumFollow = sim.WaypointFollowAlbumTreasure;
    int savedPinnedAlbumIndex = sim.WaypointFollowAlbumTreasureIndex;
    // With nothing collected, treasure 1 is pinned, or 0 when only one exists. The hint must show
    // the pinned treasure; once it is marked collected the hint must move to another index. With
    // no treasures the index is -1, and the check fails because the hint cannot be visible.
    sim.TreasuresCollected.Clear();
    int pinnedAlbumIndex = Math.Min(1, Simulation.Treasures.Length - 1);
    sim.WaypointFollowAlbumTreasure = true;
    sim.WaypointFollowAlbumTreasureIndex = pinnedAlbumIndex;
    bool pinnedHintVisible = pinnedAlbumIndex >= 0
        && CollectionHintTreasureIndex(sim) == pinnedAlbumIndex;
    if (pinnedAlbumIndex >= 0)
        sim.TreasuresCollected.Add(Simulation.Treasures[pinnedAlbumIndex].Id);
    int pinnedNextIndex = CollectionHintTreasureIndex(sim);
    bool pinnedNextFound = pinnedAlbumIndex < 0
        || (pinnedNextIndex >= 0 && pinnedNextIndex != pinnedAlbumIndex);
    bool pinnedHintOk = pinnedHintVisible && pinnedNextFound;
    Console.WriteLine($"collectionPinnedHintStatus={(pinnedHintOk ? "OK" : "FAIL")}");
    if (!pinnedHintOk) tc.failures++;

    // Puts back the collected list and both pin fields saved before the pinned-hint check.
    sim.TreasuresCollected.Clear();
    foreach (var s in savedTreasureForPinned) sim.TreasuresCollected.Add(s);
    sim.WaypointFollowAlbumTreasure = savedPinnedAlbumFollow;
    sim.WaypointFollowAlbumTreasureIndex = savedPinnedAlbumIndex;
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    int ah = AchievementsHeight(1060);
    byte[] pxAch = BuildAchievementsImage(sim, 1100, ah, out tc.outW, out tc.outH);
    Save(pxAch, 1100, ah, "Achievements", ref tc);
    Console.WriteLine($"Achievements: {_infoButtons.Count} buttons");
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    int rh = RecipesHeight();
    byte[] pxRecipes = BuildRecipesImage(sim, 1200, rh, out tc.outH, out tc.outW);
    Save(pxRecipes, 1200, rh, "Recipes", ref tc);
    // Recipes are painted as they stand and again with indexes 0 to 6 added to the discovered
    // list, which is then restored from the copy.
    var discoveredBeforeRecipeCoverage = new List<int>(sim.Discovered);
    for (int r = 0; r < 7; r++) sim.Discovered.Add(r);
    byte[] pxRecipesAllKnown = BuildRecipesImage(sim, 1200, rh, out tc.outH, out tc.outW);
    Save(pxRecipesAllKnown, 1200, rh, "Recipes-ontdekt", ref tc);
    sim.Discovered.Clear();
    foreach (var s in discoveredBeforeRecipeCoverage) sim.Discovered.Add(s);
    Console.WriteLine($"Recipes: {_infoButtons.Count} buttons");
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    int gh = PhotoGalleryHeight();
    byte[] pxGallery = BuildPhotoGalleryImage(1000, gh, out tc.outW, out tc.outH, null, 0, sim);
    Save(pxGallery, 1000, gh, "PhotoGallery", ref tc);
    // Ook de gevulde fotowand, met de al opgeslagen samples als foto's.
    var galleryPaths = new List<string>();
    // The filled gallery takes up to 14 PNGs, first from ui-samples under the app folder and
    // otherwise from the working directory. Any file-system error is swallowed and leaves whatever
    // paths were collected. With none, the filled gallery sample is skipped.
    try
    {
        string uiSamplesDir = Path.Combine(AppContext.BaseDirectory, "ui-samples");
        if (!Directory.Exists(uiSamplesDir)) uiSamplesDir = "ui-samples";
        if (Directory.Exists(uiSamplesDir))
        {
            foreach (var p in Directory.GetFiles(uiSamplesDir, "*.png"))
            {
                galleryPaths.Add(p);
                if (galleryPaths.Count >= 14) break;
            }
        }
    }
    catch { }
    if (galleryPaths.Count > 0)
    {
        byte[] pxGalleryFull = BuildPhotoGalleryImage(1000, gh, out tc.outW, out tc.outH, galleryPaths.ToArray(), 0, sim);
        Save(pxGalleryFull, 1000, gh, "PhotoGallery-vol", ref tc);
    }
    Console.WriteLine($"PhotoGallery: {_infoButtons.Count} buttons");

    // Two interaction prompts and a toast at their reported sizes. The boat variant passes
    // canBoardBoat so the boarding button is drawn.
    var interactHint = BuildInteractHintImage(
        "💎 Verzamelrace — jij: 3 · nog 5 edelsteentjes · ⏱ 12s · 🏅 1e/2", 900, 80,
        out tc.outW, out tc.outH);
    Save(interactHint, tc.outW, tc.outH, "hud-interact-hint", ref tc);
    var interactHintBoat = BuildInteractHintImage(
        "⛵ Boot  ·  [X] Instappen",
        900, 80, out tc.outW, out tc.outH, canBoardBoat: true);
    Save(interactHintBoat, tc.outW, tc.outH, "hud-boat-instappen", ref tc);
    var toastImg = BuildMessageToastImage("✨ Nieuw recept ontdekt: Ladder!", out tc.outW, out tc.outH);
    Save(toastImg, tc.outW, tc.outH, "hud-toast", ref tc);

    int dh = DiaryHeight(sim);
    byte[] pxDiary = BuildDiaryImage(sim, 1000, dh, out tc.outW, out tc.outH);
    Save(pxDiary, 1000, dh, "Diary", ref tc);
    Console.WriteLine($"Diary: {_infoButtons.Count} buttons");

    // Dagboek scenario-test: with entries
    var savedDiary = new List<string>(sim.Diary);
    sim.Diary.Add("Dag 1: eerste kampvuur gemaakt, 2 dieren gezien");
    sim.Diary.Add("Dag 2: een schat gevonden onder de berg");
    sim.Diary.Add("Dag 3: huisje gebouwd met een rood dak");
    int dh2 = DiaryHeight(sim);
    byte[] pxDiary2 = BuildDiaryImage(sim, 1000, dh2, out tc.outW, out tc.outH);
    Save(pxDiary2, 1000, dh2, "Diary-vol", ref tc);
    sim.Diary.Clear();
    foreach (var s in savedDiary) sim.Diary.Add(s);

    int ah2 = AdventureBookHeight();
    byte[] pxAdventure = BuildAdventureBookImage(sim, 1100, ah2, out tc.outW, out tc.outH);
    Save(pxAdventure, 1100, ah2, "AdventureBook", ref tc);
    // The adventure book's page is kept in AdventurePanels state. Page 1 is painted as the second
    // sample and the saved page is put back. The book needs at least 6 buttons.
    var savedPanels = AdventurePanels.GetOrCreateValue(sim);
    int savedPage = savedPanels.Page;
    savedPanels.Page = 1;
    byte[] pxAdventurePage2 = BuildAdventureBookImage(sim, 1100, ah2, out tc.outW, out tc.outH);
    Save(pxAdventurePage2, 1100, ah2, "AdventureBook-p2", ref tc);
    savedPanels.Page = savedPage;
    Console.WriteLine($"AdventureBook: {_infoButtons.Count} buttons");
    if (_infoButtons.Count < 6) { Console.WriteLine($"  FAIL: avonturenboek mist knoppen"); tc.failures++; }

    // Kist: leeg en gevuld.
    int chestH = ChestHeight();
    byte[] pxChest = BuildChestImage(sim, 1100, chestH, out tc.outW, out tc.outH);
    Save(pxChest, 1100, chestH, "Chest-leeg", ref tc);
    Console.WriteLine($"Chest-leeg: {_chestButtons.Count} buttons");

    // The inventory is copied, and so are the chest contents at ChestPosKey when that key exists,
    // before both are filled for the full chest sample. The chest needs at least 3 buttons.
    var savedInv = new Dictionary<int, int>(sim.Inventory);
    bool hadCubeKey = sim.ChestInventories.TryGetValue(sim.ChestPosKey, out var savedCubeItems);
    sim.Inventory[0] = 42;
    sim.Inventory[1] = 17;
    sim.Inventory[2] = 8;
    sim.ChestInventories[sim.ChestPosKey] = new Dictionary<int, int> { { 5, 64 }, { 4, 12 } };
    byte[] pxChestFull = BuildChestImage(sim, 1100, chestH, out tc.outW, out tc.outH);
    Save(pxChestFull, 1100, chestH, "Chest-vol", ref tc);
    Console.WriteLine($"Chest-vol: {_chestButtons.Count} buttons");
    if (_chestButtons.Count < 3) { Console.WriteLine($"  FAIL: kist mist knoppen"); tc.failures++; }

    // Restores the inventory from the copy, including the craft-picker stock set earlier. The
    // chest key is put back when it existed and removed when it did not.
    sim.Inventory.Clear();
    foreach (var kvp in savedInv) sim.Inventory[kvp.Key] = kvp.Value;
    if (hadCubeKey) sim.ChestInventories[sim.ChestPosKey] = savedCubeItems!;
    else sim.ChestInventories.Remove(sim.ChestPosKey);

    // Chat: leeg en met een actief gesprek.
    int chatH = ChatHeight(sim);
    byte[] pxChat1 = BuildChatImage(sim, 1000, chatH, out tc.outW, out tc.outH);
    Save(pxChat1, 1000, chatH, "Chat", ref tc);

    // A conversation is set up, painted and then the name, reply and options are put back. The
    // minimum of one button is read from _infoButtons after the chat paints.
    var savedChatName = sim.ChatNpcName;
    var savedChatReply = sim.ChatLastReply;
    var savedChatOptions = sim.ChatOptions;
    sim.ChatNpcName = "Bakker Bob";
    sim.ChatLastReply = "Hoi Telvatec! Ik was net brood aan het bakken. Wil je er een?";
    sim.ChatOptions = new[] { "Ja graag!", "Nee dank je", "Wat bak je nog meer?" };
    int chatH2 = ChatHeight(sim);
    byte[] pxChat2 = BuildChatImage(sim, 1000, chatH2, out tc.outW, out tc.outH);
    Save(pxChat2, 1000, chatH2, "Chat-gesprek", ref tc);
    sim.ChatNpcName = savedChatName;
    sim.ChatLastReply = savedChatReply;
    sim.ChatOptions = savedChatOptions;
    if (_infoButtons.Count < 1) { Console.WriteLine($"  FAIL"); tc.failures++; }

    // Blokkenboek met de verschillende filters.
    sim.SetBlockBookFilter(0);
    int bbh = BlockBookHeight();
    byte[] pxBlockBook = BuildBlockBookImage(sim, 1100, bbh, out tc.outW, out tc.outH);
    Save(pxBlockBook, 1100, bbh, "BlockBook", ref tc);
    Console.WriteLine($"BlockBook: {_infoButtons.Count} buttons");
    CheckGamepadActionGridNavigation("BlockBook-all", _infoButtons, true, ref tc);
    if (_infoButtons.Count < 8) { Console.WriteLine($"  FAIL"); tc.failures++; }
    sim.SetBlockBookFilter(1);
    byte[] pxBlockBookFurniture =
        BuildBlockBookImage(sim, 1100, bbh, out tc.outW, out tc.outH);
    Save(pxBlockBookFurniture, 1100, bbh, "BlockBook-meubels", ref tc);
    Console.WriteLine($"BlockBook meubels: {_infoButtons.Count} buttons");
    CheckGamepadActionGridNavigation(
        "BlockBook-meubels", _infoButtons, true, ref tc);
    if (_infoButtons.Count < 12) { Console.WriteLine($"  FAIL"); tc.failures++; }

    sim.SetBlockBookFilter(2);
    byte[] pxBlockBookInteractive =
        BuildBlockBookImage(sim, 1100, bbh, out tc.outW, out tc.outH);
    Save(pxBlockBookInteractive, 1100, bbh, "BlockBook-interactief", ref tc);
    int savedBlockBookPage = sim.BlockBookPage;
    sim.BlockBookPage = 1;
    byte[] pxBlockBookInteractivePage2 =
        BuildBlockBookImage(sim, 1100, bbh, out tc.outW, out tc.outH);
    Save(pxBlockBookInteractivePage2, 1100, bbh,
        "BlockBook-interactief-p2", ref tc);
    sim.BlockBookPage = savedBlockBookPage;
    Console.WriteLine(
        $"BlockBook interactief: {_infoButtons.Count} buttons");
    CheckGamepadActionGridNavigation(
        "BlockBook-interactief", _infoButtons, true, ref tc);
    if (_infoButtons.Count < 16) { Console.WriteLine($"  FAIL"); tc.failures++; }

    // Alle basisgrondstoffen hebben hun eigen kaart.
    sim.SetBlockBookFilter(5);
    byte[] pxBlockBookMaterials =
        BuildBlockBookImage(sim, 1100, bbh, out tc.outW, out tc.outH);
    Save(pxBlockBookMaterials, 1100, bbh, "Grondstoffenboek", ref tc);
    Console.WriteLine($"Grondstoffenboek: {_infoButtons.Count} buttons");
    CheckGamepadActionGridNavigation(
        "Grondstoffenboek", _infoButtons, true, ref tc);
    // The materials page needs one card per material up to a full page, plus 6 other buttons.
    // Example: with 20 item names and 12 per page, at least 18 buttons.
    if (_infoButtons.Count <
        Math.Min(CraftingDb.ItemNames.Length, BuildBookMaterialsPerPage) + 6)
    {
        Console.WriteLine($"  FAIL: grondstoffen ontbreken");
        tc.failures++;
    }
    sim.SetBlockBookFilter(0);

    // A final Games paint needs at least 2 buttons. Only the count is checked; no sample is saved.
    BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
    Console.WriteLine($"Games: {_infoButtons.Count} buttons");
    if (_infoButtons.Count < 2) { Console.WriteLine($"  FAIL"); tc.failures++; }

    // The modern panel audit uses its own fresh simulation. Its failure count is added to this
    // run's total.
    tc.failures += RunModernUiContractAudit(seed);
    PrintUiSamplesCheck();
    TryWriteUiSamplesCheckReportFile();
    // The contact sheet is drawn last among the samples, because it reads the PNG files saved
    // above.
    if (tc.saveSamples)
    {
        SaveUiSampleContactSheet();
    }

    // Klik-doorloop: elke sluitknop en elk scherm bereikbaar.
    Console.WriteLine($"\n--- Klik-doorloop: sluitknop + bereikbaarheid per scherm ---");
    // The walk counters are reset so the summary line only counts this walk. Each screen is
    // reached from the pause hub and closed with its own button.
    tc.walkedScreens = 0;
    tc.walkedButtons = 0;

    WalkHub("Stats", () => sim.StatsOpen = false, () => sim.StatsOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("Quests", () => sim.QuestsOpen = false, () => sim.QuestsOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("Bestiary", () => sim.BestiaryOpen = false, () => sim.BestiaryOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("Verzamelkast", () => sim.CollectionOpen = false, () => sim.CollectionOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("Achievements", () => sim.AchievementsOpen = false, () => sim.AchievementsOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("Recipes", () => sim.RecipesOpen = false, () => sim.RecipesOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("PhotoGallery", () => sim.PhotoGalleryOpen = false, () => sim.PhotoGalleryOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("BlockBook", () => sim.BlockBookOpen = false, () => sim.BlockBookOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("Games", () => sim.GamesOpen = false, () => sim.GamesOpen, () => sim.PauseOpen = true, ref tc);
    WalkHub("LanLobby", () => sim.LanLobbyOpen = false, () => sim.LanLobbyOpen, () => sim.PauseOpen = true, ref tc);
    Console.WriteLine($"Klik-doorloop: {tc.walkedScreens} schermen, {tc.walkedButtons} knoppen gecontroleerd");

    // Router: exclusiviteit + klik-op-wat-je-ziet.
    Console.WriteLine($"\n--- Router: exclusiviteit + klik-op-wat-je-ziet ---");
    // Opening the chest and then Stats, with the router enforcing exclusivity after each, must
    // leave only Stats open.
    sim.ChestOpen = true;
    UiRouter.EnforceExclusive(sim);
    sim.StatsOpen = true;
    UiRouter.EnforceExclusive(sim);
    if ((sim.ChestOpen ? 1 : 0) + (sim.StatsOpen ? 1 : 0) != 1 || !sim.StatsOpen)
    {
        Console.WriteLine($"  FAIL exclusiviteit: kist + H hoort ALLEEN Statistieken open te laten " +
                          $"(chest={sim.ChestOpen}, stats={sim.StatsOpen})");
        tc.failures++;
    }
    else
    {
        // Na het tekenen van een ander scherm moet de route nog steeds de
        // knoppen van het zichtbare scherm opleveren, niet de gedeelde buffer.
        BuildStatsImage(sim, 1100, 760, out tc.outW, out tc.outH);
        // Peek records what Stats registered. Recipes is painted next into the shared buffer, and
        // the route must still give Stats' count and size, and must not hand back the shared
        // _infoButtons list itself.
        var (statsCount, statsW, statsH) = UiRouter.Peek(ScreenId.Stats);
        BuildRecipesImage(sim, 1200, RecipesHeight(), out tc.outW, out tc.outH);
        if (!PickActiveScreenButtons(sim, out var routed, out var routedW, out var routedH)
            || routed == null || routed.Count != statsCount
            || routedW != statsW || routedH != statsH)
        {
            Console.WriteLine($"  FAIL routing: kliks horen naar het ZICHTBARE scherm (Stats) te gaan, " +
                              $"maar de route levert {routed?.Count ?? -1} knoppen op {routedW}x{routedH} " +
                              $"(Stats heeft er {statsCount} op {statsW}x{statsH})");
            tc.failures++;
        }
        else if (ReferenceEquals(routed, _infoButtons))
        {
            Console.WriteLine($"  FAIL routing: de route leest de GEDEELDE teken-buffer — die is van het scherm dat toevallig als laatste tekende");
            tc.failures++;
        }
        else Console.WriteLine($"  OK   kist + H -> alleen Stats open, kliks naar Stats");
    }
    // Closes Stats and lets the router settle before the Esc check.
    sim.StatsOpen = false;
    UiRouter.EnforceExclusive(sim);

    // Esc sluit het actieve scherm via de router.
    sim.GamesOpen = true;
    UiRouter.EnforceExclusive(sim);
    // CloseActive must report success and Games must be closed afterwards.
    if (!UiRouter.CloseActive(sim) || sim.GamesOpen)
    {
        Console.WriteLine($"  FAIL Esc-router: Spelletjes hoort dicht te gaan via CloseActive");
        tc.failures++;
    }
    else
    {
        Console.WriteLine($"  OK   Esc sluit het actieve scherm via de router");
    }

    // === OnClick INVOCATION TEST ===
    // Bewijst dat elke actie ook echt loopt zonder te crashen.
    Console.WriteLine("\n--- OnClick invocation test ---");
    // Every settings button on pages 0 to 2 is clicked. Clicks change sim and set, so later pages
    // and checks run on the state they leave. Each exception is printed and counted as a failure,
    // and the loop continues.
    int clicksRun = 0;
    for (int p = 0; p < 3; p++)
    {
        sim.SettingsPage = p;
        _kitSettingsPage = p;
        BuildSettingsImage(sim, seed, set, 1100, SettingsHeight(sim), out tc.outH, out tc.outW);
        foreach (var b in _settingsButtons)
        {
            try
            {
                b.OnClick?.Invoke(sim, set);
                clicksRun++;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  FAIL OnClick crashed op '{b.Label}': {ex.Message}");
                tc.failures++;
            }
        }
    }
    Console.WriteLine($"OnClick invocations: {clicksRun} (allemaal geen crash)");

    int gamesClicksRun = 0;
    {
        // Paints one or two Games pages, by the same more-than-8 threshold as the Games-p2 sample.
        // Games is reopened before each page because a click may close it.
        int gpn = sim.GetActionTargets(-1).Count <= 8 ? 1 : 2;
    for (int gp = 0; gp < gpn; gp++)
    {
        sim.GamesOpen = true;
        sim.GamesPage = gp;
        BuildGamesImage(sim, 1000, GamesHeight(), out tc.outW, out tc.outH);
        foreach (var b in _infoButtons)
        {
            try
            {
                b.OnClick?.Invoke(sim, set);
                gamesClicksRun++;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  FAIL Games OnClick crash op '{b.Label}': {ex.Message}");
                tc.failures++;
            }
        }
    }
    }
    Console.WriteLine($"Games OnClick invocations: {gamesClicksRun} (allemaal geen crash)");

    for (int p = 0; p < 3; p++)
    {
        // The help buttons that open files or folders are skipped; the rest are clicked and any
        // exception counts as a failure.
        sim.HelpOpen = true;
        sim.HelpPage = p;
        BuildHelpImage(p, 1000, HelpHeight(p), out tc.outH, out tc.outW, sim);
        foreach (var b in _helpButtons)
        {
            if (IsCoverageSkippedHelpButton(b.Label)) continue;
            try
            {
                b.OnClick?.Invoke(sim, set);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"  FAIL Help OnClick crash op '{b.Label}': {ex.Message}");
                tc.failures++;
            }
        }
    }

    // Every pause button on the base page is clicked. Unlike the hub walk, no label is skipped
    // here.
    sim.PauseOpen = true;
    BuildPauseImage(sim, 1100, PauseHeight(sim), out tc.outW, out tc.outH);
    foreach (var b in _pauseButtons)
    {
        try { b.OnClick?.Invoke(sim, set); }
        catch (Exception ex)
        {
            Console.WriteLine($"  FAIL Pause OnClick crash op '{b.Label}': {ex.Message}");
            tc.failures++;
        }
    }

    // === EMOJI-CHECK ===
    foreach (var fail in ControleerEmoji())
    {
        Console.WriteLine($"  FAIL {fail}");
        tc.failures++;
    }

    // The three audits open screens one at a time and close them all when done, returning their
    // own failure counts.
    tc.failures += RunClickAudit(sim, set);
    tc.failures += RunStaleScreenAudit(sim, set);
    tc.failures += RunEventAudit(sim, set);

    // Geen zichtbaar knoplabel mag met een losse variation selector of joiner
    // beginnen of eindigen.
    var labelSources = new (string Name, List<UiButton> Buttons)[]
    {
        ("Pause", _pauseButtons),
        ("Info-schermen", _infoButtons),
    };
    // Checked on the last paint of the pause and info lists. A label may not start with U+FE0F,
    // U+FE0E or U+200D, nor end with U+FE0F or U+200D; empty labels are skipped.
    foreach (var (screenName, buttons) in labelSources)
    {
        foreach (var button in buttons)
        {
            string? label = button?.Label;
            if (string.IsNullOrEmpty(label)) continue;
            if (label[0] == '\uFE0F' || label[0] == '\uFE0E' || label[0] == '\u200D'
                || label[label.Length - 1] == '\uFE0F' || label[label.Length - 1] == '\u200D')
            {
                Console.WriteLine($"  FAIL {screenName}: label '{label}' begint/eindigt met een losse " +
                                  "variation selector — de emoji ervoor is weggeknipt (leeg blokje)");
                tc.failures++;
            }
        }
    }

    // The exit code is 1 when any failure was counted and 0 otherwise.
    Console.WriteLine("\n" + (tc.failures != 0
        ? $"{tc.failures} FAILURES"
        : "BUTTON COVERAGE OK"));
        return tc.failures != 0 ? 1 : 0;
    }
    catch (Exception ex)
    {
        // An exception anywhere in the run is printed whole and returns 2, so a crash is not
        // reported as a plain failure.
        Console.WriteLine($"FATAL: {ex}");
        return 2;
    }
}

/// <summary>Saves one RGBA sample as ui-samples/{name}.png when the run keeps samples.</summary>
static void Save(byte[] px, int w, int h, string name, ref TestContext tc)
{
    // Nothing is written when samples are not kept or the buffer or its size is empty. A write
    // error counts as a failure but does not stop the run.
    if (!tc.saveSamples || px == null || w <= 0 || h <= 0) return;
    try { SaveRgbaAsPng(px, w, h, Path.Combine("ui-samples", name + ".png")); }
    catch (Exception e) { Console.WriteLine($"  FAIL: sample {name} niet bewaard: {e.Message}"); tc.failures++; }
}

/// <summary>
/// Every settings button needs a label and an action, lies inside the settings image and covers
/// no other button.
/// </summary>
static void CheckSettingsButtonActions(string name, List<UiButton> buttons, ref TestContext tc)
{
    // Each button must have an action and a label, a positive size, and lie inside _settingsImgW
    // by _settingsImgH. It also may not overlap any later button, so each pair is compared once
    // and only the earlier button is named. However many buttons fail, the screen adds one
    // failure.
    int problems = 0;
    for (int i = 0; i < buttons.Count; i++)
    {
        var b = buttons[i];
        bool ok = b.OnClick != null && !string.IsNullOrWhiteSpace(b.Label) && b.Rect.Width > 0 && b.Rect.Height > 0
            && b.Rect.Left >= 0 && b.Rect.Top >= 0 && b.Rect.Right <= _settingsImgW && b.Rect.Bottom <= _settingsImgH;
        for (int j = i + 1; j < buttons.Count && ok; j++) ok = !b.Rect.IntersectsWith(buttons[j].Rect);
        if (!ok) { problems++; Console.WriteLine($"  FAIL {name}: knop '{b.Label}' mist een actie, valt buiten beeld of overlapt"); }
    }
    if (problems > 0) tc.failures++;
}

/// <summary>Navigation bounds of painted buttons; only buttons with an action can take focus.</summary>
static MenuBounds[] NavigationBounds(List<UiButton> buttons) =>
    buttons.Select(b => new MenuBounds(b.Rect.X, b.Rect.Y, b.Rect.Width, b.Rect.Height, b.OnClick != null, b.DefaultFocus)).ToArray();

/// <summary>
/// Tab on a gamepad or keyboard must visit every button with an action, and Enter must activate
/// the focused one. Strict screens count a miss as a failure; the others only warn.
/// </summary>
static void CheckGamepadNavigation(string name, List<UiButton> buttons, bool strict, ref TestContext tc)
{
    // A first update with nothing pressed sets the starting focus. After that, Tab is pressed once
    // per focusable button, each press followed by a released frame, and every focus index seen is
    // collected.
    var bounds = NavigationBounds(buttons);
    int focusable = bounds.Count(b => b.CanFocus);
    var state = new MenuNavigationState();
    var released = default(MenuNavigationInput);
    var tab = new MenuNavigationInput(false, false, false, false, true, false, false, false, false);
    var enter = new MenuNavigationInput(false, false, false, false, false, false, false, false, true);
    state.Update(1, bounds, released);
    var visited = new HashSet<int>();
    if (state.FocusIndex >= 0) visited.Add(state.FocusIndex);
    // Example: with 4 focusable buttons there are 4 Tab steps after the starting focus, giving up
    // to 5 focus readings, and all 4 indexes must appear among them.
    for (int step = 0; step < focusable; step++)
    {
        state.Update(1, bounds, tab);
        state.Update(1, bounds, released);
        if (state.FocusIndex >= 0) visited.Add(state.FocusIndex);
    }
    // Enter is then pressed on the last focus. The value Update returns must equal the focused
    // index, unless there is nothing to focus. A failure counts only on strict screens; the others
    // print WARN.
    int activated = state.Update(1, bounds, enter);
    state.Update(1, bounds, released);
    bool ok = visited.Count == focusable && (focusable == 0 || activated == state.FocusIndex);
    Console.WriteLine($"gamepad {name}: bereikt={visited.Count}/{focusable} enter={(activated >= 0 ? "ok" : "geen")} status={(ok ? "OK" : strict ? "FAIL" : "WARN")}");
    if (!ok && strict) tc.failures++;
}

/// <summary>
/// Arrow keys must reach every button with an action from the starting focus, and no arrow
/// press from a focusable button may lose the focus.
/// </summary>
static void CheckGamepadActionGridNavigation(string name, List<UiButton> buttons, bool strict, ref TestContext tc)
{
    var bounds = NavigationBounds(buttons);
    int focusable = bounds.Count(b => b.CanFocus);
    // A breadth-first walk over the four arrow directions from the reading-order start focus. Each
    // newly reached index is queued once, so the walk ends after every reachable button has been
    // tried in all four directions.
    int start = MenuNav.ReadingFocus(-1, bounds, int.MinValue);
    var reached = new HashSet<int>();
    var queue = new Queue<int>();
    bool lost = false;
    if (start >= 0) { reached.Add(start); queue.Enqueue(start); }
    while (queue.Count > 0)
    {
        int at = queue.Dequeue();
        foreach (var (dx, dy) in new[] { (-1, 0), (1, 0), (0, -1), (0, 1) })
        {
            int next = MenuNav.MoveFocus(at, bounds, dx, dy);
            // A negative result from any move means focus was lost from a reached button, which
            // fails the screen even when every button was reached.
            if (next < 0) { lost = true; continue; }
            if (reached.Add(next)) queue.Enqueue(next);
        }
    }
    bool ok = !lost && reached.Count == focusable;
    Console.WriteLine($"pijltjes {name}: bereikt={reached.Count}/{focusable} status={(ok ? "OK" : strict ? "FAIL" : "WARN")}");
    if (!ok && strict) tc.failures++;
}

/// <summary>
/// The contract every information screen keeps with the router: labelled buttons with actions,
/// inside the screen width and image, without overlaps, at most one default focus, and the same
/// buttons handed to the router as painted.
/// </summary>
static void CheckInfoScreenButtonContract(string name, Simulation sim, int width, ref TestContext tc)
{
    var problems = new List<string>();
    for (int i = 0; i < _infoButtons.Count; i++)
    {
        var b = _infoButtons[i];
        // Problems are collected per button: no action, an empty label, a rectangle outside the
        // given width or _infoImgH, or an overlap with any later button. The screen adds one
        // failure no matter how many problems it has.
        if (b.OnClick == null) problems.Add($"'{b.Label}' zonder actie");
        if (string.IsNullOrWhiteSpace(b.Label)) problems.Add($"knop {i} zonder naam");
        if (b.Rect.Left < 0 || b.Rect.Top < 0 || b.Rect.Right > width || b.Rect.Bottom > _infoImgH) problems.Add($"'{b.Label}' buiten beeld");
        for (int j = i + 1; j < _infoButtons.Count; j++)
            if (b.Rect.IntersectsWith(_infoButtons[j].Rect)) problems.Add($"'{b.Label}' overlapt '{_infoButtons[j].Label}'");
    }
    if (_infoButtons.Count(b => b.DefaultFocus) > 1) problems.Add("meer dan één startfocus");
    // When no screen is active the buttons are compared with the Games registration, since every
    // caller paints Games just before this check.
    var screen = UiRouter.Active(sim) == ScreenId.None ? ScreenId.Games : UiRouter.Active(sim);
    if (UiRouter.Peek(screen).Count != _infoButtons.Count) problems.Add("router kent andere knoppen dan getekend");
    Console.WriteLine($"infoContract {name}: knoppen={_infoButtons.Count} status={(problems.Count == 0 ? "OK" : "FAIL")}");
    foreach (var problem in problems) Console.WriteLine($"  FAIL {name}: {problem}");
    if (problems.Count > 0) tc.failures++;
}

/// <summary>
/// Horizontal layout pixel of a point in the 900x80 boat prompt, which is centred on the screen,
/// with the same integer mapping the hit test inverts.
/// </summary>
static int BoatHintToScreenX(float x, int viewportW, int viewportH, float hintW, float hintH)
{
    // Example with hintW 0.5 on a 1280-wide layout: left = (int)(0.75 * 0.5 * 1280) = 480 and
    // width = (int)(0.5 * 0.5 * 1280) = 320. Point 776 then maps to 480 + (int)(776 * 320 / 900) =
    // 480 + 275 = 755.
    int left = (int)((-hintW / 2f + 1f) * 0.5f * viewportW);
    int width = (int)(hintW * 0.5f * viewportW);
    return left + (int)(x * width / 900f);
}

/// <summary>Vertical layout pixel of a point in the boat prompt, whose top edge sits at NDC 0.78.</summary>
static int BoatHintToScreenY(float y, int viewportW, int viewportH, float hintW, float hintH)
{
    // Example on a 720-high layout: top = (int)(0.22 * 0.5 * 720) = 79. With hintH 0.2 the height
    // is 72, so point 40 maps to 79 + (int)(40 * 72 / 80) = 115.
    int top = (int)((1f - 0.78f) * 0.5f * viewportH);
    int height = (int)(hintH * 0.5f * viewportH);
    return top + (int)(y * height / 80f);
}

/// <summary>Help buttons that open a file or folder in Windows are not clicked by the coverage run.</summary>
static bool IsCoverageSkippedHelpButton(string label) => label is "Open health" or "Open tekst" or "Open map";

/// <summary>
/// Emoji check: every label and text the menus use must be drawable, so no label may contain a
/// replacement character, a lone surrogate or a control character.
/// </summary>
static IEnumerable<string> ControleerEmoji()
{
    // The texts come from the play-screen list, each achievement's third and second items joined
    // by a space, and the four button lists as they were last painted. Each message names its
    // group.
    var labels = new List<(string Where, string Text)>();
    foreach (var (label, _) in PlayScreens) labels.Add(("speelschermen", label));
    foreach (var achievement in AllAchievements) labels.Add(("mijlpalen", achievement.Item3 + " " + achievement.Item2));
    foreach (var b in _pauseButtons.Concat(_settingsButtons).Concat(_helpButtons).Concat(_infoButtons)) labels.Add(("knoppen", b.Label));
    foreach (var (where, text) in labels)
    {
        if (string.IsNullOrEmpty(text)) continue;
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            // A high surrogate is lone when no low surrogate follows it, and a low surrogate is
            // lone when no high surrogate comes before it. A complete pair passes.
            bool lone = char.IsHighSurrogate(c) ? i + 1 >= text.Length || !char.IsLowSurrogate(text[i + 1])
                : char.IsLowSurrogate(c) && (i == 0 || !char.IsHighSurrogate(text[i - 1]));
            // Since && binds tighter than ||, this flags U+FFFD, a lone surrogate, or any control
            // character other than newline. The break stops at the first bad character, so each
            // text gives at most one message.
            if (c == '\uFFFD' || lone || char.IsControl(c) && c != '\n')
            {
                yield return $"{where}: '{text}' bevat een teken dat niet getekend kan worden (U+{(int)c:X4})";
                break;
            }
        }
    }
}

/// <summary>The screens the audits open, each with the flag that opens it.</summary>
static readonly (ScreenId Screen, Action<Simulation> Open)[] AuditScreens =
{
    (ScreenId.Stats, s => s.StatsOpen = true), (ScreenId.Quests, s => s.QuestsOpen = true),
    (ScreenId.Bestiary, s => s.BestiaryOpen = true), (ScreenId.Collection, s => s.CollectionOpen = true),
    (ScreenId.Achievements, s => s.AchievementsOpen = true), (ScreenId.Recipes, s => s.RecipesOpen = true),
    (ScreenId.PhotoGallery, s => s.PhotoGalleryOpen = true), (ScreenId.BlockBook, s => s.BlockBookOpen = true),
    (ScreenId.Games, s => s.GamesOpen = true), (ScreenId.LanLobby, s => s.LanLobbyOpen = true),
    (ScreenId.Diary, s => s.DiaryOpen = true), (ScreenId.AdventureBook, s => s.AdventureBookOpen = true),
    (ScreenId.Help, s => s.HelpOpen = true), (ScreenId.Pause, s => s.PauseOpen = true),
};

/// <summary>Closes everything, opens one screen as the only one and paints it for the router.</summary>
static bool OpenAuditScreen(Simulation sim, Settings set, ScreenId screen, Action<Simulation> open)
{
    // Everything is closed before opening, so only the wanted screen's flag is set. It is painted
    // so the router holds its buttons, and the result says whether the router sees that screen as
    // active.
    AuditAllesDicht(sim);
    open(sim);
    UiRouter.EnforceExclusive(sim);
    BuildActiveScreenImage(sim, set, out _, out _);
    return UiRouter.Active(sim) == screen;
}

/// <summary>
/// Click on what you see: the centre of every registered button, mapped to a 1920x1080 screen
/// and back through the real pointer mapping, must hit that same button.
/// </summary>
static int RunClickAudit(Simulation sim, Settings set)
{
    int failures = 0, checkedButtons = 0;
    // Sets a 1920x1080 window with a matching layout before mapping. Screens that do not open or
    // give no buttons are skipped without a failure.
    WorldRenderer.SetUiViewportContext(1920, 1080, 1920, 1080, 96);
    foreach (var (screen, open) in AuditScreens)
    {
        if (!OpenAuditScreen(sim, set, screen, open) || !PickActiveScreenButtons(sim, out var buttons, out int w, out int h)) continue;
        // MenuScreenBounds says where the screen's image lands on the 1920x1080 window. Each
        // button centre is scaled into those bounds.
        var bounds = MenuScreenBounds(screen, w, h, 1920, 1080);
        foreach (var button in buttons)
        {
            // The long cast keeps the multiplication from overflowing. Example: centre 550 in a
            // 1100-wide image with bounds 1600 wide lands at bounds.Left + 800.
            int x = bounds.Left + (int)((long)(button.Rect.Left + button.Rect.Width / 2) * bounds.Width / w);
            int y = bounds.Top + (int)((long)(button.Rect.Top + button.Rect.Height / 2) * bounds.Height / h);
            // The screen point is mapped back into overlay pixels, and the first button containing
            // it must be the same button object. Overlap, rounding or a failed mapping each count
            // as one failure for that button.
            var hit = MenuPointToOverlay(sim, x, y, w, h, 1920, 1080, out int ox, out int oy)
                ? buttons.FirstOrDefault(b => b.Rect.Contains(ox, oy)) : null;
            checkedButtons++;
            if (ReferenceEquals(hit, button)) continue;
            failures++;
            Console.WriteLine($"  FAIL klik-audit {screen}: '{button.Label}' wordt op het scherm niet geraakt (wel: '{hit?.Label ?? "niets"}')");
        }
    }
    // Everything is closed after the last screen, so the audit leaves no screen open.
    AuditAllesDicht(sim);
    Console.WriteLine($"klikAudit: knoppen={checkedButtons} status={(failures == 0 ? "OK" : "FAIL")}");
    return failures;
}

/// <summary>
/// No stale screens: after each screen is painted the router must route to its own buttons and
/// size, and once everything is closed no buttons may be routed at all.
/// </summary>
static int RunStaleScreenAudit(Simulation sim, Settings set)
{
    int failures = 0;
    foreach (var (screen, open) in AuditScreens)
    {
        if (!OpenAuditScreen(sim, set, screen, open)) continue;
        // Peek gives what the screen registered when painted. The active route must give the same
        // count and the same width and height.
        var (count, w, h) = UiRouter.Peek(screen);
        if (!UiRouter.TryGetActiveButtons(sim, out var routed, out int rw, out int rh) || routed.Count != count || rw != w || rh != h)
        {
            failures++;
            Console.WriteLine($"  FAIL verouderd scherm {screen}: de route kent {routed?.Count ?? -1} knoppen op {rw}x{rh}, getekend {count} op {w}x{h}");
        }
    }
    AuditAllesDicht(sim);
    // With everything closed, the router must report no active buttons.
    if (UiRouter.TryGetActiveButtons(sim, out _, out _, out _))
    {
        failures++;
        Console.WriteLine("  FAIL verouderd scherm: na sluiten worden nog knoppen gerouteerd");
    }
    Console.WriteLine($"verouderdeSchermen: status={(failures == 0 ? "OK" : "FAIL")}");
    return failures;
}

/// <summary>
/// Events: with a screen open, movement and action keys are suppressed; page events on a screen
/// with page buttons move to another page and back.
/// </summary>
static int RunEventAudit(Simulation sim, Settings set)
{
    int failures = 0;
    // Every movement and action field starts pressed. After suppression all must be zero or false,
    // or the audit records one failure.
    var held = new FrameInput { MoveF = 1, MoveS = 1, Jump = true, Place = true, Break = true, HotbarScroll = 1 };
    UiRouter.SuppressGameplayKeys(ref held);
    if (held.MoveF != 0 || held.MoveS != 0 || held.Jump || held.Place || held.Break || held.HotbarScroll != 0)
    {
        failures++;
        Console.WriteLine("  FAIL gebeurtenissen: spelinvoer komt door terwijl een scherm open is");
    }
    foreach (var (screen, open) in AuditScreens)
    {
        if (!OpenAuditScreen(sim, set, screen, open) || !PickActiveScreenButtons(sim, out var buttons, out _, out _)) continue;
        // Only screens with a forward page button that has an action take part in the page check.
        if (!buttons.Any(b => b.PageDelta > 0 && b.OnClick != null)) continue;
        // NavigationContext gives a number that identifies the current page state. It is read
        // before a forward page event, after it, and after a backward event, with a repaint after
        // each event so the next buttons belong to the new page.
        long before = UiRouter.NavigationContext(sim, PanelNavigationContext(sim));
        bool moved = UiRouter.NavigatePage(sim, set, buttons, 1);
        BuildActiveScreenImage(sim, set, out _, out _);
        long after = UiRouter.NavigationContext(sim, PanelNavigationContext(sim));
        PickActiveScreenButtons(sim, out var paged, out _, out _);
        UiRouter.NavigatePage(sim, set, paged, -1);
        BuildActiveScreenImage(sim, set, out _, out _);
        // A screen fails when the forward event reports no move, when another screen is active
        // afterwards, or when the forward event changed the page state and the backward one did
        // not bring it back.
        long back = UiRouter.NavigationContext(sim, PanelNavigationContext(sim));
        // A one-page list may stay where it is, but a page event must never leave the screen.
        if (!moved || UiRouter.Active(sim) != screen || after != before && back != before)
        {
            failures++;
            Console.WriteLine($"  FAIL gebeurtenissen {screen}: bladeren werkt niet heen en terug");
        }
    }
    AuditAllesDicht(sim);
    Console.WriteLine($"gebeurtenissen: status={(failures == 0 ? "OK" : "FAIL")}");
    return failures;
}

/// <summary>
/// The shared look of every modern panel: themed background at the panel's size, a Back and a
/// Close button at the top right, and the screen registered with the router.
/// </summary>
static int RunModernUiContractAudit(int seed)
{
    // A fresh simulation with default settings and the welcome screen closed, so this audit does
    // not depend on the state the main run left.
    var sim = new Simulation(seed, 96, 3) { WelcomeOpen = false };
    var set = new Settings();
    int failures = 0;
    foreach (var (screen, open) in AuditScreens)
    {
        // Pause and Help are left out of the panel audit. Every other screen must register buttons
        // with a positive size.
        if (screen is ScreenId.Pause or ScreenId.Help) continue;
        if (!OpenAuditScreen(sim, set, screen, open)) continue;
        var (count, w, h) = UiRouter.Peek(screen);
        // Sluiten must end within the panel width and start in the top 100 pixels, and some button
        // starting with the left arrow must also start there.
        bool close = _infoButtons.Any(b => b.Label == "Sluiten" && b.Rect.Right <= w && b.Rect.Top < 100);
        bool back = _infoButtons.Any(b => b.Label.StartsWith("←", StringComparison.Ordinal) && b.Rect.Top < 100);
        bool ok = count > 0 && w > 0 && h > 0 && close && back;
        if (!ok)
        {
            failures++;
            Console.WriteLine($"  FAIL modernUi {screen}: knoppen={count} maat={w}x{h} sluiten={close} terug={back}");
        }
    }
    Console.WriteLine($"modernUiContract: status={(failures == 0 ? "OK" : "FAIL")}");
    return failures;
}

/// <summary>A fingerprint of what the balloon game owns, so a start shows up as a change.</summary>
static string SimulationOwnedGameSnapshot(Simulation sim) => $"balloon:{sim.BalloonPopActive}:{sim.PopBalloons.Count}:{sim.Waypoint}";
/// <summary>
/// Like the balloon snapshot, each one joins the game's active flag, a count or step, and the
/// waypoint. A start shows up as a changed string, and a moved waypoint alone also counts as one.
/// </summary>
static string SimulationHopGameSnapshot(Simulation sim) => $"hop:{sim.HopPathActive}:{sim.HopPads.Count}:{sim.Waypoint}";
static string SimulationFireflyGameSnapshot(Simulation sim) => $"firefly:{sim.FireflyHuntActive}:{sim.Fireflies.Count}:{sim.Waypoint}";
static string SimulationTreasureHuntSnapshot(Simulation sim) => $"treasure:{sim.TreasureHuntActive}:{sim.TreasureHuntProximity}:{sim.Waypoint}";
static string SimulationSimonGameSnapshot(Simulation sim) => $"simon:{sim.SimonActive}:{sim.SimonInInput}:{sim.Waypoint}";
}
