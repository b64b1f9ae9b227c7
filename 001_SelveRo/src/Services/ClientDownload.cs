/*
 * Downloads a release manifest whose SHA-256 is pinned by a local descriptor, then downloads the
 * content-addressed objects it lists, checking each by size and hash before passing a recipe to
 * ManagedClient.Prepare. PrepareAsync holds an exclusive lock file in the cache for its whole run.
 * It validates every manifest entry, checks disk space, fetches up to four objects at once and
 * deletes its temporary recipe afterwards. DownloadObjectAsync retries DownloadObjectOnceAsync,
 * which resumes a .part file with a Range request and renames it to the final name only after it
 * passes verification.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelveRo.Services;

public static class ClientDownload
{
    /// <summary>
    /// Exactly 64 hex characters, the length of a SHA-256 hex digest; hashes are compared
    /// case-insensitively everywhere.
    /// </summary>
    private static readonly Regex HashPattern = new("^[a-fA-F0-9]{64}$");
    /// <summary>
    /// Carries the delay the server asked for, so the retry loop waits that long instead of using
    /// its own backoff; the 429 or 503 status keeps it classed as transient.
    /// </summary>
    private sealed class BusyDownload(TimeSpan delay, HttpStatusCode status)
        : HttpRequestException("The download service is busy. Setup will retry automatically.", null, status)
    { public TimeSpan Delay { get; } = delay; }
    public static string DescriptorPath => Path.Combine(AppContext.BaseDirectory, "client-release.json");
    public static string CacheRoot => Path.Combine(AppContext.BaseDirectory, "local-data", "downloads");
    public static string PreparedManifest => Path.Combine(ManagedClient.Current() ?? ManagedClient.Root, ".download-baseline.json");

    private static void CheckUri(Uri uri)
    {
        if (!uri.IsAbsoluteUri || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new IOException("Setup downloads require HTTPS (or a local test server).");
    }

    public static async Task<string> PrepareAsync(string descriptorPath, string cache, string root,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        ManagedClient.CheckAncestry(cache);
        Directory.CreateDirectory(cache);
        // FileShare.None makes this handle a lock: a second run against the same cache cannot open
        // the file until this method returns and disposes it.
        await using var gate = new FileStream(Path.Combine(cache, ".download.lock"), FileMode.OpenOrCreate,
            FileAccess.ReadWrite, FileShare.None);
        var source = JsonSerializer.Deserialize<ClientReleaseSource>(
            await File.ReadAllTextAsync(descriptorPath, ct))
            ?? throw new IOException("Missing setup release descriptor.");
        // The pin is checked before any network access, because the manifest bytes are verified
        // against it.
        if (!HashPattern.IsMatch(source.ManifestSha256)) throw new IOException("Invalid release manifest pin.");
        var url = new Uri(source.ManifestUrl); CheckUri(url);
        // With redirects off, any 3xx response fails EnsureSuccessStatusCode, and with no
        // decompression the bytes hashed are exactly the bytes served.
        using var handler = new HttpClientHandler { AllowAutoRedirect = false, AutomaticDecompression = DecompressionMethods.None };
        using var http = new HttpClient(handler) { Timeout = TimeSpan.FromMinutes(30) };
        var release = JsonSerializer.Deserialize<ClientRelease>(await LoadPinnedManifestAsync(http, url, source.ManifestSha256, cache, ct))
            ?? throw new IOException("Invalid release manifest.");
        if (release.Schema != 1 || release.Region != "US" || release.Version != ClientFreeze.TargetVersion || release.Files is null
            || release.Files.Count == 0 || release.Files.Count > 100_000)
            throw new IOException("This release is not a supported verified English baseline.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var objects = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in release.Files)
        {
            ManagedClient.SafePath(root, f.Path);
            // Paths are compared ignoring case, so "Data/a" and "data/A" count as duplicates. A
            // top-level USER folder is refused, and sizes may range from 0 to 2147483648 (2 GiB).
            if (!paths.Add(f.Path) || f.Path.Split('/')[0].Equals("USER", StringComparison.OrdinalIgnoreCase)
                || !HashPattern.IsMatch(f.Sha256) || f.Size is < 0 or > 2147483648)
                throw new IOException("Invalid, personal or duplicate path in setup manifest.");
            // Objects are keyed by hash, so several paths with the same content are downloaded
            // once; the same hash listed with two sizes is rejected.
            if (objects.TryGetValue(f.Sha256, out var s) && s != f.Size)
                throw new IOException("Conflicting object sizes in setup manifest.");
            objects[f.Sha256] = f.Size;
        }
        var local = ManagedClient.WithPlayOnlineData(release.Files.Select(f =>
            new ClientFile(Path.Combine(cache, f.Sha256.ToLowerInvariant()), f.Path, f.Sha256, f.Size)));
        // 214748364800 bytes is 200 GiB, a cap on the total installed size.
        if (local.Sum(x => x.Size) > 214748364800) throw new IOException("Setup size exceeds the supported limit.");
        // Counts only objects with no file in the cache yet; existing files are verified later,
        // not here.
        var missingCache = objects.Where(x => !File.Exists(Path.Combine(cache, x.Key.ToLowerInvariant()))).Sum(x => x.Value);
        // Headroom equal to the four largest objects, the same number as the parallel downloads
        // below.
        var reserve = objects.Values.OrderDescending().Take(4).Sum();
        StoragePreflight.Ensure([(cache, missingCache + reserve), (root, local.Sum(x => x.Size))]);
        progress?.Report($"Download size: {objects.Values.Sum() / 1_000_000_000.0:0.00} GB. Verified files from previous attempts will be reused.");
        int done = 0; long verifiedBytes = 0;
        long totalBytes = objects.Values.Sum();
        var started = Stopwatch.StartNew();
        // Counters are updated with Interlocked because up to four of these lambdas run at the
        // same time.
        await Parallel.ForEachAsync(objects, new ParallelOptions { MaxDegreeOfParallelism = 4, CancellationToken = ct }, async (item, token) =>
        {
            var hash = item.Key.ToLowerInvariant();
            var uri = new Uri(url, "objects/" + hash);
            await DownloadObjectAsync(http, uri, Path.Combine(cache, hash), hash, item.Value, token);
            var completedBytes = Interlocked.Add(ref verifiedBytes, item.Value);
            var n = Interlocked.Increment(ref done);
            // Reports on the first object, every hundredth and the last; with 250 objects that is
            // at 1, 100, 200 and 250.
            if (n == 1 || n % 100 == 0 || n == objects.Count)
                progress?.Report($"Verified {completedBytes / 1_000_000_000.0:0.00} / {totalBytes / 1_000_000_000.0:0.00} GB ({n:N0} / {objects.Count:N0} files). Elapsed {started.Elapsed:hh\\:mm\\:ss}.");
        });
        // The recipe is deleted in the finally block whether Prepare returns or throws.
        var recipe = Path.Combine(cache, "recipe-" + Guid.NewGuid().ToString("N") + ".json");
        await File.WriteAllTextAsync(recipe, JsonSerializer.Serialize(local), ct);
        try
        { return await Task.Run(() => ManagedClient.Prepare(recipe, root, progress, ct, true), ct); }
        finally { if (File.Exists(recipe)) File.Delete(recipe); }
    }

    private static async Task<byte[]> LoadPinnedManifestAsync(HttpClient http, Uri url, string pin, string cache,
        CancellationToken ct)
    {
        // The cached copy is named after the pin, so a changed pin never picks up an older
        // manifest.
        var path = Path.Combine(cache, "release-" + pin.ToLowerInvariant() + ".json");
        ManagedClient.CheckAncestry(path);
        // 33554432 bytes is 32 MiB, the same cap used for the download. A cached file whose hash
        // does not match falls through to a fresh download.
        if (File.Exists(path) && new FileInfo(path).Length <= 33_554_432)
        {
            var local = await File.ReadAllBytesAsync(path, ct);
            if (Convert.ToHexString(SHA256.HashData(local)).Equals(pin, StringComparison.OrdinalIgnoreCase))
                return local;
        }
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(ct);
        using var manifestBytes = new MemoryStream();
        var buffer = new byte[65536]; int read;
        while ((read = await body.ReadAsync(buffer, ct)) != 0)
        {
            // Checked before writing, so the buffer never grows past the 32 MiB cap.
            if (manifestBytes.Length + read > 33_554_432) throw new IOException("Setup manifest is too large.");
            manifestBytes.Write(buffer, 0, read);
        }
        var bytes = manifestBytes.ToArray();
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(pin, StringComparison.OrdinalIgnoreCase))
            throw new IOException("Setup manifest failed verification. Your installation has not changed.");
        // Writing to .part and then moving it means the cache path only ever holds a complete,
        // verified manifest.
        var temporary = path + ".part";
        ManagedClient.CheckAncestry(temporary);
        await File.WriteAllBytesAsync(temporary, bytes, ct);
        File.Move(temporary, path, true);
        return bytes;
    }

    public static async Task DownloadObjectAsync(HttpClient http, Uri uri, string destination, string expectedHash,
        long size, CancellationToken ct = default)
    {
        // Attempts run from 0 to 3, four tries in all. The waits after the first three failures
        // are 1, 2 and 4 seconds, and the fourth failure propagates because the filter no longer
        // matches.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                await DownloadObjectOnceAsync(http, uri, destination, expectedHash, size, ct);
                break;
            }
            catch (Exception ex) when (attempt < 3 && IsTransientDownloadFailure(ex))
            {
                var delay = ex is BusyDownload busy ? busy.Delay : TimeSpan.FromSeconds(1 << attempt);
                await Task.Delay(delay, ct);
            }
        }
    }

    /// <summary>
    /// Covers failures mid-stream, HttpRequestException with no status (connection errors), 408,
    /// 429 and any 5xx. IOExceptions thrown by this class are not retried.
    /// </summary>
    private static bool IsTransientDownloadFailure(Exception ex)
        => ex is HttpIOException or HttpRequestException { StatusCode: null or HttpStatusCode.RequestTimeout
            or HttpStatusCode.TooManyRequests or >= HttpStatusCode.InternalServerError };

    private static bool VerifiedFile(string path, long size, string expectedHash)
    {
        // The length check is cheap and runs first, so a wrong-sized file is never hashed.
        if (!File.Exists(path) || new FileInfo(path).Length != size) return false;
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(SHA256.HashData(stream)).Equals(expectedHash, StringComparison.OrdinalIgnoreCase);
    }

    private static async Task DownloadObjectOnceAsync(HttpClient http, Uri uri, string destination, string expectedHash, long size,
        CancellationToken ct)
    {
        CheckUri(uri);
        if (!HashPattern.IsMatch(expectedHash) || size < 0) throw new IOException("Invalid object metadata.");
        ManagedClient.CheckAncestry(destination);
        var partial = destination + ".part"; ManagedClient.CheckAncestry(partial);
        // An already verified object skips the network, which is how files from earlier runs are
        // reused.
        if (VerifiedFile(destination, size, expectedHash)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // A .part file at least as long as the object is either complete and valid, so it is
        // promoted, or unusable, so it is deleted and the download restarts.
        if (File.Exists(partial) && new FileInfo(partial).Length >= size)
        {
            if (VerifiedFile(partial, size, expectedHash)) { File.Move(partial, destination, true); return; }
            File.Delete(partial);
        }
        var resume = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        using var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // For example, with 40 of 100 bytes on disk the request asks for bytes from offset 40 to
        // the end.
        if (resume > 0) request.Headers.Range = new RangeHeaderValue(resume, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        if (response.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.ServiceUnavailable)
        {
            // A Retry-After delta is used first, then a date minus the current time, otherwise 3
            // seconds; the result is clamped to between 1 and 20 seconds.
            var retryAfter = response.Headers.RetryAfter?.Delta?.TotalSeconds
                ?? ((response.Headers.RetryAfter?.Date is { } retryDate) ? (retryDate - DateTimeOffset.UtcNow).TotalSeconds : 3);
            throw new BusyDownload(TimeSpan.FromSeconds(Math.Clamp(retryAfter, 1, 20)), response.StatusCode);
        }
        response.EnsureSuccessStatusCode();
        if (response.StatusCode == HttpStatusCode.PartialContent)
        {
            // A 206 must cover exactly the rest of the object: for size 100 and resume 40 only
            // "bytes 40-99/100" is accepted.
            if (response.Content.Headers.ContentRange is not { Unit: "bytes", From: long s, To: long e, Length: long length }
                || s != resume || e != size - 1 || length != size)
                throw new IOException("Download server returned an invalid resume range.");
        }
        else if (response.StatusCode == HttpStatusCode.OK) resume = 0;
        else throw new IOException("Unexpected download response.");
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        await using (var output = new FileStream(partial, resume == 0 ? FileMode.Create : FileMode.Append,
                   FileAccess.Write, FileShare.None, 65536, true))
        {
            var buffer = new byte[65536]; int read;
            while ((read = await stream.ReadAsync(buffer, ct)) != 0)
            {
                // output.Length includes bytes appended from an earlier attempt, so the cap
                // applies to the whole file.
                if (output.Length + read > size) throw new IOException("Download exceeded the expected file size.");
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
            }
        }
        // A short stream leaves the .part in place. This IOException is not retried here, so a
        // later run resumes from it.
        if (new FileInfo(partial).Length != size) throw new IOException("Download was interrupted; retry setup to resume.");
        // A hash mismatch deletes the .part so the next attempt starts from zero instead of
        // resuming bad data.
        if (!VerifiedFile(partial, size, expectedHash)) { File.Delete(partial); throw new IOException("Downloaded file failed verification."); }
        File.Move(partial, destination, true);
    }
}
