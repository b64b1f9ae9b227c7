using System.IO;

namespace SelveRo.Services;

/// <summary>Isolation checks and registry scope repair for a separate Ashita runtime.</summary>
public static class ManagedAshita
{
    public static void RepairRegistryRoot(string runtime)
    {
        const string legacyRootSection = "[(PlayOnline|PlayOnlineUS|PlayOnlineEU)$]";
        const string scopedRootSection =
            "[SOFTWARE\\\\(Wow6432Node\\\\)?(PlayOnline|PlayOnlineUS|PlayOnlineEU)$]";
        var registryPath = Path.Combine(runtime, "config", "sandbox",
            "sandbox.registry.ini");
        ManagedClient.CheckAncestry(registryPath);
        var text = File.ReadAllText(registryPath);
        if (!text.Contains(legacyRootSection, StringComparison.OrdinalIgnoreCase))
            return;
        var backupPath = registryPath + ".before-root-scope.bak";
        ManagedClient.CheckAncestry(backupPath);
        if (File.Exists(backupPath)
            && File.ReadAllText(backupPath) != text)
            backupPath += "." + Guid.NewGuid().ToString("N");
        ManagedClient.CheckAncestry(backupPath);
        if (!File.Exists(backupPath)) File.Copy(registryPath, backupPath);
        File.WriteAllText(registryPath, text.Replace(legacyRootSection,
            scopedRootSection, StringComparison.OrdinalIgnoreCase));
    }

    public static void ValidateIsolationFiles(string runtime)
    {
        foreach (var relative in new[] { "polplugins/sandbox.dll",
            "config/sandbox/sandbox.registry.ini", "config/sandbox/sandbox.ini" })
        {
            var path = Path.Combine(runtime, relative);
            ManagedClient.CheckAncestry(path);
            if (!File.Exists(path) || new FileInfo(path).Length == 0)
                throw new IOException("The separate Ashita runtime is incomplete (" +
                    relative + "). Repair the Legendary setup package before playing.");
        }
        var normalizedRegistry = File.ReadAllText(Path.Combine(runtime, "config",
            "sandbox", "sandbox.registry.ini"));
        if (normalizedRegistry.Contains("[(PlayOnline|PlayOnlineUS|PlayOnlineEU)$]",
            StringComparison.OrdinalIgnoreCase))
            throw new IOException("This separate Ashita copy needs its isolation " +
                "repair before playing. Run Set up / Repair Legendary to protect " +
                "your retail PlayOnline installation.");
    }
}
