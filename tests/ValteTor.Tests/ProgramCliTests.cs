using System.IO.Compression;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>
/// Tests that swap the console, set environment variables or reset the UI kit: xunit runs this
/// collection on its own, after the others.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class ProcessStateCollection
{
    public const string Name = "process state";

    // The data folder (AppPaths.DataDirectory) is chosen once per process: point it at a fresh
    // temp folder before any test runs, as --data-dir does for the program.
    [ModuleInitializer]
    internal static void UseTempDataFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), $"valtetor-tests-{Guid.NewGuid():N}");
        Environment.SetEnvironmentVariable(AppPaths.DataDirectoryEnvironmentVariable, folder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(folder, true); } catch { } };
    }

    /// <summary>Calls one of Program's command-line methods and reads its key=value lines.</summary>
    internal static (int Code, Dictionary<string, string> Lines) Cli(string method, params object[] args)
    {
        var run = typeof(ValteTor.Game.Program).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!;
        var before = Console.Out;
        var text = new StringWriter();
        Console.SetOut(text);
        int code;
        try { code = (int)run.Invoke(null, args)!; }
        finally { Console.SetOut(before); }
        var lines = new Dictionary<string, string>();
        foreach (var line in text.ToString().Split('\n'))
        {
            int eq = line.IndexOf('=');
            if (eq > 0) lines[line[..eq]] = line[(eq + 1)..].TrimEnd('\r');
        }
        return (code, lines);
    }
}

/// <summary>Main's settings, backup and support tools (Program.Cli and its neighbours), on a temp data folder.</summary>
[Collection(ProcessStateCollection.Name)]
public class ProgramCliTests
{
    static (int Code, Dictionary<string, string> Lines) Cli(string method, params object[] args) => ProcessStateCollection.Cli(method, args);

    // --settings-profile=NAME: an unknown name fails with 15 and leaves the file alone; a known one
    // (trimmed, any case) is saved, after the old file was copied aside. Every name the tool lists
    // as a choice must be one that it accepts; --list-settings-profiles recommends only names of
    // its own list, each with a description of its own.
    [Fact]
    public void SettingsProfile_UnknownFailsUntouched_KnownIsSavedWithBackup()
    {
        string path = Settings.DefaultPath;
        new Settings { ViewDistance = 10, AutoViewDistance = true }.Save(path);
        byte[] original = File.ReadAllBytes(path);

        var bad = Cli("ApplySettingsProfileCli", Settings.Load(path), "turbo", true);
        Assert.Equal(15, bad.Code);
        Assert.Equal("FAIL", bad.Lines["settingsProfileStatus"]);
        Assert.Equal(original, File.ReadAllBytes(path));

        var good = Cli("ApplySettingsProfileCli", Settings.Load(path), " Ultra ", true);
        Assert.Equal(0, good.Code);
        Assert.Equal("OK", good.Lines["settingsProfileStatus"]);
        Assert.Equal(original, File.ReadAllBytes(good.Lines["settingsProfileBackup"]));
        var saved = Settings.Load(path);
        Assert.True(saved.ViewDistance >= 20, $"ultra left the view distance at {saved.ViewDistance}");
        Assert.False(saved.AutoViewDistance);

        Assert.All(bad.Lines["settingsProfiles"].Split(','), name =>
        {
            Assert.True(new Settings().ApplyProfile(name), $"listed profile {name} is refused");
            Assert.NotEqual(Settings.ProfileDescription("turbo"), Settings.ProfileDescription(name));
        });
        var listed = Cli("PrintSettingsProfilesCli");
        var recommended = listed.Lines["settingsProfileRecommended"].Split(',');
        Assert.Subset(listed.Lines["settingsProfiles"].Split(',').ToHashSet(), recommended.ToHashSet());
        Assert.Equal(recommended.Length, recommended.Select(name => listed.Lines[$"settingsProfileDescription[{name}]"]).Distinct().Count());
    }

    // --backup-data then --restore-backup=FILE: the restore puts back the settings and the save
    // as they were when the backup was made.
    [Fact]
    public void BackupThenRestore_PutsBackBothFiles()
    {
        File.WriteAllText(Settings.DefaultPath, "viewDistance=9\n");
        File.WriteAllText(SaveGame.DefaultPath, "saveVersion=2\nseed=77\n");
        var backup = Cli("PrintBackupDataCli");
        Assert.Equal("OK", backup.Lines["backupStatus"]);

        File.WriteAllText(Settings.DefaultPath, "viewDistance=28\n");
        File.Delete(SaveGame.DefaultPath);
        var restore = Cli("PrintRestoreBackupCli", backup.Lines["backupPath"]);
        Assert.Equal(0, restore.Code);
        Assert.Equal("2", restore.Lines["restoredFiles"]);
        Assert.Equal("viewDistance=9\n", File.ReadAllText(Settings.DefaultPath));
        Assert.Equal("saveVersion=2\nseed=77\n", File.ReadAllText(SaveGame.DefaultPath));

        var missing = Cli("PrintRestoreBackupCli", Path.Combine(Path.GetTempPath(), $"none-{Guid.NewGuid():N}.zip"));
        Assert.Equal(16, missing.Code);
        Assert.Equal("fail", missing.Lines["restoreBackup"]);
    }

    // --verify-backup=FILE: a backup the program made is valid (4/4); an archive without the save
    // is readable but warns (exit 0); a file that is not there fails with 16.
    [Fact]
    public void VerifyBackup_CompleteIsValid_IncompleteWarns_MissingFails()
    {
        var made = Cli("PrintBackupDataCli");
        var ok = Cli("PrintVerifyBackupCli", made.Lines["backupPath"]);
        Assert.Equal((0, "1", "OK", "2"), (ok.Code, ok.Lines["backupValid"], ok.Lines["backupStatus"], ok.Lines["backupRestorableFiles"]));

        string partial = Path.Combine(Path.GetTempPath(), $"partial-{Guid.NewGuid():N}.zip");
        try
        {
            using (var zip = ZipFile.Open(partial, ZipArchiveMode.Create))
                using (var writer = new StreamWriter(zip.CreateEntry("files/valtetor-settings.txt").Open())) writer.Write("viewDistance=9");
            var warn = Cli("PrintVerifyBackupCli", partial);
            Assert.Equal((0, "0", "WARN", "0"), (warn.Code, warn.Lines["backupValid"], warn.Lines["backupStatus"], warn.Lines["backupHasSave"]));
        }
        finally { File.Delete(partial); }

        var none = Cli("PrintVerifyBackupCli", partial);
        Assert.Equal((16, "FAIL"), (none.Code, none.Lines["backupStatus"]));
    }

    // --cleanup-backups=N keeps the N newest backups; 0 is refused so a cleanup never deletes them all.
    [Fact]
    public void CleanupBackups_KeepsTheNewest_RefusesZero()
    {
        string folder = Path.Combine(AppPaths.DataDirectory, "backups");
        Directory.CreateDirectory(folder);
        foreach (var old in Directory.GetFiles(folder, "valtetor-data-backup-*.zip")) File.Delete(old);
        var names = new List<string>();
        for (int i = 0; i < 4; i++)
        {
            string file = Path.Combine(folder, $"valtetor-data-backup-test{i}.zip");
            File.WriteAllText(file, "x");
            File.SetLastWriteTimeUtc(file, new DateTime(2030, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc));
            names.Add(file);
        }

        var refused = Cli("PrintCleanupBackupsCli", 0);
        Assert.Equal(15, refused.Code);
        Assert.All(names, file => Assert.True(File.Exists(file)));

        var kept = Cli("PrintCleanupBackupsCli", 2);
        Assert.Equal((0, "2"), (kept.Code, kept.Lines["backupCleanupDeleted"]));
        Assert.Equal([false, false, true, true], names.Select(File.Exists));
    }

    /// <summary>A support bundle as --support-bundle writes it: README, contact sheets and a manifest with their hashes.</summary>
    static string Bundle(byte[] visual, byte[] ui, string recordedUiSha, bool readme, bool hud = true)
    {
        string path = Path.Combine(Path.GetTempPath(), $"valtetor-support-{Guid.NewGuid():N}.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        void Add(string name, byte[] bytes) { using var stream = zip.CreateEntry(name).Open(); stream.Write(bytes); }
        if (readme) Add("README.txt", "FunCraft supportpakket"u8.ToArray());
        Add("visual/visualguard-contact-sheet.png", visual);
        Add("ui-samples/ui-contact-sheet.png", ui);
        string hudShas = "";
        // --support-bundle always adds the three HUD pictures with their hashes.
        if (hud)
            foreach (var (file, key) in new[] { ("hud-essentials", "HudEssentials"), ("hud-compact", "HudCompact"), ("hud-smart-hints", "HudSmartHints") })
            {
                Add($"ui-samples/{file}.png", System.Text.Encoding.UTF8.GetBytes(file));
                hudShas += $"uiSamples{key}Sha256={Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(file)))}\n";
            }
        Add("manifest.txt", System.Text.Encoding.UTF8.GetBytes(
            $"format=functest-support-v1\nvisualContactSheetSha256={Convert.ToHexStringLower(SHA256.HashData(visual))}\nuiSamplesContactSheetSha256={recordedUiSha}\n" + hudShas));
        return path;
    }

    // --verify-support-bundle=FILE: a bundle whose pictures match the hashes in its manifest is
    // valid, and the picture's size is read from its PNG header; a changed picture is flagged and
    // makes the bundle invalid; a picture missing together with its hash matches nothing; a
    // bundle without its README warns; a file that is no zip fails with 16.
    [Fact]
    public void VerifySupportBundle_ChecksPicturesAgainstTheManifest()
    {
        byte[] png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82, 0, 0, 5, 0, 0, 0, 2, 208];
        byte[] ui = "ui contact sheet"u8.ToArray();
        string uiSha = Convert.ToHexStringLower(SHA256.HashData(ui));
        string good = Bundle(png, ui, uiSha, readme: true);
        string changed = Bundle(png, "another picture"u8.ToArray(), uiSha, readme: true);
        string incomplete = Bundle(png, ui, uiSha, readme: false);
        string bare = Bundle(png, ui, uiSha, readme: true, hud: false);
        string broken = Path.Combine(Path.GetTempPath(), $"broken-{Guid.NewGuid():N}.zip");
        File.WriteAllText(broken, "not a zip");
        try
        {
            var ok = Cli("PrintVerifySupportBundleCli", good);
            Assert.Equal((0, "1", "OK"), (ok.Code, ok.Lines["supportBundleValid"], ok.Lines["supportBundleStatus"]));
            Assert.Equal(("1", "1"), (ok.Lines["supportBundleVisualContactSheetSha256MatchesReport"], ok.Lines["supportBundleUiSamplesContactSheetSha256MatchesReport"]));
            Assert.Equal("1280x720", ok.Lines["supportBundleVisualContactSheetDimensions"]);

            var tampered = Cli("PrintVerifySupportBundleCli", changed);
            Assert.Equal(("1", "0", "0"), (tampered.Lines["supportBundleVisualContactSheetSha256MatchesReport"],
                tampered.Lines["supportBundleUiSamplesContactSheetSha256MatchesReport"], tampered.Lines["supportBundleValid"]));

            var missing = Cli("PrintVerifySupportBundleCli", bare);
            Assert.Equal(("0", "0"), (missing.Lines["supportBundleUiSamplesHudCompactSha256MatchesReport"], missing.Lines["supportBundleValid"]));

            var warn = Cli("PrintVerifySupportBundleCli", incomplete);
            Assert.Equal((0, "0", "WARN"), (warn.Code, warn.Lines["supportBundleValid"], warn.Lines["supportBundleStatus"]));

            var unreadable = Cli("PrintVerifySupportBundleCli", broken);
            Assert.Equal((16, "FAIL"), (unreadable.Code, unreadable.Lines["supportBundleStatus"]));
            Assert.True(unreadable.Lines.ContainsKey("supportBundleError"));
        }
        finally { foreach (var file in new[] { good, changed, incomplete, bare, broken }) File.Delete(file); }
    }
}
