/*
 * Checks a launcher feed, either an http(s) URL or a local folder holding manifest.json, and
 * replaces the running launcher with a newer package. CheckAsync compares the feed version with
 * the assembly version and requires the feed's distribution to match this install type.
 * ApplyAndRestartAsync repeats that check, bounds the size, checks free space, downloads, and
 * verifies length and SHA-256. It then extracts to a unique temp folder, records the attempt,
 * starts a helper script that swaps the files, and shuts the app down only after the helper
 * reports ready.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using SelveRo.Models;

namespace SelveRo.Services;

public sealed class LauncherUpdateService
{
    public const string DefaultKey = "YOUR_LAUNCHER_FEED_KEY";
    /// <summary>
    /// True only when the channel file exists and its trimmed text is exactly "managed-stable".
    /// </summary>
    public static bool ManagedPublished => File.Exists(Path.Combine(AppContext.BaseDirectory, ChannelFileName)) && File.ReadAllText(Path.Combine(AppContext.BaseDirectory, ChannelFileName)).Trim() == "managed-stable";
    public const string ChannelFileName = "launcher.channel";
    /// <summary>
    /// A channel file is required, and where managed setup is available it must also name the
    /// managed-stable channel.
    /// </summary>
    public static bool IsPublishedInstall() => File.Exists(Path.Combine(AppContext.BaseDirectory, ChannelFileName)) && (!ManagedClient.SetupAvailable || ManagedPublished);
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    public static Version CurrentVersion() => Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);

    public async Task<LauncherFeed> CheckAsync(string source, string key, CancellationToken cancel = default)
    {
        var manifest = await LoadManifestAsync(source, key, cancel);
        // A blank source, a missing local manifest, JSON that reads as null, or a version that
        // does not parse all give the same result with no manifest.
        if (manifest is null || !Version.TryParse(Normalize(manifest.Version), out var remote)) return new LauncherFeed { Message = "No launcher feed found." };
        var currentVersion = CurrentVersion();
        // Being newer is not enough: the distribution must equal "managed" or "standard" exactly,
        // case-sensitively, for this install type. A managed feed never offers an update to a
        // standard install.
        var available = remote > currentVersion && manifest.Distribution == (ManagedClient.SetupAvailable ? "managed" : "standard");
        // Only an available update is checked for an unfinished earlier attempt. When one is
        // found, automatic updating is turned off and the retry message replaces the normal one.
        var needsManual = available && LauncherUpdateAttempt.NeedsManualRetry(AppContext.BaseDirectory, manifest);
        return new LauncherFeed
        {
            Manifest = manifest,
            UpdateAvailable = available,
            AutomaticUpdateAllowed = !needsManual,
            Message = needsManual ? "The last launcher update did not finish. Your current setup has been kept. Press Retry launcher update. If it fails again, use Help > Copy Diagnostic Report."
                : available ? $"Launcher {manifest.Version} is ready (you have {Short(currentVersion)})." : "Launcher is current (" + Short(currentVersion) + ")."
        };
    }

    public async Task ApplyAndRestartAsync(string source, string key, IProgress<string>? progress, CancellationToken cancel = default)
    {
        if (!IsPublishedInstall()) throw new InvalidOperationException("Automatic replacement is disabled for local development and managed setup test copies.");
        var feed = await CheckAsync(source, key, cancel);
        // The feed is checked again here, so the version, size and hash used are the feed's
        // current ones.
        if (feed.Manifest is null || !feed.UpdateAvailable) throw new InvalidOperationException(feed.Message);
        ValidateDistribution(feed.Manifest.Distribution, ManagedClient.SetupAvailable);
        progress?.Report($"Downloading launcher {feed.Manifest.Version}…");
        // The size must be between 1 byte and 512 MiB; the same cap bounds the HTTP response
        // buffer in CreateHttp.
        if (feed.Manifest.Size <= 0 || feed.Manifest.Size > 512L * 1024 * 1024) throw new IOException("Invalid launcher download size.");
        // Four times the package size must be free in both the temp folder and the install folder;
        // for example, a 100 MiB package needs 400 MiB in each.
        StoragePreflight.Ensure(new[] { (Path.GetTempPath(), feed.Manifest.Size * 4), (AppContext.BaseDirectory, feed.Manifest.Size * 4) });
        LauncherPackage.EnsureWritable(AppContext.BaseDirectory);
        var bytes = await ReadZipAsync(source, feed.Manifest, key, cancel);
        if (bytes.Length != feed.Manifest.Size) throw new IOException("The launcher download was incomplete. Please retry.");
        var hash = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
        // The computed hash is lowercase hex, compared case-insensitively with the trimmed feed
        // value.
        if (!hash.Equals(feed.Manifest.Sha256.Trim(), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Launcher package hash did not match the feed.");
        // A new GUID folder for each run keeps leftovers from earlier attempts out of the
        // extraction.
        var workRoot = Path.Combine(Path.GetTempPath(), "SelveRo-update-" + Guid.NewGuid().ToString("N"));
        var extract = Path.Combine(workRoot, "extract");
        Directory.CreateDirectory(extract);
        var zipPath = Path.Combine(workRoot, "SelveRo.zip");
        await File.WriteAllBytesAsync(zipPath, bytes, cancel);
        LauncherPackage.Extract(zipPath, extract, ManagedClient.SetupAvailable);
        // SelveRo.exe must be at the top level of the extracted package.
        if (!File.Exists(Path.Combine(extract, "SelveRo.exe"))) throw new InvalidOperationException("The launcher package did not contain SelveRo.exe.");
        progress?.Report("Restarting into the new launcher…");
        // The attempt is recorded before the swap starts, using the same install folder and
        // manifest that CheckAsync later passes to NeedsManualRetry.
        LauncherUpdateAttempt.Record(AppContext.BaseDirectory, feed.Manifest);
        await StartSwapAsync(extract, AppContext.BaseDirectory, cancel);
        // Shutdown runs only after the helper has signalled ready, so this process is still
        // running when the script receives its process id.
        Shutdown();
    }

    // Outside the async method, so that the update steps load without WPF (the tests run them on Linux).
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static void Shutdown()
    {
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// For example, "C:\Apps\SelveRo\" becomes "C:\Apps\SelveRo", so the swap script gets
    /// directories without a trailing separator.
    /// </summary>
    private static string CleanDir(string p) => Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
    public static void ValidateDistribution(string distribution, bool managed)
    {
        var expected = managed ? "managed" : "standard";
        // Ordinal, case-sensitive comparison; a mismatch throws without touching any files.
        if (distribution != expected) throw new IOException("This update belongs to a different launcher installation type. Your existing installation has not changed.");
    }
    /// <summary>
    /// Wraps a string in single quotes and doubles each inner one; for example, it's becomes
    /// 'it''s'.
    /// </summary>
    private static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";

    private async Task<LauncherManifest?> LoadManifestAsync(string source, string key, CancellationToken cancel)
    {
        // Trailing slashes and backslashes are removed, so the joins below add exactly one
        // separator. A blank source means there is no feed.
        source = source.Trim().TrimEnd('/', '\\');
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (IsRemote(source))
        {
            DownloadSource.ValidateRemote(source);
            using var http = CreateHttp(key);
            // A leading BOM is stripped before parsing. A non-success HTTP status throws from
            // GetStringAsync, whereas a missing local file returns null.
            var json = (await http.GetStringAsync(Combine(source, "manifest.json"), cancel)).TrimStart('\uFEFF');
            return JsonSerializer.Deserialize<LauncherManifest>(json, JsonOptions);
        }
        var path = Path.Combine(source, "manifest.json");
        if (!File.Exists(path)) return null;
        var text = (await File.ReadAllTextAsync(path, cancel)).TrimStart('\uFEFF');
        return JsonSerializer.Deserialize<LauncherManifest>(text, JsonOptions);

    }

    private static async Task<byte[]> ReadZipAsync(string source, LauncherManifest manifest, string key, CancellationToken cancel)
    {
        // A blank File value defaults to SelveRo.zip. Any name containing / or \ is rejected, so
        // the package is always read directly under source.
        var fileName = string.IsNullOrWhiteSpace(manifest.File) ? "SelveRo.zip" : manifest.File;
        ManagedClient.SafePath(AppContext.BaseDirectory, fileName);
        if (fileName.Contains('/') || fileName.Contains('\\')) throw new IOException("Invalid launcher package filename.");
        if (IsRemote(source))
        {
            DownloadSource.ValidateRemote(source);
            using var http = CreateHttp(key);
            return await http.GetByteArrayAsync(Combine(source, fileName), cancel);
        }
        return await File.ReadAllBytesAsync(Path.Combine(source, fileName), cancel);
    }

    private static async Task StartSwapAsync(string extractDir, string destDir, CancellationToken cancel)
    {
        extractDir = CleanDir(extractDir);
        destDir = CleanDir(destDir);
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelveRo", "update.log");
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        var scriptPath = LauncherUpdateHelper.CreateScriptPath();
        var readyPath = scriptPath + ".ready";
        // The script receives this process id and the ready-file path that the wait below watches.
        var script = LauncherSwap.Script(extractDir, destDir, logPath, Environment.ProcessId, true, -1, readyPath);
        File.WriteAllText(scriptPath, script);
        using var helper = System.Diagnostics.Process.Start(LauncherUpdateHelper.StartInfo(scriptPath))
            ?? throw new IOException("Windows could not start the launcher updater. Your current launcher is still open.");
        // Waits at most 30 seconds, or until cancelled, for the helper to signal through the ready
        // file.
        await LauncherUpdateHelper.WaitForReadyAsync(helper, readyPath, TimeSpan.FromSeconds(30), cancel);
    }

    private static HttpClient CreateHttp(string key)
    {
        // Redirects are not followed, so a 3xx response counts as a failure in GetStringAsync and
        // GetByteArrayAsync instead of reaching another address.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = 512L * 1024 * 1024 };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelveRo/" + Short(CurrentVersion()));
        // The key header is sent only when a key is given; TryAddWithoutValidation skips parsing
        // of the header value.
        if (!string.IsNullOrWhiteSpace(key)) http.DefaultRequestHeaders.TryAddWithoutValidation("X-Launcher-Key", key);
        return http;
    }

    private static bool IsRemote(string source) => source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    private static string Combine(string source, string child) => source.TrimEnd('/') + "/" + child.TrimStart('/');
    private static string Normalize(string version) => version.Split('.', StringSplitOptions.RemoveEmptyEntries).Length switch { 1 => version + ".0.0.0", 2 => version + ".0.0", 3 => version + ".0", _ => version };
    private static string Short(Version version) => $"{version.Major}.{version.Minor}.{version.Build}";
}
