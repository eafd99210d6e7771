/*
 * Handles the informational command-line modes and a best-effort timestamped logger. For quick
 * help, FindQuickHelpSourcePath locates the markdown source and PrintQuickHelpCli reads it, or
 * builds fallback text when it is missing. PrintQuickHelpCli then wraps the body in key=value
 * lines, writes the result without a BOM next to the executable, echoes it to the console and can
 * open it with the shell. The printing methods return process exit codes: PrintQuickHelpCli
 * returns 1 if reading, writing or printing throws, and the others return 0.
 */
using System;
using System.IO;
using System.Text;

namespace ValteTor.Game;

internal static partial class Program
{
    /// <summary>
    /// Appends one line prefixed with the local time to the millisecond, such as "14:03:07.042
    /// message". Any IO failure is swallowed, so logging never throws into the caller.
    /// </summary>
    private static void Log(string s)
    {
        try
        {
            File.AppendAllText(LogFile,
                $"{DateTime.Now:HH:mm:ss.fff}  {s}{Environment.NewLine}");
        }
        catch { }
    }

    private static string QuickHelpReportPath =>
        Path.Combine(AppContext.BaseDirectory, QuickHelpReportFile);

    /// <summary>
    /// Searches the current directory first, then the application base directory. From each it
    /// checks the start folder and up to nine parents (ten tries in all), and the first hit wins.
    /// </summary>
    private static string FindQuickHelpSourcePath()
    {
        var roots = new System.Collections.Generic.List<string>();
        // Reading the current directory can throw; in that case only the base directory is
        // searched.
        try { roots.Add(Directory.GetCurrentDirectory()); } catch { }
        roots.Add(AppContext.BaseDirectory);

        foreach (var root in roots)
        {
            // A blank root would make DirectoryInfo throw, so it is skipped.
            if (string.IsNullOrWhiteSpace(root)) continue;
            DirectoryInfo? dir;
            try { dir = new DirectoryInfo(root); }
            catch { continue; }

            for (int i = 0; dir != null && i < 10; dir = dir.Parent, i++)
            {
                var candidate = Path.Combine(dir.FullName, "FunCraft snelle hulp.md");
                if (File.Exists(candidate)) return Path.GetFullPath(candidate);
            }
        }

        // When nothing is found, a path that does not exist is returned, so the caller's
        // File.Exists check selects the fallback text.
        return Path.Combine(Directory.GetCurrentDirectory(), "FunCraft snelle hulp.md");
    }

    /// <summary>
    /// The fallback names the missing source path, so the report shows where the file was expected.
    /// </summary>
    private static string BuildFallbackQuickHelpText(string sourcePath)
    {
        return "# FunCraft snelle hulp" + Environment.NewLine + Environment.NewLine +
               "Bronbestand ontbreekt: " + sourcePath + Environment.NewLine + Environment.NewLine +
               "- Gebruik Controleer FunCraft alles.bat voor health, beeld, wrappers en standalone-check." + Environment.NewLine +
               "- Gebruik FunCraft.exe --button-test voor ui-samples/ui-contact-sheet.png plus hud-essentials, hud-compact, hud-smart-hints en hud-photo-mode." + Environment.NewLine +
               "- In Spelletjes & doelen helpen labels zoals Aanrader, Nu doen, Dichtbij en Verderop kiezen zonder extra HUD-pijlen." + Environment.NewLine +
               "- Verwachte bewijsregels: uiSampleContactSheetLayoutStatus=OK, uiSampleContactSheetLabelFitStatus=OK, hudEssentialsVisualStatus=OK, hudCompactVisualStatus=OK en hudSmartHintsVisualStatus=OK." + Environment.NewLine +
               "- Gebruik Los FunCraft Application Error op.bat bij 0xe0434352." + Environment.NewLine;
    }

    /// <summary>
    /// Body UTF-8 without BOM so readmes pipe stably.
    /// </summary>
    private static void SetConsoleUtf8BestEffort()
    {
        try
        {
            // Failure to set the encoding is ignored, and output continues in the existing
            // encoding.
            Console.OutputEncoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
        }
        catch { }
    }

    /// <summary>
    /// Lists the recognised flags and always returns exit code 0.
    /// </summary>
    private static int PrintCliHelp()
    {
        SetConsoleUtf8BestEffort();
        Console.WriteLine("FunCraft commandline hulp");
        Console.WriteLine("--help");
        Console.WriteLine("--quick-help");
        Console.WriteLine("--open-quick-help");
        Console.WriteLine("--button-test");
        Console.WriteLine("--ui-samples-check");
        Console.WriteLine("--alles-check");
        Console.WriteLine("--widget-status");
        Console.WriteLine("--action-target-status");
        Console.WriteLine("--standalone-check");
        Console.WriteLine("--health-check");
        Console.WriteLine("--health-report");
        Console.WriteLine("--doctor");
        Console.WriteLine("--application-error-help");
        Console.WriteLine("--support-summary");
        Console.WriteLine("--open-support-summary");
        Console.WriteLine("--integrity-summary");
        Console.WriteLine("--open-integrity-report");
        Console.WriteLine("--data-dir");
        Console.WriteLine("--data-dir=<map>");
        return 0;
    }

    /// <summary>
    /// Uses the folder of the settings path, or the base directory when that path has no folder
    /// part. The folder is created if missing. There is no try here, so failures propagate to the
    /// caller.
    /// </summary>
    private static int PrintDataDirCli()
    {
        SetConsoleUtf8BestEffort();
        var dataDir = Path.GetDirectoryName(ValteTor.Core.Settings.DefaultPath)
                      ?? AppContext.BaseDirectory;
        Directory.CreateDirectory(dataDir);
        Console.WriteLine("dataDir=" + dataDir);
        Console.WriteLine("settingsPath=" + ValteTor.Core.Settings.DefaultPath);
        Console.WriteLine("dataDirStatus=OK");
        return 0;
    }

    /// <summary>
    /// Opens the path with the shell's associated program. The prefix forms keys such as
    /// "quickHelpOpenStatus"; a failure is reported as WARN rather than thrown.
    /// </summary>
    private static void OpenPathBestEffort(string path, string prefix)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = true
            });
            Console.WriteLine(prefix + "OpenStatus=OK");
        }
        catch (Exception ex)
        {
            Console.WriteLine(prefix + "OpenStatus=WARN");
            Console.WriteLine(prefix + "OpenError=" + ex.Message);
        }
    }

    private static int PrintQuickHelpCli(bool openAfterWrite)
    {
        SetConsoleUtf8BestEffort();
        var sourcePath = FindQuickHelpSourcePath();
        var reportPath = QuickHelpReportPath;
        try
        {
            var body = File.Exists(sourcePath)
                ? File.ReadAllText(sourcePath, Encoding.UTF8)
                : BuildFallbackQuickHelpText(sourcePath);
            var report =
                "quickHelpPath=" + reportPath + Environment.NewLine +
                "quickHelpSourcePath=" + sourcePath + Environment.NewLine +
                body.TrimEnd() + Environment.NewLine +
                "quickHelpReportPath=" + reportPath + Environment.NewLine +
                "quickHelpReportWrite=ok" + Environment.NewLine;
            var reportDir = Path.GetDirectoryName(reportPath);
            if (!string.IsNullOrEmpty(reportDir))
                Directory.CreateDirectory(reportDir);
            // Written without a BOM so the first key is not prefixed with invisible bytes.
            File.WriteAllText(reportPath, report, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            Console.Write(report);
            // Opening happens only after the report has been written and printed.
            if (openAfterWrite)
                OpenPathBestEffort(reportPath, "quickHelp");
            return 0;
        }
        catch (Exception ex)
        {
            // The catch block repeats the paths with a fail marker and the exception message, then
            // returns 1.
            Console.WriteLine("quickHelpPath=" + reportPath);
            Console.WriteLine("quickHelpSourcePath=" + sourcePath);
            Console.WriteLine("quickHelpReportWrite=fail");
            Console.WriteLine("quickHelpError=" + ex.Message);
            return 1;
        }
    }
}
