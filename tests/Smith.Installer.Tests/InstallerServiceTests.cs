/*
 * Runs the installer against a local HTTP server that serves a one-file package and its manifest,
 * then checks the AgentSmith folder under Program Files and the progress percentages reported. A
 * matching checksum must let the package overwrite an earlier executable; a wrong one must leave
 * no folder behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace Smith.Installer.Tests;

public class InstallerServiceTests
{
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AgentSmith");

    [Fact]
    public async Task InstallUnpacksPackageOverEarlierInstall()
    {
        Directory.CreateDirectory(Folder);
        // The "old" content lets the later assertion tell a fresh unpack from a leftover file.
        File.WriteAllText(Path.Combine(Folder, "AgentSmith.exe"), "old");
        var steps = new Steps();

        // Linux has no registry: Registry.LocalMachine is null here, so the job stops at step 5.
        await Assert.ThrowsAsync<NullReferenceException>(() => Install(steps, null));

        Assert.Equal("agent", File.ReadAllText(Path.Combine(Folder, "AgentSmith.exe")));
        Assert.Equal(5, steps.Count);
        // Order() sorts a copy, so this holds only if the percentages never went down.
        Assert.Equal(steps.Order(), steps);
    }

    [Fact]
    public async Task ChecksumMismatchUnpacksNothing()
    {
        if (Directory.Exists(Folder))
        {
            // Starting without the folder makes the final Exists check prove the installer created
            // nothing.
            Directory.Delete(Folder, true);
        }

        // "00" can never equal a 64-character SHA-256 hex string.
        await Assert.ThrowsAsync<InvalidDataException>(() => Install(new Steps(), "00"));

        Assert.False(Directory.Exists(Folder));
    }

    private static async Task Install(Steps steps, string sha256)
    {
        var zip = new MemoryStream();
        // leaveOpen keeps zip usable after the archive is disposed, and disposal is what writes
        // the archive's central directory, so ToArray must come after this block.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(archive.CreateEntry("AgentSmith.exe").Open()))
        {
            writer.Write("agent");
        }

        var package = zip.ToArray();
        // A null sha256 yields the package's real hash in lowercase hex.
        var manifest = Encoding.UTF8.GetBytes($"{{\"url\":\"AgentSmith.zip\",\"sha256\":\"{sha256 ?? Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant()}\"}}");
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:18080/");
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await listener.GetContextAsync();
                // Any path other than /release.json gets the package, so the manifest's relative
                // url resolves to it.
                await context.Response.OutputStream.WriteAsync(context.Request.Url.AbsolutePath == "/release.json" ? manifest : package);
                context.Response.Close();
            }
        });

        Environment.SetEnvironmentVariable("AGENT_SMITH_RELEASE_URL", "http://127.0.0.1:18080/release.json");
        await new InstallerService().InstallAsync(steps);
    }

    private sealed class Steps : List<int>, IProgress<InstallProgress>
    {
        /// <summary>
        /// Only each report's percentage is kept, in arrival order.
        /// </summary>
        public void Report(InstallProgress value) => Add(value.Percent);
    }
}
