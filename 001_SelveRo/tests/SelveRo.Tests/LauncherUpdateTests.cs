using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveRo.Models;
using SelveRo.Services;

namespace SelveRo.Tests;

// The update service keys off files beside the running assembly (launcher.channel, local-data), so these run alone.
[CollectionDefinition("launcher folder", DisableParallelization = true)]
public class LauncherFolderCollection { }

[Collection("launcher folder")]
public class LauncherUpdateTests
{
    static readonly string AttemptPath = Path.Combine(AppContext.BaseDirectory, "local-data", "launcher-update-attempt.json");

    static string Feed(string version, string distribution, byte[] package, string? folder = null, string? sha = null)
    {
        folder = Directory.CreateDirectory(folder ?? Directory.CreateTempSubdirectory("feed-").FullName).FullName;
        File.WriteAllBytes(Path.Combine(folder, "SelveRo.zip"), package);
        File.WriteAllText(Path.Combine(folder, "manifest.json"), JsonSerializer.Serialize(new LauncherManifest
        {
            Version = version, Distribution = distribution, Size = package.Length,
            Sha256 = sha ?? Convert.ToHexString(SHA256.HashData(package)),
        }));
        return folder;
    }

    static byte[] Zip(params string[] entries)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
            foreach (var entry in entries)
                using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
                    writer.Write(entry);
        return memory.ToArray();
    }

    [Theory]
    [InlineData("99.0", "standard", true)]
    [InlineData(null, "standard", false)]
    [InlineData("99.0", "managed", false)]
    public async Task A_local_feed_offers_only_a_newer_release_of_this_distribution(string? version, string distribution, bool offered)
    {
        var feed = Feed(version ?? LauncherUpdateService.CurrentVersion().ToString(), distribution, Zip("SelveRo.exe"));

        var result = await new LauncherUpdateService().CheckAsync(feed, "selvero-feed");

        Assert.Equal(offered, result.UpdateAvailable);
        Assert.True(result.AutomaticUpdateAllowed);
    }

    [Fact]
    public async Task The_feed_is_read_over_http_from_the_portal()
    {
        using var portal = new PortalStandIn();
        Feed("99.0.1", "standard", Zip("SelveRo.exe"), Path.Combine(portal.Files, "launcher"));

        var result = await new LauncherUpdateService().CheckAsync(portal.Url + "/launcher/", "selvero-feed");

        Assert.True(result.UpdateAvailable);
        Assert.StartsWith("Launcher 99.0.1 is ready", result.Message);
    }

    [Fact]
    public async Task A_recorded_attempt_stops_a_second_automatic_try_of_that_release_only()
    {
        var tried = Feed("99.0", "standard", Zip("SelveRo.exe"));
        LauncherUpdateAttempt.Record(AppContext.BaseDirectory,
            JsonSerializer.Deserialize<LauncherManifest>(File.ReadAllText(Path.Combine(tried, "manifest.json")))!);
        try
        {
            var again = await new LauncherUpdateService().CheckAsync(tried, "selvero-feed");
            var next = await new LauncherUpdateService().CheckAsync(Feed("99.1", "standard", Zip("SelveRo.exe")), "selvero-feed");

            Assert.False(again.AutomaticUpdateAllowed);
            Assert.StartsWith("The last launcher update did not finish.", again.Message);
            Assert.True(next.AutomaticUpdateAllowed);
        }
        finally { File.Delete(AttemptPath); }
    }

    [Fact]
    public async Task A_package_whose_hash_differs_is_refused_before_anything_is_extracted()
    {
        var channel = Path.Combine(AppContext.BaseDirectory, LauncherUpdateService.ChannelFileName);
        File.WriteAllText(channel, "stable");
        try
        {
            var feed = Feed("99.0", "standard", Zip("SelveRo.exe"), sha: new string('0', 64));
            int WorkFolders() => Directory.GetDirectories(Path.GetTempPath(), "SelveRo-update-*").Length;
            var before = WorkFolders();

            var error = await Assert.ThrowsAsync<InvalidOperationException>(
                () => new LauncherUpdateService().ApplyAndRestartAsync(feed, "selvero-feed", null));

            Assert.Equal("Launcher package hash did not match the feed.", error.Message);
            Assert.Equal(before, WorkFolders());
            Assert.False(File.Exists(AttemptPath));
        }
        finally { File.Delete(channel); }
    }

    [Theory]
    [InlineData("readme.txt", true)]
    [InlineData("local-data/settings.json", false)]
    [InlineData("settings.json", false)]
    [InlineData("client-release.json", false)]
    public void A_standard_package_extracts_only_without_personal_or_managed_files(string extra, bool extracted)
    {
        var archive = Path.Combine(Directory.CreateTempSubdirectory().FullName, "SelveRo.zip");
        File.WriteAllBytes(archive, Zip("SelveRo.exe", extra));
        var destination = Directory.CreateTempSubdirectory().FullName;

        var error = Record.Exception(() => LauncherPackage.Extract(archive, destination));

        Assert.Equal(extracted, error is null);
        Assert.Equal(extracted, File.Exists(Path.Combine(destination, "SelveRo.exe")));
    }

    [Fact]
    public void The_updater_script_carries_the_embedded_path_policy()
    {
        var script = LauncherSwap.Script("new", "app", "update.log", 42);

        Assert.Contains("public static void CheckAncestry(string path)", script);
    }
}

public class ClientFreezeTests
{
    [Fact]
    public void Inspect_tells_needs_restore_then_current_once_the_pinned_dlls_are_put_back()
    {
        var vault = Directory.CreateTempSubdirectory("vault-").FullName;
        var game = Directory.CreateTempSubdirectory("ffxi-").FullName;
        var pins = new Dictionary<string, string>();
        foreach (var name in new[] { "FFXi.dll", "FFXiMain.dll", "FFXiResource.dll" })
        {
            File.WriteAllText(Path.Combine(vault, name), "september " + name);
            File.WriteAllText(Path.Combine(game, name), "september " + name);
            pins[name] = FrozenClientRestore.Hash(Path.Combine(vault, name));
        }
        File.WriteAllText(Path.Combine(game, "FFXiMain.dll"), "october");
        File.WriteAllText(Path.Combine(game, "patch.cfg"), "30260904_1");
        File.WriteAllText(Path.Combine(game, ".complete"), "ab");
        File.WriteAllText(Path.Combine(game, ClientRegion.IdentityFile), """{"Region":"US","Version":"30260904_1","ManifestSha256":"ab"}""");

        Assert.Equal(ClientFreeze.Kind.NeedsRestore, ClientFreeze.Inspect(game, vault, pins).Kind);
        var backup = new FrozenClientRestore(pins).Apply(vault, game);

        Assert.Equal(ClientFreeze.Kind.Current, ClientFreeze.Inspect(game, vault, pins).Kind);
        Assert.Equal("october", File.ReadAllText(Path.Combine(backup, "FFXiMain.dll.before")));
    }
}

public class FailureDiagnosticsTests
{
    [Fact]
    public void A_failure_is_recorded_without_its_secret_text()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var error = new InvalidOperationException("xiloader --user ayla --pass hunter2");

        FailureDiagnostics.Capture("launch-account", error, folder);
        var report = new StringBuilder();
        FailureDiagnostics.AppendTo(report, folder);

        Assert.DoesNotContain("hunter2", File.ReadAllText(Path.Combine(folder, "last-failure.json")));
        Assert.Contains("Last failed action: launch-account", report.ToString());
        Assert.Contains("Last error: InvalidOperationException", report.ToString());
        Assert.DoesNotContain("hunter2", SupportReport.Redact(error.ToString()));
    }
}
