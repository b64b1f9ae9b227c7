using SelveRo.Models;
using SelveRo.Services;

namespace SelveRo.Tests;

public class PlayTests
{
    static readonly AppSettings Settings = new() { ServerHost = "127.0.0.1" };
    static readonly SavedLogin Login = new() { Label = "Main Char", Username = "alice" };

    // A stand-in executable that records the arguments it was started with.
    static string Script(string folder, string name)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\necho \"$@\" > \"$0.args\"\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
        return path;
    }

    static string StartedWith(string exe)
    {
        for (var i = 0; i < 100 && !File.Exists(exe + ".args"); i++) Thread.Sleep(50);
        return File.ReadAllText(exe + ".args").Trim();
    }

    static string Command() => AshitaBootService.BuildXiloaderCommand(Settings.ServerHost, Login.Username, "pw", Settings.Hairpin);

    [Fact]
    public void AshitaWritesTheBootProfileAndStartsTheLauncherWithIt()
    {
        var ashita = Directory.CreateTempSubdirectory().FullName;
        var cli = Script(ashita, "Ashita-cli.exe");
        var loader = Script(ashita, "xiloader.exe");
        var slug = DisplaySettings.Slug(Login);
        Directory.CreateDirectory(Path.Combine(ashita, "polplugins"));
        File.WriteAllText(Path.Combine(ashita, "polplugins", "pivot.dll"), "");

        LaunchService.Play("Ashita", ashita, null, loader, Command(), slug);

        var ini = SimpleIni.Load(Path.Combine(ashita, "config", "boot", "Legendary-main-char.ini"));
        Assert.Equal("--server 127.0.0.1 --user alice --pass pw", ini.Get("ashita.boot", "command"));
        Assert.Equal(loader, ini.Get("ashita.boot", "file"));
        Assert.Equal("1", ini.Get("ashita.polplugins", "pivot"));
        Assert.Equal(AshitaBootService.LauncherArguments(ashita, slug), StartedWith(cli));
    }

    [Fact]
    public void RennetiaWritesItsProfileAndStartsWithIt()
    {
        var rennetia = Directory.CreateTempSubdirectory().FullName;
        var exe = Script(rennetia, "Rennetia.exe");
        var loader = Script(rennetia, "xiloader.exe");

        LaunchService.Play("Rennetia", null, rennetia, loader, Command(), DisplaySettings.Slug(Login));

        var xml = File.ReadAllText(Path.Combine(rennetia, "settings.xml"));
        Assert.Contains("<profile name=\"Legendary-main-char\">", xml);
        Assert.Contains("<args>--server 127.0.0.1 --user alice --pass pw</args>", xml);
        Assert.Equal("-p Legendary-main-char --no-steam", StartedWith(exe));
    }

    [Fact]
    public void WithoutAClientFolderXiloaderStartsWithTheCommand()
    {
        var loader = Script(Directory.CreateTempSubdirectory().FullName, "xiloader.exe");

        LaunchService.Play("Ashita", null, null, loader, Command());

        Assert.Equal("--server 127.0.0.1 --user alice --pass pw", StartedWith(loader));
    }

    [Fact]
    public void XiloaderCommandQuotesSpacesAndAddsHairpin()
    {
        Assert.Equal("--server 127.0.0.1 --user alice --pass \"a \\\"b\\\"\" --hairpin",
            AshitaBootService.BuildXiloaderCommand(" 127.0.0.1 ", "alice", "a \"b\"", true));
    }

    [Fact]
    public void LoginWithoutItsOwnChoicesUsesTheDefaults()
    {
        var settings = new AppSettings
        {
            ScreenWidth = 2560, ScreenHeight = 1440, UiScalePercent = 150, WindowMode = "Windowed",
            GraphicsQuality = "Performance", GamepadMode = GamepadService.Off
        };

        var plan = DisplaySettings.Resolve(settings, Login);
        var own = DisplaySettings.Resolve(settings, new SavedLogin { Username = "bob", ScreenWidth = 1280, ScreenHeight = 720, WindowMode = "Fullscreen" });

        Assert.Equal(new DisplayPlan(2560, 1440, 150, "Windowed", "Performance", GamepadService.Off, "Legendary-main-char", "main-char"), plan);
        Assert.Equal((1280, 720, "Fullscreen", "Legendary-bob"), (own.Width, own.Height, own.WindowMode, own.RennetiaProfile));
    }

    [Fact]
    public void GraphicsWriteTheChosenModeAndUiScale()
    {
        var client = Directory.CreateTempSubdirectory().FullName;

        RennetiaBootService.WriteGraphics(client, 1920, 1080, 150, "Windowed", "Legendary-main-char");
        AshitaBootService.WriteGraphics(client, 1920, 1080, 150, "Borderless", "High", "main-char");

        var xml = File.ReadAllText(Path.Combine(client, "settings.xml"));
        Assert.Contains("<windowmode>Window</windowmode>", xml);
        Assert.Contains("<uiscale>1.5</uiscale>", xml);
        var ini = SimpleIni.Load(Path.Combine(client, "config", "boot", "Legendary-main-char.ini"));
        Assert.Equal(["3", "1280", "720"], new[] { "0034", "0037", "0038" }.Select(k => ini.Get("ffxi.registry", k)));
    }

    [Fact]
    public async Task UkTrialRefreshIsRefusedWhenTestModeIsOff()
    {
        var root = Directory.CreateTempSubdirectory().FullName;

        await Assert.ThrowsAsync<InvalidOperationException>(() => UkTrialRuntimeRefreshService.RefreshAsync(
            root, root, root, "Legendary", "https://127.0.0.1", "alice", "pw", "127.0.0.1", testModeEnabled: false));

        Assert.False(Directory.Exists(Path.Combine(root, "Rennetia")));
    }
}
