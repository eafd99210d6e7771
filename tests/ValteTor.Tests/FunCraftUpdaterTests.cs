using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using ValteTor.Game;
using Xunit;

namespace ValteTor.Tests;

/// <summary>The in-app update check that the Updates page drives, against a manifest and a package served on 127.0.0.1.</summary>
public class FunCraftUpdaterTests
{
    // The package is the program's own executable image; the manifest names its file version and
    // its hash. A newer version is found, downloaded and hash-checked; a manifest with another
    // hash has the download refused and the file removed.
    [Fact]
    public async Task NewerVersion_IsFoundDownloadedAndChecked_AWrongHashIsRefused()
    {
        string package = typeof(Program).Assembly.Location;
        byte[] bytes = File.ReadAllBytes(package);
        string version = FileVersionInfo.GetVersionInfo(package).FileVersion!;
        string manifest = "";

        // Binding port 0 lets the OS pick a free port. The probe is stopped so HttpListener can
        // take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using var server = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        server.Start();
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Any path other than /version.json gets the package bytes, so the manifest's url
                // serves the executable.
                byte[] body = context.Request.Url!.AbsolutePath == "/version.json" ? System.Text.Encoding.UTF8.GetBytes(manifest) : bytes;
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            }
        });

        // The current version is 0.9, and the test relies on the executable's file version being
        // newer.
        using var updater = new FunCraftUpdater(new Version(0, 9), Path.Combine(Path.GetTempPath(), "FunCraft.exe"),
            new Uri($"http://127.0.0.1:{port}/version.json"), allowLoopbackForTests: true);
        // Reads private fields by reflection. Renaming _stagingDirectory or _candidatePath breaks
        // this only at run time.
        string? Field(string name) => (string?)typeof(FunCraftUpdater).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(updater);
        var staged = new List<string>();
        async Task CheckAndDownload(string sha)
        {
            manifest = $$"""{"version":"{{version}}","sha256":"{{sha}}","url":"http://127.0.0.1:{{port}}/FunCraft.exe"}""";
            await updater.CheckAsync();
            Assert.Equal((FunCraftUpdatePhase.Available, version), (updater.Snapshot.Phase, updater.Snapshot.AvailableVersion));
            await updater.DownloadAsync();
            staged.Add(Field("_stagingDirectory")!);
        }
        try
        {
            await CheckAndDownload(Convert.ToHexStringLower(SHA256.HashData(bytes)));
            Assert.Equal((FunCraftUpdatePhase.Ready, 100), (updater.Snapshot.Phase, updater.Snapshot.ProgressPercent));
            Assert.Equal(bytes, File.ReadAllBytes(Field("_candidatePath")!));

            // 64 zeros is well-formed hex of SHA-256 length that does not match the package's
            // hash.
            await CheckAndDownload(new string('0', 64));
            Assert.Equal(FunCraftUpdatePhase.Error, updater.Snapshot.Phase);
            Assert.Contains("SHA256", updater.Snapshot.Status);
            Assert.Null(Field("_candidatePath"));
            Assert.Empty(Directory.GetFiles(staged[^1]));
        }
        finally
        {
            server.Stop();
            // Every staging folder recorded by a download is removed, even after a failed
            // assertion.
            foreach (var folder in staged) Directory.Delete(folder, true);
        }
    }
}
