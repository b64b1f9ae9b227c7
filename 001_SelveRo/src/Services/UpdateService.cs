/*
 * Checks and installs file updates described by a manifest.json read from a local folder or an
 * http(s) source, writing either into a client folder or into an overlay folder. CheckAsync and
 * ApplyAsync both load the manifest, validate its paths against the destination through
 * UpdateTransaction and pick files according to the overlay flag. ApplyAsync then backs up
 * originals in client mode and streams the selected files through
 * UpdateTransaction.ApplyStreamedAsync, handing it CopyFileAsync as the copier. Every copy is
 * capped at the manifest size, and all remote reads share one static HttpClient that does not
 * follow redirects.
 */
using SelveRo.Models;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SelveRo.Services;

/// <summary>
/// Result of CheckAsync. Manifest is null and UpdateAvailable false when no usable manifest was
/// found.
/// </summary>
public sealed class UpdateCheckResult
{
    public UpdateManifest? Manifest { get; init; }
    public bool UpdateAvailable { get; init; }
    public string Message { get; init; } = "";
    public int PendingFiles { get; init; }
}

public sealed class UpdateService
{
    /// <summary>
    /// One client is shared by every instance. With redirects off, a 3xx reply fails the success
    /// checks in GetStringAsync and EnsureSuccessStatusCode.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    /// <summary>
    /// Manifest property names match regardless of case.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        http.Timeout = TimeSpan.FromMinutes(5);
        // The 256 MiB cap limits buffered reads such as GetStringAsync. Streamed downloads are
        // bounded by CopyBoundedAsync instead.
        http.MaxResponseContentBufferSize = 256L * 1024 * 1024;
        http.DefaultRequestHeaders.UserAgent.ParseAdd("SelveRo");
        return http;
    }

    public async Task<UpdateCheckResult> CheckAsync(string source, string destRoot, bool overlay, CancellationToken ct = default)
    {
        var manifest = await LoadManifestAsync(source, ct);
        // Manifest paths are validated before the version is looked at. A blank destination is
        // validated against the application folder.
        if (manifest is not null) UpdateTransaction.Validate(manifest.Files, string.IsNullOrWhiteSpace(destRoot) ? AppContext.BaseDirectory : destRoot);
        if (manifest is null || string.IsNullOrWhiteSpace(manifest.Version))
            return new UpdateCheckResult { Message = "No update feed found." };

        // With no overlay folder there is nothing to compare against, so every manifest file is
        // reported as pending.
        if (overlay && string.IsNullOrWhiteSpace(destRoot))
            return new UpdateCheckResult
            {
                Manifest = manifest,
                UpdateAvailable = true,
                PendingFiles = manifest.Files.Count,
                Message = "Attach XIPivot on the Play tab. Update writes into the legendary overlay."
            };

        // For example, a 10-file manifest with 3 differing files yields "3 file(s) ready in" the
        // version, and UpdateAvailable becomes true.
        var pending = CountPending(manifest, destRoot, overlay);
        var msg = pending == 0
            ? (overlay ? $"Legendary overlay is current ({manifest.Version})." : $"Client files are current ({manifest.Version}).")
            : $"{pending} file(s) ready in {manifest.Version}.";

        return new UpdateCheckResult
        {
            Manifest = manifest,
            UpdateAvailable = pending > 0,
            PendingFiles = pending,
            Message = msg
        };
    }

    /// <summary>
    /// overlay=false: client root, backs up originals of existing files.
    /// overlay=true: XIPivot overlay root (no .orig, skips palette UI files).
    /// </summary>
    public async Task<string> ApplyAsync(string source, string destRoot, bool overlay, IProgress<string>? progress, CancellationToken ct = default)
    {
        var manifest = await LoadManifestAsync(source, ct) ?? throw new InvalidOperationException("Could not read the update manifest.");
        // Overlay mode creates its folder on demand. Client mode requires an existing folder that
        // passes LooksLikeFfxi.
        if (overlay)
        {
            if (string.IsNullOrWhiteSpace(destRoot)) throw new InvalidOperationException("Attach your XIPivot folder first.");
            Directory.CreateDirectory(destRoot);
        }
        else if (!PathFinder.LooksLikeFfxi(destRoot))
            throw new InvalidOperationException("Set your FINAL FANTASY XI folder before updating.");
        UpdateTransaction.Validate(manifest.Files, destRoot);

        // Overlay mode drops palette UI files but keeps files that are not yet present. Client
        // mode keeps only files that already exist, so it never adds new files. For example, with
        // a.dat present and b.dat absent, client mode installs only a.dat.
        var selected = manifest.Files
            .Where(file => (!overlay || !ItemDatGuard.IsPalUiRel(file.Path)) &&
                           (overlay || File.Exists(UpdateTransaction.SafePath(destRoot, file.Path))))
            .ToList();
        if (!overlay) foreach (var file in selected)
        {
            var dest = UpdateTransaction.SafePath(destRoot, file.Path);
            var backup = dest + ".orig";
            ManagedClient.CheckAncestry(backup);
            // An existing backup is kept so the first original is never replaced.
            if (!File.Exists(backup)) AtomicFile.Copy(dest, backup);
        }

        // ApplyStreamedAsync returns how many files it wrote. The rest of the selection is
        // reported as already current.
        var copied = await UpdateTransaction.ApplyStreamedAsync(destRoot, selected,
            (file, output, token) => CopyFileAsync(source, file.Path, file.Size, output, token), progress, ct);
        var skippedCurrent = selected.Count - copied;
        return $"Verified update complete: {copied} file(s) installed, {skippedCurrent} already current.";
    }

    /// <summary>Install an explicit subset of manifest files into <paramref name="destRoot"/> (no .orig backups).</summary>
    public async Task InstallFilesAsync(string source, IEnumerable<UpdateFile> files, string destRoot, IProgress<string>? progress, CancellationToken ct = default)
    {
        // The input is materialized once so that validation and selection see the same list.
        var requested = files.ToList();
        UpdateTransaction.Validate(requested, destRoot);
        var sources = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var selected = requested.Select(file =>
        {
            // Paths are normalized to forward slashes and one known prefix is stripped ignoring
            // case. For example, "xipivot\rennetia\DATs\a.dat" installs as "DATs/a.dat". The
            // original path is kept in sources so the download still uses it.
            var portable = file.Path.Replace('\\', '/');
            foreach (var prefix in new[] { "xipivot/ashita/", "xipivot/rennetia/" })
                if (portable.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) { portable = portable[prefix.Length..]; break; }
            // Two inputs that collapse to the same destination, compared ignoring case, throw
            // during ToList, before anything is written.
            if (!sources.TryAdd(portable, file.Path))
                throw new IOException("Duplicate XIPivot destination.");
            return new UpdateFile { Path = portable, Size = file.Size, Sha256 = file.Sha256 };
        }).ToList();
        await UpdateTransaction.ApplyStreamedAsync(destRoot, selected,
            (file, output, token) => CopyFileAsync(source, sources[file.Path], file.Size, output, token), progress, ct);
    }

    public async Task<UpdateManifest?> LoadManifestAsync(string source, CancellationToken ct = default)
    {
        // Trailing slashes are trimmed, so a source written with or without a final slash builds
        // the same paths.
        source = source.Trim().TrimEnd('/', '\\');
        if (string.IsNullOrWhiteSpace(source)) return null;
        if (IsRemote(source))
        {
            DownloadSource.ValidateRemote(source);
            // A 12-second limit linked to the caller's token; either one cancels the request.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            var json = await Http.GetStringAsync(CombineRemote(source, "manifest.json"), timeout.Token);
            return JsonSerializer.Deserialize<UpdateManifest>(json, JsonOptions);
        }

        var path = Path.Combine(source, "manifest.json");
        // A missing local manifest gives null, whereas remote failures surface as exceptions.
        if (!File.Exists(path)) return null;
        var localJson = await File.ReadAllTextAsync(path, ct);
        return JsonSerializer.Deserialize<UpdateManifest>(localJson, JsonOptions);
    }

    private static int CountPending(UpdateManifest manifest, string destRoot, bool overlay)
    {
        // Without a usable destination, every manifest file counts as pending.
        if (string.IsNullOrWhiteSpace(destRoot) || !Directory.Exists(destRoot)) return manifest.Files.Count;
        if (!overlay && !PathFinder.LooksLikeFfxi(destRoot)) return manifest.Files.Count;
        return manifest.Files.Count(file =>
        {
            if (overlay && ItemDatGuard.IsPalUiRel(file.Path)) return false;
            var dest = UpdateTransaction.SafePath(destRoot, file.Path);
            // A missing file counts as pending only in overlay mode, matching ApplyAsync, which
            // never adds absent files in client mode.
            if (!File.Exists(dest)) return overlay;
            return !HashesMatch(dest, file.Sha256);
        });
    }

    private static async Task CopyFileAsync(string source, string relative, long expectedSize, Stream output, CancellationToken ct)
    {
        var unix = relative.Replace('\\', '/');
        // The result is discarded, so the call is made only for its checks on the relative path.
        UpdateTransaction.SafePath(AppContext.BaseDirectory, unix);
        if (IsRemote(source))
        {
            DownloadSource.ValidateRemote(source);
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromMinutes(5));
            // Each segment is escaped separately so slashes stay separators. For example, "ROM/1
            // 2.DAT" becomes "files/ROM/1%202.DAT".
            var url = CombineRemote(source, "files/" + string.Join('/', unix.Split('/').Select(Uri.EscapeDataString)));
            using var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            // A declared length is checked before reading. When the header is absent,
            // CopyBoundedAsync alone enforces the size.
            if (response.Content.Headers.ContentLength is long length && length != expectedSize)
                throw new IOException("Update response length differs from the manifest.");
            await using var input = await response.Content.ReadAsStreamAsync(timeout.Token);
            await CopyBoundedAsync(input, output, expectedSize, timeout.Token);
            return;
        }

        // Local files are resolved under the source's files folder.
        var inPath = UpdateTransaction.SafePath(Path.Combine(source, "files"), unix);
        await using var localInput = File.OpenRead(inPath);
        await CopyBoundedAsync(localInput, output, expectedSize, ct);
    }

    /// <summary>
    /// Throws as soon as the running total exceeds the expected size, before the excess chunk is
    /// written, and throws at the end if the stream ran short. For example, with 100 expected and
    /// chunks of 64 and 40, the total reaches 104 and it throws before the second write.
    /// </summary>
    private static async Task CopyBoundedAsync(Stream input, Stream output, long expectedSize, CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];
        long total = 0; int read;
        while ((read = await input.ReadAsync(buffer, ct)) > 0)
        {
            total += read;
            if (total > expectedSize) throw new IOException("Update download exceeded the manifest size.");
            await output.WriteAsync(buffer.AsMemory(0, read), ct);
        }
        if (total != expectedSize) throw new IOException("Update download was incomplete. Existing files have been retained.");
    }

    private static bool HashesMatch(string path, string expected)
    {
        using var stream = FileReplace.OpenReadShared(path);
        var actual = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        // The expected hash is trimmed and compared ignoring case.
        return actual.Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsRemote(string source) =>
        source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
        source.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Joins with exactly one slash between source and child.
    /// </summary>
    private static string CombineRemote(string source, string child) =>
        source.TrimEnd('/') + "/" + child.TrimStart('/');
}
