using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Launcher;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // Core.Root is one folder for the whole program

namespace Rennetia.Tests;

public sealed class ProfileTests : IDisposable
{
    // settings.xml as SelveRo's RennetiaBootService.WriteLegendaryProfile and WriteGraphics leave it, plus elements Rennetia does not know.
    const string SelveRoSettings = """
        <?xml version="1.0" encoding="utf-8"?>
        <settings>
          <profile name="Legendary">
            <consolekey>Insert</consolekey><allowwinkey>true</allowwinkey>
            <args>--user bob --pass pw2</args><executable>C:\Legendary\pol.exe</executable>
          </profile>
          <profile name="Legendary-Ann">
            <consolekey>Insert</consolekey><allowwinkey>true</allowwinkey><region>US</region>
            <args>--user ann --pass pw --lang US</args><executable>C:\Legendary\xiloader.exe</executable>
            <width>1920</width><height>1080</height><windowmode>BorderlessWindow</windowmode><uiscale>1.5</uiscale>
            <macros>keep</macros>
          </profile>
          <autoload>keep</autoload>
        </settings>
        """;

    readonly string root = Directory.CreateTempSubdirectory("rennetia-").FullName;

    public ProfileTests()
    {
        Core.Root = this.root;
    }

    public void Dispose() => Directory.Delete(this.root, true);

    string Settings => Path.Combine(this.root, "settings.xml");

    [Fact]
    public void Dash_p_picks_the_profile_SelveRo_wrote_whatever_the_case()
    {
        File.WriteAllText(this.Settings, SelveRoSettings);
        var core = new Core();

        var profile = core.FindProfile(["-p", "legendary-ann", "--region", "US", "--no-steam", "--hide"]);

        Assert.Equal(["Legendary-Ann", @"C:\Legendary\xiloader.exe", "--user ann --pass pw --lang US", "US", "Insert", "true", "1920", "1080", "BorderlessWindow", "1.5"],
            new[] { profile.Name, profile.Executable, profile.Args, profile.Region, profile.ConsoleKey, profile.AllowWinKey, profile.Width, profile.Height, profile.WindowMode, profile.UiScale });
        Assert.Null(core.FindProfile([]));
        Assert.Throws<InvalidOperationException>(() => core.FindProfile(["-p", "Nobody"]));
    }

    [Fact]
    public void Saving_a_profile_keeps_the_other_profiles_and_unknown_elements()
    {
        File.WriteAllText(this.Settings, SelveRoSettings);
        var profile = new Core().LoadProfiles()[1];

        profile.Name = "Ann";
        profile.WindowMode = "Window";
        profile.Save();

        var settings = XDocument.Load(this.Settings).Root;
        var saved = settings.Elements("profile").Last();
        Assert.Equal(["Legendary", "Ann"], settings.Elements("profile").Select(p => (string)p.Attribute("name")));
        Assert.Equal(["Window", "1920", "keep"], new[] { (string)saved.Element("windowmode"), (string)saved.Element("width"), (string)saved.Element("macros") });
        Assert.Equal("--user bob --pass pw2", (string)settings.Element("profile").Element("args"));
        Assert.Equal("keep", (string)settings.Element("autoload"));
    }

    [Fact]
    public void Launching_starts_the_executable_with_its_arguments_in_its_folder()
    {
        var game = Directory.CreateDirectory(Path.Combine(this.root, "game")).FullName;
        var loader = Path.Combine(game, "loader.sh");
        File.WriteAllText(loader, "#!/bin/sh\necho \"$PWD|$*\" > started.txt\n");
        File.SetUnixFileMode(loader, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        File.WriteAllText(this.Settings, $"<settings><profile name=\"Ann\"><executable>{loader}</executable><args>--user ann --lang US</args></profile></settings>");
        var core = new Core();

        using var process = core.Launch(core.FindProfile(["-p", "Ann"]));

        process.WaitForExit();
        Assert.Equal(game + "|--user ann --lang US", File.ReadAllText(Path.Combine(game, "started.txt")).Trim());
    }

    [Fact]
    public void Addons_are_enabled_and_disabled_by_their_lua_load_lines_in_init_txt()
    {
        var init = Path.Combine(Directory.CreateDirectory(Path.Combine(this.root, "scripts")).FullName, "init.txt");
        File.WriteAllText(init, "bind f1 input /ma Cure\nlua load GearSwap\nload PacketFlow\n-- lua load Old\n");

        Profile.EnableAddon("Timers");
        Profile.EnableAddon("Timers");
        Profile.DisableAddon("GearSwap");

        Assert.Equal(["Timers"], Profile.EnabledAddons);
        Assert.Equal(["bind f1 input /ma Cure", "load PacketFlow", "-- lua load Old", "lua load Timers"], File.ReadAllLines(init));
    }
}
