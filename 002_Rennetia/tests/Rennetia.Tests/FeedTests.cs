using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Launcher;
using Launcher.ViewModels;
using Xunit;

namespace Rennetia.Tests;

/// <summary>The portal stand-in (stubs/Portal, built with the tests) on a free loopback port, serving <see cref="Files"/>.</summary>
public sealed class PortalStandIn : IDisposable
{
    readonly Process process;

    public string Files { get; } = Directory.CreateTempSubdirectory("rennetia-feed-").FullName;

    public string Url { get; }

    public PortalStandIn()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        this.Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        // <repo>/002_Rennetia/tests/Rennetia.Tests/bin/<Configuration>/net10.0/ -> <repo>/stubs/Portal/bin/<Configuration>/net10.0/Portal.dll
        var bin = new DirectoryInfo(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
        var portal = Path.GetFullPath(Path.Combine(bin.FullName, "../../../../../../stubs/Portal/bin", bin.Parent.Name, "net10.0/Portal.dll"));
        this.process = Process.Start(new ProcessStartInfo("dotnet", [portal, "--urls", this.Url, "--files", this.Files]) { RedirectStandardOutput = true, RedirectStandardError = true });
        this.process.BeginOutputReadLine();
        this.process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (var tries = 0; ; tries++)
        {
            try
            {
                http.GetAsync(this.Url + "/api/status").Wait();
                return;
            }
            catch (AggregateException) when (!this.process.HasExited && tries < 300)
            {
                Thread.Sleep(100);
            }
        }
    }

    public void Dispose()
    {
        this.process.Kill(true);
        this.process.WaitForExit();
        Directory.Delete(this.Files, true);
    }
}

public sealed class FeedTests : IClassFixture<PortalStandIn>, IDisposable
{
    readonly PortalStandIn portal;
    readonly string root = Directory.CreateTempSubdirectory("rennetia-").FullName;
    readonly string live;

    public FeedTests(PortalStandIn portal)
    {
        this.portal = portal;
        this.live = Path.Combine(portal.Files, "4", "live");
        if (Directory.Exists(this.live))
            Directory.Delete(this.live, true);
        Core.Root = this.root;
        File.WriteAllText(Path.Combine(this.root, "settings.xml"), $"<settings><feed>{portal.Url}/4/</feed></settings>");
    }

    public void Dispose() => Directory.Delete(this.root, true);

    /// <summary>Puts the files into the live feed with a manifest.json of their hashes; hidden ones are marked Hidden.</summary>
    void Publish(string[] hidden, params string[] paths)
    {
        foreach (var path in paths)
            File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(this.live, path))).FullName, Path.GetFileName(path)), "content of " + path);
        var files = paths.Select(path => new { Path = path, Sha256 = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("content of " + path))), Size = 11 + path.Length, Hidden = hidden.Contains(path) });
        File.WriteAllText(Path.Combine(this.live, "manifest.json"), JsonSerializer.Serialize(new { Version = "4.1", Files = files }));
    }

    string Local(string path) => Path.Combine(this.root, path);

    [Fact]
    public async Task A_first_start_fetches_the_core_files_but_not_addons_or_Rennetia_exe()
    {
        this.Publish([], "Hook.dll", "plugins/Timers.dll", "Rennetia.exe", "addons/GearSwap/GearSwap.lua");

        var model = new CoreViewModel();
        await model.Loading;

        Assert.Null(model.Status);
        Assert.Equal("content of Hook.dll", File.ReadAllText(this.Local("Hook.dll")));
        Assert.True(File.Exists(this.Local("plugins/Timers.dll")));
        Assert.False(File.Exists(this.Local("Rennetia.exe")));
        Assert.False(Directory.Exists(this.Local("addons")));
        Assert.Equal(["GearSwap"], model.Addons.Select(a => a.Model.Name));
    }

    [Fact]
    public async Task A_file_whose_hash_differs_is_refused_and_the_old_one_kept()
    {
        this.Publish([], "Hook.dll");
        File.WriteAllText(Path.Combine(this.live, "Hook.dll"), "tampered");
        File.WriteAllText(this.Local("Hook.dll"), "old");

        await Assert.ThrowsAsync<InvalidDataException>(() => new Core().Update());

        Assert.Equal("old", File.ReadAllText(this.Local("Hook.dll")));
    }

    [Fact]
    public async Task Installing_an_addon_fetches_its_files_and_enables_it()
    {
        this.Publish([], "addons/GearSwap/GearSwap.lua", "addons/GearSwap/libs/sets.lua", "addons/Timers/Timers.lua");
        var model = new CoreViewModel();
        await model.Loading;
        var addon = model.Addons.Single(a => a.Model.Name == "GearSwap");

        addon.InstallCommand.Execute(model.Core);
        await addon.Task.Completion;

        Assert.Equal("Done", addon.Task.Status);
        Assert.Equal("content of addons/GearSwap/libs/sets.lua", File.ReadAllText(this.Local("addons/GearSwap/libs/sets.lua")));
        Assert.False(Directory.Exists(this.Local("addons/Timers")));
        Assert.Equal(["lua load GearSwap"], File.ReadAllLines(this.Local("scripts/init.txt")));
    }

    [Fact]
    public async Task Hidden_plugins_show_only_after_ShowHiddenPlugins_and_enabling_one_writes_its_load_line()
    {
        this.Publish(["plugins/Secret.dll"], "plugins/Timers.dll", "plugins/Secret.dll");
        var model = new CoreViewModel();
        await model.Loading;

        Assert.Equal(["Timers"], model.Plugins.Select(p => p.Model.Name));
        model.ShowHiddenPlugins();
        Assert.Equal(["Timers", "Secret"], model.Plugins.Select(p => p.Model.Name));

        model.Plugins[1].IsEnabled = true;

        Assert.Equal(["load Secret"], File.ReadAllLines(this.Local("scripts/init.txt")));
        Assert.True(model.Plugins[1].IsEnabled);
    }
}
