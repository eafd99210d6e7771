using System.Security.Cryptography;
using System.Text;
using ValteTor.Core;
using Xunit;

namespace ValteTor.Tests;

/// <summary>The save file and world backups, as the program writes and reads them.</summary>
public class CoreSaveTests : IDisposable
{
    private const int Seed = 20240519;
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "valtetor-save-" + Guid.NewGuid().ToString("N"));

    public CoreSaveTests() => Directory.CreateDirectory(_dir);

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    private static Simulation NewWorld() => new(Seed, 256, 3);

    // A block placed in the air and a ground block dug out near the spawn, as the player's build.
    private static (int X, int Y, int Z) Placed(Simulation sim) => (8195, sim.World.GroundHeight(8195, 8195) + 4, 8195);
    private static (int X, int Y, int Z) Dug(Simulation sim) => (8189, sim.World.GroundHeight(8189, 8189), 8189);

    // The save keeps the lines above the trailer hashed as "line\nline..." (SaveGame's checksum rule).
    private static void RewriteWithChecksum(string path, Func<string, string> edit)
    {
        var lines = File.ReadAllLines(path).Where(l => !l.StartsWith("checksum=", StringComparison.Ordinal)).Select(edit).ToList();
        string hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", lines))));
        lines.Add("checksum=" + hash);
        File.WriteAllLines(path, lines);
    }

    // Save, then the startup route: a world built from the save's own seed and height, then TryLoad.
    [Fact]
    public void SaveThenLoadIntoAFreshWorld_KeepsBuildsInventoryAndProgress()
    {
        var sim = NewWorld();
        var placed = Placed(sim);
        var dug = Dug(sim);
        Assert.NotEqual(BlockType.Air, sim.World.Get(dug.X, dug.Y, dug.Z));
        sim.World.Set(placed.X, placed.Y, placed.Z, BlockType.Stone);
        sim.World.Set(dug.X, dug.Y, dug.Z, BlockType.Air);
        sim.Inventory[(int)BlockType.Stone] = 12;
        sim.Inventory[(int)BlockType.OakLog] = 3;
        sim.Stars = 37;
        sim.PlaceCount = 5;
        sim.BreakCount = 4;
        sim.Player.Position = new System.Numerics.Vector3(8194.5f, placed.Y + 1f, 8195.5f);
        string path = Path.Combine(_dir, "world.txt");
        Assert.True(SaveGame.TrySave(sim, path, out string? error), error);
        Assert.True(SaveGame.HasUsableSave(path));

        var loaded = new Simulation(SaveGame.PeekSeed(path)!.Value, SaveGame.PeekWorldHeight(path)!.Value, 3);
        var otherEdit = (X: 8200, Y: loaded.World.GroundHeight(8200, 8200) + 6, Z: 8200);
        loaded.World.Set(otherEdit.X, otherEdit.Y, otherEdit.Z, BlockType.Glass);   // played before the load
        loaded.Inventory[(int)BlockType.Glass] = 1;
        Assert.True(SaveGame.TryLoad(loaded, path, out error), error);

        Assert.Equal(BlockType.Stone, loaded.World.Get(placed.X, placed.Y, placed.Z));
        Assert.Equal(BlockType.Air, loaded.World.Get(dug.X, dug.Y, dug.Z));
        Assert.Equal(BlockType.Air, loaded.World.Get(otherEdit.X, otherEdit.Y, otherEdit.Z));
        Assert.Equal(sim.Inventory.Where(kv => kv.Value > 0).OrderBy(kv => kv.Key), loaded.Inventory.OrderBy(kv => kv.Key));
        Assert.Equal((37, 5, 4), (loaded.Stars, loaded.PlaceCount, loaded.BreakCount));
        Assert.Equal(sim.Player.Position.X, loaded.Player.Position.X, 2);
        Assert.Equal(sim.Player.Position.Z, loaded.Player.Position.Z, 2);

        // Saving the loaded world again loses none of the saved build lines.
        string again = Path.Combine(_dir, "again.txt");
        Assert.True(SaveGame.TrySave(loaded, again, out error), error);
        Assert.Empty(File.ReadLines(path).Where(l => l.StartsWith("b=")).Except(File.ReadLines(again)));
    }

    // A custom city's area frames are saved as the "cityFrames=" text; a negative shift must read
    // back under a culture whose minus sign is not the hyphen.
    [Fact]
    public void AreaFramesWithNegativeShift_ReadBackUnderASwedishCulture()
    {
        var before = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("sv-SE");
        try
        {
            var world = new World(Seed, 256) { AreaFramesText = "0,0,64,64,-8,-16" };
            world.AreaFramesText = world.AreaFramesText;
            var frame = Assert.Single(world.AreaFrames);
            Assert.Equal((-8, -16), (frame.ShiftX, frame.ShiftZ));
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = before; }
    }

    // A save that fails its checksum is never read; the automatic ".bak" that the previous save left is.
    [Fact]
    public void DamagedSave_IsRefusedAndTheAutomaticBackupIsUsed()
    {
        var sim = NewWorld();
        var placed = Placed(sim);
        string path = Path.Combine(_dir, "world.txt");
        sim.Stars = 10;
        Assert.True(SaveGame.TrySave(sim, path, out string? error), error);
        sim.Stars = 20;
        sim.World.Set(placed.X, placed.Y, placed.Z, BlockType.Stone);
        Assert.True(SaveGame.TrySave(sim, path, out error), error);
        Assert.True(File.Exists(path + ".bak"), "the second save left no automatic backup of the first");

        // Altered after hashing: one value changed.
        File.WriteAllLines(path, File.ReadAllLines(path).Select(l => l == "stars=20" ? "stars=99999" : l));
        Assert.False(SaveGame.HasUsableSave(path));
        var fromBackup = NewWorld();
        Assert.True(SaveGame.TryLoad(fromBackup, path, out error), error);
        Assert.Equal(10, fromBackup.Stars);
        Assert.Equal(BlockType.Air, fromBackup.World.Get(placed.X, placed.Y, placed.Z));

        // Without a usable backup a damaged save loads nothing and leaves the world as it was.
        File.AppendAllLines(path, ["stars=5"]);
        File.Delete(path + ".bak");
        Assert.False(SaveGame.HasUsableSave(path));
        var untouched = NewWorld();
        untouched.Stars = 3;
        Assert.False(SaveGame.TryLoad(untouched, path, out error));
        Assert.False(string.IsNullOrEmpty(error));
        Assert.Equal(3, untouched.Stars);
        Assert.False(SaveGame.TryLoad(untouched, Path.Combine(_dir, "missing.txt"), out error));
    }

    // A save of another world edition, or (on the fresh-world route) of another seed, is refused before anything is cleared.
    [Fact]
    public void SaveOfAnotherWorld_IsRefusedWithTheRunningWorldIntact()
    {
        var sim = NewWorld();
        string path = Path.Combine(_dir, "world.txt");
        Assert.True(SaveGame.TrySave(sim, path, out string? error), error);
        var marker = Placed(sim);
        sim.World.Set(marker.X, marker.Y, marker.Z, BlockType.Glass);
        sim.Stars = 8;

        string brick = Path.Combine(_dir, "brick.txt");
        File.Copy(path, brick);
        RewriteWithChecksum(brick, l => l == "worldEdition=classic" ? "worldEdition=brick" : l);
        Assert.True(SaveGame.HasUsableSave(brick), "a correctly re-hashed save must verify");
        Assert.Equal(WorldEdition.Brick, SaveGame.PeekWorldEdition(brick));
        Assert.False(SaveGame.TryLoad(sim, brick, out error));
        Assert.Equal(BlockType.Glass, sim.World.Get(marker.X, marker.Y, marker.Z));
        Assert.Equal(8, sim.Stars);

        string otherSeed = Path.Combine(_dir, "seed.txt");
        File.Copy(path, otherSeed);
        RewriteWithChecksum(otherSeed, l => l == $"seed={Seed}" ? "seed=7" : l);
        var fresh = NewWorld();
        Assert.False(SaveGame.TryLoadFreshSimulation(fresh, otherSeed, out error));
        Assert.True(SaveGame.TryLoadFreshSimulation(fresh, path, out error), error);
    }

    // WorldBackups: a backup is made from the running world, listed as valid, and restored into
    // a new world that replaces the live save; a backup whose content was altered is refused.
    [Fact]
    public void WorldBackups_CreateListRestore_AndRefuseACorruptedBackup()
    {
        string save = Path.Combine(_dir, "world.save");
        var sim = NewWorld();
        var placed = Placed(sim);
        sim.World.Set(placed.X, placed.Y, placed.Z, BlockType.Stone);
        sim.Stars = 11;
        Assert.True(SaveGame.TrySave(sim, save, out string? error), error);
        Assert.True(WorldBackups.TryCreate(sim, save, WorldBackupReason.Manual, out var backup, out error), error);
        Assert.True(backup!.IsValid);

        // Play on after the backup and save that.
        sim.World.Set(placed.X, placed.Y, placed.Z, BlockType.Air);
        sim.Stars = 12;
        Assert.True(SaveGame.TrySave(sim, save, out error), error);

        var listed = WorldBackups.List(save, out error);
        Assert.Null(error);
        var entry = Assert.Single(listed);
        Assert.Equal((backup.Id, true, Seed, WorldBackupReason.Manual), (entry.Id, entry.IsValid, entry.Seed, entry.Reason));

        Assert.True(WorldBackups.TryRestore(sim, save, backup.Id, 3, out var restored, out var safety, out error), error);
        Assert.Equal(11, restored!.Stars);
        Assert.Equal(BlockType.Stone, restored.World.Get(placed.X, placed.Y, placed.Z));
        Assert.Equal(WorldBackupReason.BeforeRestore, safety!.Reason);
        var reopened = new Simulation(Seed, 256, 3);
        Assert.True(SaveGame.TryLoad(reopened, save, out error), error);
        Assert.Equal(11, reopened.Stars);

        // Alter the stored save inside the archive (same length, one byte) and the backup no longer verifies.
        string archive = Path.Combine(WorldBackups.DirectoryPath(save), backup.Id);
        using (var zip = System.IO.Compression.ZipFile.Open(archive, System.IO.Compression.ZipArchiveMode.Update))
        {
            var world = zip.GetEntry("world.save")!;
            string text;
            using (var reader = new StreamReader(world.Open())) text = reader.ReadToEnd();
            world.Delete();
            using var writer = new StreamWriter(zip.CreateEntry("world.save").Open());
            writer.Write(text.Replace("stars=11", "stars=91"));
        }
        Assert.False(WorldBackups.List(save, out _).Single(b => b.Id == backup.Id).IsValid);
        Assert.False(WorldBackups.TryRestore(sim, save, backup.Id, 3, out restored, out _, out error));
        Assert.Null(restored);
        Assert.False(string.IsNullOrEmpty(error));
        Assert.False(WorldBackups.TryRestore(sim, save, "../" + backup.Id, 3, out _, out _, out _));
    }
}
