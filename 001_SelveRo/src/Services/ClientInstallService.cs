/*
 * Puts a client bootstrap into a per-kind folder under the launcher's local-data/runtime
 * directory: Rennetia is a single downloaded executable, and any other kind is treated as Ashita
 * and built from a downloaded source snapshot. Both then go through EnsureXiloaderAsync, which
 * returns the boot executable path: a managed Ashita or Rennetia runtime is validated and used as
 * is, otherwise an xiloader whose version resource reads 2.1 is reused or downloaded. Every
 * download shares one HttpClient with a ten-minute timeout and a fixed User-Agent, and a download
 * under 1,024 bytes is rejected.
 */
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Windows;

namespace SelveRo.Services;

/// <summary>Installs official Rennetia or Ashita client bootstraps.</summary>
public static class ClientInstallService
{
    public const string AshitaZipUrl =
        "https://github.com/AshitaXI/Ashita-v4beta/archive/a8074265f9be39474d9a5a65c4994a3170b830cb.zip";

    public const string RennetiaUrl = "https://files.rennetia.net/4/live/Rennetia.exe";
    public const string XiloaderVersion = "2.1.2";

    public const string XiloaderUrl =
        "https://github.com/LandSandBoat/xiloader/releases/download/v2.1.2/xiloader.exe";

    /// <summary>
    /// The static constructor adds the User-Agent header to this client before first use.
    /// </summary>
    private static readonly HttpClient Http = new()
    {
        Timeout = TimeSpan.FromMinutes(10),
    };

    static ClientInstallService() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("SelveRo");

    public static string DefaultRoot() =>
        Path.Combine(AppContext.BaseDirectory, "local-data", "runtime");

    /// <summary>
    /// The comparison is case-insensitive; any value other than Rennetia, including a misspelling,
    /// maps to the Ashita folder.
    /// </summary>
    public static string DefaultClientFolder(string clientKind) =>
        Path.Combine(DefaultRoot(), string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase) ? "Rennetia" : "Ashita");

    /// <returns>Installed client folder path.</returns>
    public static async Task<string> InstallAsync(
        string clientKind,
        IProgress<string>? progress,
        CancellationToken ct = default
    )
    {
        // Checked before anything is downloaded, and again in InstallAshitaAsync just before files
        // are copied over.
        if (ExpertStarsCompatibility.GameRunning())
        {
            throw new InvalidOperationException("Close all game windows before updating the client.");
        }

        var dest = DefaultClientFolder(clientKind);
        Directory.CreateDirectory(dest);

        if (string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase))
        {
            progress?.Report("Downloading official Rennetia.exe…");
            await DownloadAsync(RennetiaUrl, Path.Combine(dest, "Rennetia.exe"), ct);
        }
        else
        {
            await InstallAshitaAsync(dest, progress, ct);
        }

        // Runs for both kinds, so a Rennetia install also gets a compatible xiloader when none is
        // present.
        await EnsureXiloaderAsync(dest, progress, ct);

        var launcherOk = string.Equals(clientKind, "Rennetia", StringComparison.OrdinalIgnoreCase)
            ? PathFinder.LooksLikeRennetia(dest)
            : PathFinder.LooksLikeAshita(dest);
        if (!launcherOk)
        {
            throw new InvalidOperationException(
                $"The {clientKind} install finished but the folder does not look valid: {dest}");
        }

        progress?.Report($"{clientKind} installed to {dest}");
        return dest;
    }

    private static async Task InstallAshitaAsync(
        string dest,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        progress?.Report("Downloading official Ashita v4 (GitHub snapshot)…");
        // Fixed temp names: the extract folder from a previous run is deleted first because
        // ZipFile.ExtractToDirectory throws when a file it would write already exists.
        var zip = Path.Combine(Path.GetTempPath(), "legendary-ashita.zip");
        var extract = Path.Combine(Path.GetTempPath(), "legendary-ashita-extract");

        await DownloadAsync(AshitaZipUrl, zip, ct);
        progress?.Report("Extracting Ashita…");
        if (Directory.Exists(extract))
        {
            Directory.Delete(extract, recursive: true);
        }

        ZipFile.ExtractToDirectory(zip, extract);
        // The first directory under the extract is taken as the snapshot root; loose files at the
        // top level are ignored.
        var inner = Directory.EnumerateDirectories(extract).FirstOrDefault();
        if (inner is null)
        {
            throw new InvalidOperationException("Ashita zip did not contain a folder.");
        }

        ExpertStarsCompatibility.ValidateCore(inner);
        if (ExpertStarsCompatibility.GameRunning())
        {
            throw new InvalidOperationException("Close all game windows before updating the client.");
        }

        CopyDirectory(inner, dest);

        // When the copied tree holds its Ashita root in a subfolder, that subfolder is copied
        // again onto dest so its files also sit at the top level.
        var ashitaInside = PathFinder.ResolveAshitaRoot(dest);
        if (ashitaInside is not null
            && !string.Equals(
                Path.GetFullPath(ashitaInside),
                Path.GetFullPath(dest),
                StringComparison.OrdinalIgnoreCase))
        {
            CopyDirectory(ashitaInside, dest);
        }

        // Temp files are removed only after a successful copy; an earlier exception leaves them
        // for the next run to replace.
        TryDelete(zip);
        TryDeleteDir(extract);
    }

    /// <summary>
    /// Priority is a managed Ashita request, then managed Rennetia (flag or either marker file),
    /// then plain xiloader. Requesting both managed kinds throws IOException before any file is
    /// checked.
    /// </summary>
    public static async Task<string> EnsureXiloaderAsync(
        string dest,
        IProgress<string>? progress,
        CancellationToken ct = default,
        bool requireManagedRennetia = false,
        bool requireManagedAshita = false)
    {
        if (requireManagedAshita)
        {
            if (requireManagedRennetia)
                throw new IOException("Only one managed runtime may be selected.");
            ManagedAshita.ValidateIsolationFiles(dest);
            var bootloader = Path.Combine(dest, "ffxi-bootmod", "pol.exe");
            if (!IsServerCompatible(bootloader))
                throw new IOException(
                    "The separate Ashita runtime is missing its compatible loader. Repair the Legendary setup package.");
            return bootloader;
        }

        var managedRennetiaMarkers =
            requireManagedRennetia
            || File.Exists(Path.Combine(dest, "LegendaryRennetiaHost.exe"))
            || File.Exists(Path.Combine(dest, "LegendarySandbox.dll"));
        if (managedRennetiaMarkers)
        {
            ManagedRennetia.Validate(dest);
            return Path.Combine(dest, "pol.exe");
        }

        // An existing compatible xiloader is reused; otherwise a fresh one is downloaded.
        var xiloader = Path.Combine(dest, "xiloader.exe");
        return IsServerCompatible(xiloader)
            ? BootLoaderPath(dest, xiloader)
            : await InstallXiloaderAsync(dest, progress, ct);
    }

    /// <summary>
    /// Accepts files of 1,024 to 8,000,000 bytes whose UTF-16 "FileVersion" key is followed, within
    /// 80 bytes of the key's start, by UTF-16 "2.1."; since the key takes 22 bytes, the prefix must
    /// begin in the next 58. Only IOException is caught.
    /// </summary>
    public static bool IsServerCompatible(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
            var info = new FileInfo(path);
            if (info.Length < 1024 || info.Length > 8_000_000) return false;
            var bytes = File.ReadAllBytes(path);
            var key = Encoding.Unicode.GetBytes("FileVersion");
            var versionPrefix = Encoding.Unicode.GetBytes("2.1.");
            var keyIndex = IndexOf(bytes, key);
            if (keyIndex < 0) return false;
            // Clamped to the bytes left in the file: a key found at offset 5,000 of a 5,050-byte
            // file inspects only 50 bytes.
            var inspectLength = Math.Min(80, bytes.Length - keyIndex);
            return IndexOf(bytes, versionPrefix, keyIndex, inspectLength) >= 0;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>
    /// Byte-by-byte search returning the first offset of needle within count bytes from start, or
    /// -1. A count of -1 means to the end; when the window is shorter than needle, maximum falls
    /// below start and the loop never runs.
    /// </summary>
    private static int IndexOf(byte[] haystack, byte[] needle, int start = 0, int count = -1)
    {
        if (needle.Length == 0 || start < 0 || start > haystack.Length)
            return -1;
        if (count < 0) count = haystack.Length - start;
        var maximum = start + count - needle.Length;
        for (var i = start; i <= maximum; i++)
        {
            var match = true;
            for (var j = 0; j < needle.Length; j++)
            {
                if (haystack[i + j] != needle[j])
                {
                    match = false;
                    break;
                }
            }

            if (match) return i;
        }

        return -1;
    }

    private static async Task<string> InstallXiloaderAsync(
        string dest,
        IProgress<string>? progress,
        CancellationToken ct)
    {
        progress?.Report($"Downloading xiloader {XiloaderVersion}…");
        var destFile = Path.Combine(dest, "xiloader.exe");
        await DownloadAsync(XiloaderUrl, destFile, ct);
        if (!IsServerCompatible(destFile))
            throw new InvalidOperationException($"Downloaded xiloader is not version {XiloaderVersion}.");
        // The verified file is also copied to the shared runtime root, replacing any earlier copy,
        // and PathFinder.EnsurePolBoot is run on it; that call's return value is not used.
        var shared = Path.Combine(DefaultRoot(), "xiloader.exe");
        Directory.CreateDirectory(DefaultRoot());
        File.Copy(destFile, shared, overwrite: true);
        PathFinder.EnsurePolBoot(shared);
        return BootLoaderPath(dest, destFile);
    }

    private static string BootLoaderPath(string dest, string xiloader) =>
        PlaceAshitaBootCopy(dest, xiloader) ?? PathFinder.EnsurePolBoot(xiloader);

    /// <summary>
    /// Returns null for folders that don't look like Ashita, so BootLoaderPath falls back to the
    /// xiloader itself. The copy is skipped when source and target resolve to the same path, since
    /// File.Copy onto itself throws.
    /// </summary>
    private static string? PlaceAshitaBootCopy(string dest, string xiloader)
    {
        if (!PathFinder.LooksLikeAshita(dest))
            return null;
        var folder = Path.Combine(dest, "ffxi-bootmod");
        Directory.CreateDirectory(folder);
        var copy = Path.Combine(folder, "xiloader.exe");
        if (!string.Equals(Path.GetFullPath(xiloader), Path.GetFullPath(copy), StringComparison.OrdinalIgnoreCase))
            File.Copy(xiloader, copy, overwrite: true);
        return PathFinder.EnsurePolBoot(copy);
    }

    private static async Task DownloadAsync(string url, string dest, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // ResponseHeadersRead lets the body stream straight to disk instead of being buffered in
        // memory first.
        using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using var output = File.Create(dest);
        await input.CopyToAsync(output, ct);
        // The size check runs after the file is written, so a rejected download stays on disk.
        if (new FileInfo(dest).Length < 1024)
        {
            throw new InvalidOperationException($"Download was too small: {url}");
        }
    }

    /// <summary>
    /// Each target is built by replacing the source text in the full path with dest; the first loop
    /// also recreates empty directories, and existing files are overwritten.
    /// </summary>
    private static void CopyDirectory(string source, string dest)
    {
        foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(source, dest));
        }

        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
        {
            var target = file.Replace(source, dest);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target, overwrite: true);
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            File.Delete(path);
        }
        catch
        {
            // ignore
        }
    }

    private static void TryDeleteDir(string path)
    {
        try
        {
            Directory.Delete(path, recursive: true);
        }
        catch
        {
            // ignore
        }
    }
}
