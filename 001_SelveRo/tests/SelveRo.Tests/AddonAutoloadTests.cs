using SelveRo.Services;

namespace SelveRo.Tests;

public class AddonAutoloadTests
{
    [Theory]
    [InlineData("Rennetia", "init.txt", "lua load timers")]
    [InlineData("Ashita", "default.txt", "/addon load timers")]
    public void AutoloadAddsAndRemovesTheLoadLineOnly(string client, string file, string loadLine)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var script = Path.Combine(root, "scripts", file);
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, "bind f9 input /ja\nlua load other\n");
        var addons = new AddonService();

        addons.SetAutoload(client, root, "timers", "addon", true);
        var lines = File.ReadAllLines(script);
        Assert.Contains(loadLine, lines);
        Assert.Equal(["bind f9 input /ja", "lua load other"], lines.Take(2));

        addons.SetAutoload(client, root, "timers", "addon", false);
        lines = File.ReadAllLines(script);
        Assert.DoesNotContain(loadLine, lines);
        Assert.Equal(["bind f9 input /ja", "lua load other"], lines.Take(2));
    }
}
