using System.Security.Cryptography;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>Main's save and settings repairs and the backup list, on the tests' temp data folder.</summary>
[Collection(ProcessStateCollection.Name)]
public class ProgramSaveJobTests
{
    static (int Code, Dictionary<string, string> Lines) Cli(string method, params object[] args) => ProcessStateCollection.Cli(method, args);

    // --save-check fails (18) on a damaged save; --recover-save puts the automatic backup back,
    // keeping the damaged file aside, and the check passes; --repair-save quarantines a damaged
    // save, after which there is nothing left to recover from (19).
    [Fact]
    public void SaveCheck_RecoverAndRepair_TheDamagedSave()
    {
        string path = SaveGame.DefaultPath;
        foreach (var old in Directory.GetFiles(AppPaths.DataDirectory, "valtetor-save.txt*")) File.Delete(old);
        const string good = "saveVersion=2\nseed=77\nposX=1\nposY=40\nposZ=2\nstars=5\n";
        File.WriteAllText(path + ".bak", good);
        File.WriteAllText(path, "garbage\nnot a save\n");

        var damaged = Cli("PrintSaveCheckCli");
        Assert.Equal((18, "ERROR", "2"), (damaged.Code, damaged.Lines["saveStatus"], damaged.Lines["saveMalformedLines"]));

        var recovered = Cli("PrintRecoverSaveCli");
        Assert.Equal((0, path + ".bak", "5"), (recovered.Code, recovered.Lines["saveRecoveredFrom"], recovered.Lines["saveRecoverStars"]));
        Assert.Equal(good, File.ReadAllText(path));
        Assert.Equal("garbage\nnot a save\n", File.ReadAllText(recovered.Lines["savePreRecoverBackupPath"]));
        var ok = Cli("PrintSaveCheckCli");
        Assert.Equal((0, "OK", "6", "77"), (ok.Code, ok.Lines["saveStatus"], ok.Lines["saveKeyValues"], ok.Lines["saveSeed"]));

        File.WriteAllText(path, "garbage\n");
        File.Delete(path + ".bak");
        var repaired = Cli("PrintRepairSaveCli");
        Assert.Equal((0, "quarantined"), (repaired.Code, repaired.Lines["saveRepair"]));
        Assert.False(File.Exists(path));
        Assert.Equal("garbage\n", File.ReadAllText(repaired.Lines["saveRepairBackupPath"]));
        Assert.Equal(19, Cli("PrintRecoverSaveCli").Code);
    }

    // --repair-settings rewrites the settings file from what loaded, without its broken lines,
    // keeping the old file aside.
    [Fact]
    public void RepairSettings_RewritesTheFileAndKeepsTheOldOne()
    {
        const string broken = "viewDistance=12\nthis line is broken\nreducedMotion=1\n";
        File.WriteAllText(Settings.DefaultPath, broken);
        var repaired = Cli("PrintRepairSettingsCli", Settings.Load(Settings.DefaultPath));
        Assert.Equal((0, "OK", "0"), (repaired.Code, repaired.Lines["settingsRepairStatus"], repaired.Lines["settingsMalformedLines"]));
        Assert.Equal(broken, File.ReadAllText(repaired.Lines["settingsBackupPath"]));
        var saved = Settings.Load(Settings.DefaultPath);
        Assert.Equal((12, true), (saved.ViewDistance, saved.ReducedMotion));
    }

    // --list-backups lists every backup in the folder, newest first, with its size and hash.
    [Fact]
    public void ListBackups_NewestFirstWithTheirHashes()
    {
        string folder = Path.Combine(AppPaths.DataDirectory, "backups");
        Directory.CreateDirectory(folder);
        foreach (var old in Directory.GetFiles(folder)) File.Delete(old);
        for (int i = 0; i < 3; i++)
        {
            string file = Path.Combine(folder, $"valtetor-data-backup-list{i}.zip");
            File.WriteAllText(file, new string('x', i + 1));
            File.SetLastWriteTimeUtc(file, new DateTime(2030, 1, 1 + i, 0, 0, 0, DateTimeKind.Utc));
        }
        var listed = Cli("PrintListBackupsCli");
        Assert.Equal((0, "3"), (listed.Code, listed.Lines["backupCount"]));
        for (int i = 0; i < 3; i++)
        {
            string file = Path.Combine(folder, $"valtetor-data-backup-list{2 - i}.zip");
            string sha = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(file)));
            Assert.Equal($"{file} bytes={3 - i} sha256={sha}", listed.Lines[$"backup[{i}]"]);
        }
    }
}
