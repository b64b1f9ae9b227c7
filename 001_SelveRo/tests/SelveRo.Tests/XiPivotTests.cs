using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SelveRo.Models;
using SelveRo.Services;

namespace SelveRo.Tests;

public class XiPivotTests
{
    const string R = "Rennetia";

    static string Temp() => Directory.CreateTempSubdirectory("xipivot-").FullName;

    static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    /// <summary>A client folder with XIPivot; Rennetia's settings file is XIPivot's own XML 1.1 with other settings.</summary>
    static string NewClient(string kind = R)
    {
        var client = Temp();
        foreach (var file in kind == R ? ["addons/XIPivot/XIPivot.lua", "addons/XIPivot/libs/_XIPivot.dll"] : new[] { "polplugins/pivot.dll" })
            Write(Path.Combine(client, file), "x");
        if (kind == R)
            Write(Path.Combine(client, "addons/XIPivot/data/settings.xml"), "<?xml version=\"1.1\" ?>\n<settings><global><cache>true</cache></global></settings>");
        return client;
    }

    static void Feed(string feed, params (string Path, string Text)[] files)
    {
        foreach (var file in files)
            Write(Path.Combine(feed, "files", file.Path), file.Text);
        File.WriteAllText(Path.Combine(feed, "manifest.json"), JsonSerializer.Serialize(new UpdateManifest
        {
            Version = "v1",
            Files = files.Select(f => new UpdateFile { Path = f.Path, Size = f.Text.Length, Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(f.Text))) }).ToList()
        }));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task Dat_update_writes_verified_files_into_the_legendary_overlay_and_refuses_a_corrupt_file(bool overHttp)
    {
        var pivot = XiPivotService.Find(R, NewClient())!;
        using var portal = overHttp ? new PortalStandIn() : null;
        var feed = portal?.Files ?? Temp();
        var source = portal?.Url ?? feed;
        Feed(feed, ("ROM/1/1.DAT", "names"));
        var updates = new UpdateService();
        var overlay = XiPivotService.PrepareLegendaryOverlay(R, pivot);
        Assert.Equal(1, (await updates.CheckAsync(source, overlay, true)).PendingFiles);

        await updates.ApplyAsync(source, overlay, true, null);

        Assert.Equal("names", File.ReadAllText(Path.Combine(overlay, "ROM/1/1.DAT")));
        Assert.Equal(0, (await updates.CheckAsync(source, overlay, true)).PendingFiles);

        Feed(feed, ("ROM/1/1.DAT", "names2"), ("ROM/1/2.DAT", "new"));
        File.WriteAllText(Path.Combine(feed, "files/ROM/1/2.DAT"), "bad");
        await Assert.ThrowsAsync<InvalidOperationException>(() => updates.ApplyAsync(source, overlay, true, null));

        Assert.Equal("names", File.ReadAllText(Path.Combine(overlay, "ROM/1/1.DAT")));
        Assert.False(File.Exists(Path.Combine(overlay, "ROM/1/2.DAT")));
        Assert.False(UpdateTransaction.Pending(overlay));
    }

    [Theory]
    [InlineData("Rennetia")]
    [InlineData("Ashita")]
    public void Overlay_choices_list_legendary_first_then_packs_and_folders_and_toggles_are_saved_for_XIPivot(string kind)
    {
        var pivot = XiPivotService.Find(kind, NewClient(kind))!;
        XiPivotService.PrepareLegendaryOverlay(kind, pivot);
        Write(Path.Combine(XiPivotService.DatsRoot(kind, pivot), "Custom/ROM/1/1.DAT"), "x");

        XiPivotService.SetOverlayEnabled(kind, pivot, "Custom", true, true);
        var rows = XiPivotService.ListOverlayChoices(kind, pivot, null, applyExternally: true);

        Assert.Equal(["legendary", "XIView", "FFXI-HD", "Custom"], rows.Select(r => r.Id));
        Assert.True(rows[0].Locked && rows[0].Enabled);
        Assert.True(rows[3].Enabled && rows[3].Present);
        Assert.False(rows[1].Enabled || rows[1].Present);

        XiPivotService.SetOverlayEnabled(kind, pivot, "Custom", false, true);
        Assert.False(XiPivotService.ListOverlayChoices(kind, pivot, null, true)[3].Enabled);
        var settings = kind == R ? File.ReadAllText(Path.Combine(pivot, "data/settings.xml")) : File.ReadAllText(Path.Combine(pivot, "config/pivot/pivot.ini"));
        Assert.Contains(kind == R ? "<overlays>legendary</overlays>" : "[overlays]\n0           = legendary", settings.ReplaceLineEndings("\n"));
        if (kind == R)
            Assert.StartsWith("<?xml version=\"1.1\" ?>", settings);
    }

    [Fact]
    public async Task A_pack_installs_from_its_downloaded_zip_and_is_enabled()
    {
        var pivot = XiPivotService.Find(R, NewClient())!;
        var zip = Path.Combine(Temp(), "xiview.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        using (var entry = new StreamWriter(archive.CreateEntry("XIView/ROM/1/2.DAT").Open()))
            entry.Write("menu");

        await OverlayPackService.InstallFromZipAsync(R, pivot, "XIView", zip, "XIView", null, CancellationToken.None);

        Assert.Equal("menu", File.ReadAllText(Path.Combine(XiPivotService.DatsRoot(R, pivot), "XIView/ROM/1/2.DAT")));
        var row = XiPivotService.ListOverlayChoices(R, pivot, null, true).Single(r => r.Id == "XIView");
        Assert.True(row.Present && row.Enabled);
    }

    [Theory]
    [InlineData("empty")]
    [InlineData("disabled")]
    [InlineData("interrupted")]
    public void Scan_finds_the_overlay_damage_Repair_mends_it_and_the_next_scan_is_clean(string damage)
    {
        var packaged = Path.Combine(AppContext.BaseDirectory, "packaged", "dats");
        Write(Path.Combine(packaged, "ROM/9/9.DAT"), "legendary");
        try
        {
            var client = NewClient();
            var pivot = XiPivotService.Find(R, client)!;
            var overlay = XiPivotService.PrepareLegendaryOverlay(R, pivot);
            Assert.Equal(1, XiPivotService.SeedLegendaryOverlay(R, pivot, ""));
            Assert.True(OverlayHealth.Scan(R, null, client, pivot).Ok);

            if (damage == "empty") Directory.Delete(overlay, true);
            if (damage == "disabled") XiPivotService.SetOverlayEnabled(R, pivot, "legendary", false, false);
            if (damage == "interrupted") Write(Path.Combine(overlay, ".legendary-update/journal.json"), "[]");
            // Cached until Invalidate, unless the overlay folder itself changed (as an update changes it).
            Assert.Equal(damage == "disabled", OverlayHealth.Scan(R, null, client, pivot).Ok);
            OverlayHealth.Invalidate();
            var report = OverlayHealth.Scan(R, null, client, pivot);

            Assert.False(report.Ok);
            Assert.True(report.CanRepair);
            Assert.Equal(damage == "interrupted", report.BlocksPlay);
            OverlayHealth.Repair(R, null, client, pivot);
            OverlayHealth.Invalidate();
            Assert.True(OverlayHealth.Scan(R, null, client, pivot).Ok);
        }
        finally
        {
            Directory.Delete(packaged, true);
        }
    }

    [Fact]
    public async Task Addons_list_XIPivot_installed_from_the_feed_and_a_packaged_addon_installed_to_load_on_play()
    {
        var client = Temp();
        var feed = Temp();
        Feed(feed, ("xipivot/rennetia/addons/XIPivot/XIPivot.lua", "lua"), ("xipivot/rennetia/addons/XIPivot/libs/_XIPivot.dll", "dll"));
        var addons = new AddonService();
        Assert.False(addons.List(R, client).Single(r => r.Id == "XIPivot").Installed);

        var pivot = await XiPivotService.InstallAsync(R, client, new UpdateService(), feed, null);

        Assert.Equal(Path.Combine(client, "addons", "XIPivot"), pivot);
        Assert.True(addons.List(R, client).Single(r => r.Id == "XIPivot").Installed);
        Assert.Contains("lua load XIPivot", File.ReadAllLines(Path.Combine(client, "scripts/init.txt")));
        Assert.True(Directory.Exists(Path.Combine(XiPivotService.OverlayDirectory(R, pivot), "ROM")));

        var packaged = Path.Combine(AppContext.BaseDirectory, "packaged", "rennetia", "packaged_demo");
        Write(Path.Combine(packaged, "packaged_demo.lua"), "-- demo");
        try
        {
            addons.Install(R, client, "packaged_demo");
            var row = addons.List(R, client).Single(r => r.Id == "packaged_demo");
            Assert.True(row.Installed && row.Autoload);
        }
        finally
        {
            Directory.Delete(packaged, true);
        }
    }

    [Fact]
    public async Task Expert_dat_is_placed_where_Rennetia_reads_it_once_then_reported_in_place()
    {
        var ffxi = Temp();
        var overlay = Temp();
        var target = Path.Combine(ffxi, EarlyDatService.ExpertDat);
        Write(target, "retail");
        await Assert.ThrowsAsync<InvalidOperationException>(() => EarlyDatService.EnsureInstalledAsync(R, ffxi, overlay, null));
        Write(Path.Combine(overlay, EarlyDatService.ExpertDat), "expert");

        Assert.NotEqual("", await EarlyDatService.EnsureInstalledAsync(R, ffxi, overlay, null));
        Assert.Equal("", await EarlyDatService.EnsureInstalledAsync(R, ffxi, overlay, null));

        Assert.Equal("expert", File.ReadAllText(target));
        Assert.Equal("retail", File.ReadAllText(target + ".legendary.orig"));
    }
}
