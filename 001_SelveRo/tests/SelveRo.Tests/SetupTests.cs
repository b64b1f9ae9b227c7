using System.Security.Cryptography;
using System.Text.Json;
using SelveRo.Services;

namespace SelveRo.Tests;

public sealed class SetupTests : IDisposable
{
    readonly string _work = Directory.CreateTempSubdirectory("setup-").FullName;

    public void Dispose() => Directory.Delete(_work, recursive: true);

    static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    string Write(string relative, byte[] bytes)
    {
        var path = Path.Combine(_work, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Local_baseline_copy_is_verified_reused_and_refused_when_a_hash_differs()
    {
        byte[] dll = [1, 2, 3], dat = [4, 5, 6, 7];
        var files = new List<ClientFile>
        {
            new(Write("retail/FFXi.dll", dll), "FFXi.dll", Sha(dll), dll.Length),
            new(Write("retail/ROM/1/1.DAT", dat), "ROM/1/1.DAT", Sha(dat), dat.Length),
        };
        var manifest = Write("local-baseline.json", JsonSerializer.SerializeToUtf8Bytes(files));
        var root = Path.Combine(_work, "clients");

        var copy = ManagedClient.Prepare(manifest, root);
        Assert.Equal(dat, File.ReadAllBytes(Path.Combine(copy, "ROM", "1", "1.DAT")));
        Assert.Equal(Path.GetFileName(copy), File.ReadAllText(Path.Combine(root, "current.txt")));
        Assert.Equal(copy, ManagedClient.Prepare(manifest, root));

        Write("retail/FFXi.dll", [9, 9, 9]);
        var refused = Assert.ThrowsAny<Exception>(() => ManagedClient.Prepare(manifest, root));
        Assert.Contains("Baseline file failed verification: FFXi.dll", refused.Message);
        Assert.Equal([copy], Directory.GetDirectories(root));
    }

    [Fact]
    public async Task Release_is_downloaded_from_the_portal_verified_and_a_partial_object_resumed()
    {
        using var portal = new PortalStandIn();
        byte[] dll = RandomNumberGenerator.GetBytes(3000), dat = RandomNumberGenerator.GetBytes(200_000);
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(portal.Files, "release", "objects")).FullName,
            Sha(dll).ToLowerInvariant()), dll);
        // The served object's first half is wrong: only a resumed download (Range) can pass verification.
        File.WriteAllBytes(Path.Combine(portal.Files, "release", "objects", Sha(dat).ToLowerInvariant()),
            [.. new byte[100_000], .. dat[100_000..]]);
        Write("downloads/" + Sha(dat).ToLowerInvariant() + ".part", dat[..100_000]);
        var release = JsonSerializer.SerializeToUtf8Bytes(new ClientRelease
        {
            Schema = 1, Region = "US", Version = "30260904_1",
            Files = [new() { Path = "FFXi.dll", Sha256 = Sha(dll), Size = dll.Length },
                     new() { Path = "ROM/1/1.DAT", Sha256 = Sha(dat), Size = dat.Length }],
        });
        File.WriteAllBytes(Path.Combine(portal.Files, "release", "release.json"), release);
        var descriptor = Write("client-release.json", JsonSerializer.SerializeToUtf8Bytes(
            new ClientReleaseSource { ManifestUrl = portal.Url + "/release/release.json", ManifestSha256 = Sha(release) }));

        var game = await ClientDownload.PrepareAsync(descriptor, Path.Combine(_work, "downloads"), Path.Combine(_work, "clients"));

        Assert.Equal(dll, File.ReadAllBytes(Path.Combine(game, "FFXi.dll")));
        Assert.Equal(dat, File.ReadAllBytes(Path.Combine(game, "ROM", "1", "1.DAT")));
        Assert.False(File.Exists(Path.Combine(_work, "downloads", Sha(dat).ToLowerInvariant() + ".part")));
    }

    [Fact]
    public async Task Setup_of_an_existing_Rennetia_adds_only_what_is_missing_and_returns_the_client_and_XIPivot()
    {
        byte[] xiloader = [.. new byte[1024], .. System.Text.Encoding.Unicode.GetBytes("FileVersion\0" + "2.1.2")];
        var client = Path.GetDirectoryName(Write("rennetia/Rennetia.exe", "mine"u8.ToArray()))!;
        Write("rennetia/xiloader.exe", xiloader);
        Write("rennetia/addons/GearSwap/data/mine.lua", "mine"u8.ToArray());
        byte[] lua = "-- XIPivot"u8.ToArray(), dll = [1, 2];
        Write("feed/files/xipivot/rennetia/addons/XIPivot/XIPivot.lua", lua);
        Write("feed/files/xipivot/rennetia/addons/XIPivot/libs/_XIPivot.dll", dll);
        Write("feed/manifest.json", JsonSerializer.SerializeToUtf8Bytes(new SelveRo.Models.UpdateManifest
        {
            Version = "1",
            Files = [new() { Path = "xipivot/rennetia/addons/XIPivot/XIPivot.lua", Size = lua.Length, Sha256 = Sha(lua) },
                     new() { Path = "xipivot/rennetia/addons/XIPivot/libs/_XIPivot.dll", Size = dll.Length, Sha256 = Sha(dll) }],
        }));

        var result = await new ClientSetupService().RunAsync("Rennetia", client, new UpdateService(), Path.Combine(_work, "feed"), null);

        Assert.Equal(client, result.ClientPath);
        Assert.Equal(Path.Combine(client, "addons", "XIPivot"), result.PivotPath);
        Assert.Equal(xiloader, File.ReadAllBytes(Path.Combine(client, "pol.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(client, "Rennetia.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(client, "addons", "GearSwap", "data", "mine.lua")));
        Assert.True(Directory.Exists(XiPivotService.OverlayDirectory("Rennetia", result.PivotPath)));
    }

    [Fact]
    public void Preflight_adds_up_each_volume_and_refuses_one_without_room()
    {
        const long gb = 1L << 30;
        StoragePreflight.Ensure([(_work, gb)], _ => 2 * gb);

        var ex = Assert.Throws<IOException>(() =>
            StoragePreflight.Ensure([(_work, gb), (Path.Combine(_work, "cache"), gb)], _ => 2 * gb));
        Assert.Contains("Not enough space", ex.Message);
    }

    [Fact]
    public void ExpertStars_core_check_refuses_anything_but_the_Ashita_v4_core()
    {
        Write("v3/injector.exe", [0]);
        Write("v3/Ashita.dll", [0]);
        Write("cli-only/Ashita-cli.exe", [0]);
        Write("v4/Ashita-cli.exe", [0]);
        Write("v4/Ashita.dll", [0]);

        foreach (var folder in new[] { "v3", "cli-only", "empty" })
            Assert.Throws<InvalidOperationException>(() => ExpertStarsCompatibility.ValidateCore(Path.Combine(_work, folder)));
        ExpertStarsCompatibility.ValidateCore(Path.Combine(_work, "v4"));
    }

    [Fact]
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")] // Rennetia.exe is a shell script here
    public async Task Fresh_Rennetia_first_run_is_awaited_and_a_timeout_names_the_manual_step()
    {
        var exe = Write("rennetia/Rennetia.exe", "#!/bin/sh\ntouch settings.xml\n"u8.ToArray());
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var client = Path.GetDirectoryName(exe)!;

        await ClientSetupService.FirstRunRennetiaAsync(client, TimeSpan.FromSeconds(30), null, default);
        Assert.True(PathFinder.LooksLikeReadyRennetia(client));

        File.WriteAllText(exe, "#!/bin/sh\nsleep 2\n");
        var ex = await Assert.ThrowsAsync<TimeoutException>(() =>
            ClientSetupService.FirstRunRennetiaAsync(client, TimeSpan.FromMilliseconds(200), null, default));
        Assert.Contains("Open Rennetia.exe once yourself", ex.Message);
    }
}
