/*
 * Seeds a trial runtime folder from an existing installation. It checks that the source has an
 * executable RennetiaBootService.FindExe can locate and a Hook.dll, writes a marker file once, and
 * copies each top-level .exe and .dll the destination lacks.
 */
using System.IO;

namespace SelveRo.Services;

internal static class UkTrialRuntimeBootstrap
{
    internal static async Task EnsureBaseAsync(string source, string destination, CancellationToken token)
    {
        ManagedClient.CheckAncestry(destination);
        // Both the executable lookup and Hook.dll must succeed before anything is created.
        if (RennetiaBootService.FindExe(source) is null || !File.Exists(Path.Combine(source, "Hook.dll")))
            throw new IOException("Choose a working Rennetia installation before starting the UK trial.");
        Directory.CreateDirectory(destination);
        var marker = Path.Combine(destination, "uk-visual-trial.ready");
        ManagedClient.CheckAncestry(marker);
        if (!File.Exists(marker))
            await File.WriteAllTextAsync(marker, "Sunward UK visual trial Rennetia runtime v1", token);
        foreach (var source2 in Directory.EnumerateFiles(source))
        {
            var extension = Path.GetExtension(source2);
            if (!extension.Equals(".exe", StringComparison.OrdinalIgnoreCase) &&
                !extension.Equals(".dll", StringComparison.OrdinalIgnoreCase))
                continue;
            var target = Path.Combine(destination, Path.GetFileName(source2));
            ManagedClient.CheckAncestry(source2);
            ManagedClient.CheckAncestry(target);
            // Existing targets are never overwritten, so a rerun only fills in missing files.
            if (File.Exists(target)) continue;
            // The copy goes to a unique temporary name and is moved into place afterwards, so the
            // target never holds a partial copy.
            var staging = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                await using (var input = File.OpenRead(source2))
                await using (var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    await input.CopyToAsync(output, token);
                }
                File.Move(staging, target);
            }
            finally
            {
                if (File.Exists(staging)) File.Delete(staging);
            }
        }
    }
}
