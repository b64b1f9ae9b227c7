using SelveRo.Services;

namespace SelveRo.Tests;

public class PathSafetyTests
{
    [Theory]
    [InlineData("../outside.dat")]
    [InlineData("ROM/CON.dat")]
    [InlineData("C:/Windows/x.dat")]
    public void SafePathRefusesEscapesAndReservedNames(string relative)
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.Throws<IOException>(() => ManagedClient.SafePath(root, relative));
    }

    [Fact]
    public void SafePathKeepsAnInsidePath()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        Assert.Equal(Path.Combine(root, "ROM", "0", "0.DAT"), ManagedClient.SafePath(root, "ROM/0/0.DAT"));
    }

    [Fact]
    public void CheckAncestryRefusesALinkedAncestor()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var real = Directory.CreateDirectory(Path.Combine(root, "real")).FullName;
        var link = Path.Combine(root, "link");
        Directory.CreateSymbolicLink(link, real);

        WindowsPathSafety.CheckAncestry(Path.Combine(real, "file.dat"));
        Assert.Throws<IOException>(() => WindowsPathSafety.CheckAncestry(Path.Combine(link, "file.dat")));
        Assert.Throws<IOException>(() => WindowsPathSafety.EnumerateFiles(root).ToList());
    }

    [Fact]
    public void AtomicFileReplacesContentAndLeavesNoTemporaryFile()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var target = Path.Combine(root, "settings.json");
        File.WriteAllText(target, "old");
        var source = Path.Combine(root, "source.txt");
        File.WriteAllText(source, "copied");

        AtomicFile.WriteText(target, "new");
        Assert.Equal("new", File.ReadAllText(target));
        AtomicFile.Copy(source, target);
        Assert.Equal("copied", File.ReadAllText(target));
        Assert.Equal(2, Directory.GetFiles(root).Length);
    }
}
