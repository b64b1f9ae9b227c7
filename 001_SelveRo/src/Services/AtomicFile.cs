namespace SelveRo.Services;

/// <summary>Writes beside the target, then replaces it, so a crash never leaves half a file.</summary>
public static class AtomicFile
{
    public static void WriteText(string path, string text) =>
        Replace(path, temp => File.WriteAllText(temp, text));

    public static void Copy(string sourcePath, string destinationPath) =>
        Replace(destinationPath, temp => File.Copy(sourcePath, temp, true));

    private static void Replace(string path, Action<string> write)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string temp = full + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            write(temp);
            File.Move(temp, full, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
