/*
 * Downloads a pinned ZIP of trial assets from a portal endpoint, verifies its length and SHA-256
 * and those of each entry, and installs the entries under a runtime root. EnsureInstalledCoreAsync
 * checks test mode, a fixed host string and the credentials, then validates the endpoint and the
 * pack definition. It takes a lock file in the root and returns early if every applicable file
 * already matches its pinned hash. Otherwise it streams the archive into a fresh work folder and
 * extracts the entries to numbered staging files. It moves them into place, sets differing files
 * aside in a recovery folder, writes a manifest and rehashes everything before deleting the work
 * folder. ManagedOnly files are installed and checked only when the root already holds one of two
 * marker files.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace SelveRo.Services;

internal static class UkTrialAssetProvisioner
{
    internal const string Version = "20261126-v1";
    /// <summary>
    /// Pinned archive length in bytes, used by CurrentPack and as the response buffer cap of the
    /// default client.
    /// </summary>
    internal const long ArchiveSizeBytes = 125_019_604;
    internal const string ArchiveSha256 = "3eaa9608e9dea8b5fabb6e3bd488baeed78bc7e678c6727b4991510520e99b94";
    internal const string AssetsPath = "/api/launcher/test-server/assets";
    /// <summary>
    /// Limit for each ZIP entry's declared length and for the summed file sizes of a pack.
    /// </summary>
    internal const long MaxExpandedBytes = 200_000_000;
    private const string InstallManifestName = "UK-Trial-Assets.json";

    /// <summary>
    /// Production path: always passes CurrentPack and a null handler, so the default client built
    /// on CreateHttpHandler is used.
    /// </summary>
    internal static async Task<UkTrialAssetResult> EnsureInstalledAsync(
        string portalBaseUrl,
        string login,
        string password,
        string freshlyAuthorizedHost,
        bool testModeEnabled,
        string trialRennetiaRoot,
        CancellationToken cancellationToken = default)
        => await EnsureInstalledCoreAsync(
            portalBaseUrl, login, password, freshlyAuthorizedHost,
            testModeEnabled, trialRennetiaRoot, CurrentPack,
            null, cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Same flow with a caller-supplied pack and handler; the client is built with disposeHandler
    /// false, so the caller keeps ownership of the handler.
    /// </summary>
    internal static Task<UkTrialAssetResult> EnsureInstalledForTestsAsync(
        string portalBaseUrl,
        string login,
        string password,
        string freshlyAuthorizedHost,
        bool testModeEnabled,
        string trialRennetiaRoot,
        UkTrialAssetPack pack,
        HttpMessageHandler handler,
        CancellationToken cancellationToken = default)
        => EnsureInstalledCoreAsync(
            portalBaseUrl, login, password, freshlyAuthorizedHost,
            testModeEnabled, trialRennetiaRoot, pack, handler, cancellationToken);

    private static async Task<UkTrialAssetResult> EnsureInstalledCoreAsync(
        string portalBaseUrl,
        string login,
        string password,
        string freshlyAuthorizedHost,
        bool testModeEnabled,
        string trialRennetiaRoot,
        UkTrialAssetPack pack,
        HttpMessageHandler handler,
        CancellationToken cancellationToken)
    {
        // A null host fails here, because null?.Trim() is null and never ordinally equals the
        // fixed string.
        if (!testModeEnabled ||
            !string.Equals(freshlyAuthorizedHost?.Trim(), "203.0.113.10", StringComparison.Ordinal))
        {
            throw new InvalidOperationException("UK trial assets require Test server mode and fresh authorization for the exact UK test host.");
        }
        // Blank credentials are rejected before any disk or network work.
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
        {
            throw new InvalidOperationException("UK trial asset authorization requires the current account credentials.");
        }

        var endpoint = ValidateEndpoint(portalBaseUrl);
        ValidatePackDefinition(pack);
        // The root becomes an absolute path, so the lock, the work folder and every target share
        // one base.
        var root = Path.GetFullPath(trialRennetiaRoot);
        ManagedClient.CheckAncestry(root);
        Directory.CreateDirectory(root);
        // The lock is held across the check, the download and the install, so concurrent calls on
        // one root run one after another. It is disposed on exit, and DeleteOnClose then removes
        // the lock file.
        await using var gate = await AcquireLockAsync(Path.Combine(root, "UKTrialAssets.lock"), cancellationToken).ConfigureAwait(false);
        // A true first argument in the result means nothing had to be installed.
        if (await IsInstalledAsync(root, pack, cancellationToken).ConfigureAwait(false))
            return new UkTrialAssetResult(true, pack.Version);

        var work = Path.Combine(root, ".uk-trial-assets-" + Guid.NewGuid().ToString("N"));
        ManagedClient.CheckAncestry(work);
        Directory.CreateDirectory(work);
        var archivePath = Path.Combine(work, "payload.zip");
        try
        {
            // A supplied handler gets a buffer cap of pack.SizeBytes; the default client caps at
            // ArchiveSizeBytes.
            using var client = handler is null ? CreateHttpClient() : new HttpClient(handler, false)
            {
                Timeout = TimeSpan.FromMinutes(5),
                MaxResponseContentBufferSize = pack.SizeBytes
            };
            await DownloadVerifiedArchiveAsync(
                client, endpoint, login, password, archivePath, pack, cancellationToken).ConfigureAwait(false);
            var staged = await ExtractVerifiedArchiveAsync(
                archivePath, work, pack, cancellationToken).ConfigureAwait(false);
            await InstallStagedFilesAsync(root, work, staged, pack, cancellationToken).ConfigureAwait(false);
            // The manifest is written only after every file has moved. The final check rehashes
            // every applicable file, and a false first argument in the result means a fresh
            // install.
            await WriteInstallManifestAsync(root, pack, cancellationToken).ConfigureAwait(false);
            if (!await IsInstalledAsync(root, pack, cancellationToken).ConfigureAwait(false))
                throw new IOException("The installed UK trial assets failed their final hash checks.");
            return new UkTrialAssetResult(false, pack.Version);
        }
        finally
        {
            // Runs on success and on failure, removing the downloaded archive and any staging
            // files that were never moved.
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }
    }

    internal static Uri ValidateEndpoint(string portalBaseUrl)
        => ValidateTrustedEndpoint(portalBaseUrl, AssetsPath);

    /// <summary>
    /// Accepts only an absolute https URL on the fixed portal host with port 443, path "/" and no
    /// query, fragment or user info, so a base ending in "/app" or ":8443" throws. Because path
    /// starts with "/", the resulting Uri is that origin plus path.
    /// </summary>
    internal static Uri ValidateTrustedEndpoint(string portalBaseUrl, string path)
    {
        if (!Uri.TryCreate(portalBaseUrl, UriKind.Absolute, out var baseUri) ||
            !baseUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
            !baseUri.Host.Equals(new Uri("https://portal.sunward.example").Host, StringComparison.OrdinalIgnoreCase) ||
            !string.IsNullOrEmpty(baseUri.UserInfo) || baseUri.Port != 443 ||
            baseUri.AbsolutePath != "/" || !string.IsNullOrEmpty(baseUri.Query) || !string.IsNullOrEmpty(baseUri.Fragment))
        {
            throw new InvalidOperationException("The UK trial asset endpoint must use the trusted Sunward portal HTTPS origin.");
        }
        return new Uri(baseUri, path);
    }

    /// <summary>
    /// Same host test as EnsureInstalledCoreAsync, and the portal decision must also be reachable
    /// and allowed.
    /// </summary>
    internal static bool IsFreshUkAuthorization(bool testModeEnabled, PortalClient.TestServerDecision decision)
        => testModeEnabled && decision.Reachable && decision.Allowed &&
           string.Equals(decision.Host?.Trim(), "203.0.113.10", StringComparison.Ordinal);

    private static HttpClient CreateHttpClient()
        => new(CreateHttpHandler())
        {
            Timeout = TimeSpan.FromMinutes(5),
            MaxResponseContentBufferSize = ArchiveSizeBytes
        };

    /// <summary>
    /// Redirects, cookies, credentials and automatic decompression are all off, so the hashed bytes
    /// are the raw body whose length is compared with Content-Length.
    /// </summary>
    internal static HttpMessageHandler CreateHttpHandler()
        => new HttpClientHandler
        {
            AllowAutoRedirect = false,
            UseCookies = false,
            UseDefaultCredentials = false,
            Credentials = null,
            AutomaticDecompression = DecompressionMethods.None
        };

    /// <summary>
    /// Retries every 200 ms while opening throws IOException, as it does while another holder has
    /// the file open with FileShare.None. Cancellation ends the wait through
    /// ThrowIfCancellationRequested or Task.Delay, and other exceptions propagate.
    /// </summary>
    private static async Task<FileStream> AcquireLockAsync(string path, CancellationToken token)
    {
        while (true)
        {
            token.ThrowIfCancellationRequested();
            ManagedClient.CheckAncestry(path);
            try
            {
                return new FileStream(
                    path, FileMode.OpenOrCreate, FileAccess.ReadWrite,
                    FileShare.None, 1, FileOptions.Asynchronous | FileOptions.DeleteOnClose);
            }
            catch (IOException)
            {
                await Task.Delay(200, token).ConfigureAwait(false);
            }
        }
    }

    private static async Task DownloadVerifiedArchiveAsync(
        HttpClient client,
        Uri endpoint,
        string login,
        string password,
        string destination,
        UkTrialAssetPack pack,
        CancellationToken token)
    {
        var body = JsonSerializer.Serialize(
            new { login, password, server_id = "test", mode = "game" }, PortalClient.Json);
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };
        // ResponseHeadersRead lets the body be streamed to disk rather than buffered in memory.
        using var response = await client.SendAsync(
            request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        // Only exactly 200 is accepted; a redirect status throws because the handler does not
        // follow it.
        if (response.StatusCode != System.Net.HttpStatusCode.OK)
            throw new InvalidOperationException("The pinned UK trial package was not authorized by the portal.");
        // A missing Content-Length is null and fails this comparison too.
        if (response.Content.Headers.ContentLength != pack.SizeBytes)
            throw new IOException("The pinned UK trial package has an unexpected advertised size.");

        ManagedClient.CheckAncestry(destination);
        await using var responseStream = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
        await using var output = new FileStream(
            destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81_920, FileOptions.Asynchronous | FileOptions.SequentialScan);
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81_920];
        long total = 0;
        while (true)
        {
            var read = await responseStream.ReadAsync(buffer, token).ConfigureAwait(false);
            if (read == 0) break;
            total += read;
            // Stops as soon as the received bytes pass the pinned size, even if the advertised
            // length was wrong.
            if (total > pack.SizeBytes)
                throw new IOException("The pinned UK trial package exceeded its advertised size.");
            sha.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
        }
        // Catches a short body as well as a hash mismatch. The comparison ignores case because
        // ToHexString emits uppercase.
        if (total != pack.SizeBytes ||
            !Convert.ToHexString(sha.GetHashAndReset()).Equals(pack.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new IOException("The pinned UK trial package failed its size or SHA-256 check.");
    }

    /// <summary>
    /// Returns a map from each archive path to the staging file that holds its verified bytes.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>> ExtractVerifiedArchiveAsync(
        string archivePath, string workRoot, UkTrialAssetPack pack, CancellationToken token)
    {
        using var archive = ZipFile.OpenRead(archivePath);
        // An exact count, together with the duplicate check below, means each pinned entry has to
        // appear once.
        if (archive.Entries.Count != pack.Files.Count)
            throw new IOException("The UK trial ZIP has an unexpected entry count.");
        var expected = pack.Files.ToDictionary(file => file.ArchivePath, StringComparer.Ordinal);
        var found = new HashSet<string>(StringComparer.Ordinal);
        var staged = new Dictionary<string, string>(StringComparer.Ordinal);
        var stageDir = Path.Combine(workRoot, "files");
        Directory.CreateDirectory(stageDir);
        foreach (var entry in archive.Entries)
        {
            token.ThrowIfCancellationRequested();
            var name = entry.FullName;
            // Rejects backslashes, a leading slash, colons, empty, "." or ".." segments, names
            // outside the pack, and repeats. It also rejects a declared length that differs from
            // the pin or exceeds MaxExpandedBytes. TryGetValue runs before found.Add, so only
            // known names are recorded.
            if (name.Contains('\\') || name.StartsWith('/') || name.Contains(':') ||
                name.Split('/').Any(part => part is "" or "." or "..") ||
                !expected.TryGetValue(name, out var expectedFile) || !found.Add(name) ||
                entry.Length != expectedFile.SizeBytes || entry.Length > MaxExpandedBytes)
            {
                throw new IOException("The UK trial ZIP contains an invalid or unexpected entry.");
            }
            // Staging names come from the running count, so the first accepted entry becomes
            // "01.dat" and entry names never become paths.
            var outputPath = Path.Combine(stageDir, found.Count.ToString("D2", CultureInfo.InvariantCulture) + ".dat");
            ManagedClient.CheckAncestry(outputPath);
            await using var input = entry.Open();
            await using var output = new FileStream(outputPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                var read = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                if (read == 0) break;
                total += read;
                // Counts the bytes actually decompressed, because the stream may deliver more than
                // the entry's declared Length.
                if (total > expectedFile.SizeBytes)
                    throw new IOException("A UK trial ZIP entry exceeded its pinned size.");
                sha.AppendData(buffer, 0, read);
                await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
            }
            if (total != expectedFile.SizeBytes ||
                !Convert.ToHexString(sha.GetHashAndReset()).Equals(expectedFile.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new IOException("A UK trial ZIP entry failed its pinned size or SHA-256 check.");
            staged.Add(expectedFile.ArchivePath, outputPath);
        }
        // Confirms that every pinned entry was seen.
        if (found.Count != expected.Count)
            throw new IOException("The UK trial ZIP is missing required entries.");
        return staged;
    }

    private static async Task InstallStagedFilesAsync(
        string root,
        string workRoot,
        IReadOnlyDictionary<string, string> staged,
        UkTrialAssetPack pack,
        CancellationToken token)
    {
        // Backups of replaced files go into a folder stamped with the current UTC time to the
        // second.
        var recovery = Path.Combine(root, "UK-Trial-Recovery", "Assets", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss"));
        var managedBase = TestManagedRennetiaBase(root);
        // The managed-base test runs once before any move, so a marker file installed by this loop
        // does not change which files are handled.
        foreach (var item in pack.Files.Where(file => !file.ManagedOnly || managedBase))
        {
            token.ThrowIfCancellationRequested();
            var target = SafeTarget(root, item.RuntimePath);
            // A file that already matches is left in place and gets no backup.
            if (await IsFilePinnedAsync(target, item, token).ConfigureAwait(false)) continue;
            ManagedClient.CheckAncestry(target);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                var backup = SafeTarget(recovery, item.RuntimePath);
                ManagedClient.CheckAncestry(backup);
                Directory.CreateDirectory(Path.GetDirectoryName(backup)!);
                // Overwrite is false, so an existing backup at the same path throws instead of
                // being replaced.
                File.Move(target, backup, false);
            }
            var source = staged[item.ArchivePath];
            try
            {
                File.Move(source, target, false);
            }
            catch
            {
                // If the move failed and the target is gone, the backup is restored before the
                // error is rethrown.
                var backup = SafeTarget(recovery, item.RuntimePath);
                if (!File.Exists(target) && File.Exists(backup)) File.Move(backup, target, false);
                throw;
            }
        }
    }

    /// <summary>
    /// Decides "installed" purely by rehashing each applicable file; the manifest is not read.
    /// </summary>
    private static async Task<bool> IsInstalledAsync(string root, UkTrialAssetPack pack, CancellationToken token)
    {
        var managedBase = TestManagedRennetiaBase(root);
        foreach (var item in pack.Files.Where(file => !file.ManagedOnly || managedBase))
        {
            token.ThrowIfCancellationRequested();
            if (!await IsFilePinnedAsync(SafeTarget(root, item.RuntimePath), item, token).ConfigureAwait(false))
                return false;
        }
        return true;
    }

    private static async Task<bool> IsFilePinnedAsync(
        string path, UkTrialAssetFile item, CancellationToken token)
    {
        ManagedClient.CheckAncestry(path);
        // Checking the length first avoids hashing a file whose size already disqualifies it.
        if (!File.Exists(path) || new FileInfo(path).Length != item.SizeBytes) return false;
        await using var stream = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete,
            64 * 1024, FileOptions.Asynchronous | FileOptions.SequentialScan);
        var hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        return Convert.ToHexString(hash).Equals(item.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: root "C:\R" and relative "addons/a/b.DAT" give "C:\R\addons\a\b.DAT", while "../x"
    /// or "a//b" throws. Adding the separator to the prefix test keeps a sibling such as "C:\R2\x"
    /// from matching "C:\R".
    /// </summary>
    private static string SafeTarget(string root, string relative)
    {
        if (string.IsNullOrWhiteSpace(relative) || Path.IsPathRooted(relative) ||
            relative.Contains(':') || relative.Contains('\\') ||
            relative.Split('/').Any(part => part is "" or "." or ".."))
        {
            throw new IOException("Invalid relative asset path.");
        }
        var fullRoot = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
        var target = Path.GetFullPath(Path.Combine(fullRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!target.StartsWith(fullRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("UK trial asset path escaped its runtime.");
        ManagedClient.CheckAncestry(target);
        return target;
    }

    /// <summary>
    /// The manifest goes to a temporary file first and is then moved over any existing one, so the
    /// file never holds a partial write. The finally step removes the temporary file if the move
    /// did not happen.
    /// </summary>
    private static async Task WriteInstallManifestAsync(string root, UkTrialAssetPack pack, CancellationToken token)
    {
        var path = Path.Combine(root, InstallManifestName);
        ManagedClient.CheckAncestry(path);
        var temp = path + ".tmp-" + Guid.NewGuid().ToString("N");
        var json = JsonSerializer.SerializeToUtf8Bytes(
            new { version = pack.Version, archive_size_bytes = pack.SizeBytes, archive_sha256 = pack.Sha256 });
        try
        {
            await File.WriteAllBytesAsync(temp, json, token).ConfigureAwait(false);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// The presence of either file marks the root as a managed base, and that enables the
    /// ManagedOnly entries.
    /// </summary>
    internal static bool TestManagedRennetiaBase(string root)
        => File.Exists(Path.Combine(root, "LegendarySandbox.dll")) ||
           File.Exists(Path.Combine(root, "LegendaryRennetiaHost.exe"));

    /// <summary>
    /// The archive size must be between 1 byte and 256 MiB, and every hash must be 64 hex digits.
    /// There must be exactly seven files with unique archive paths and sizes of at least 1.
    /// CurrentPack passes: its archive is 125,019,604 bytes and its file sizes sum to 186,362,352,
    /// under MaxExpandedBytes.
    /// </summary>
    private static void ValidatePackDefinition(UkTrialAssetPack pack)
    {
        if (pack.SizeBytes is < 1 or > 256L * 1024 * 1024 ||
            !Regex.IsMatch(pack.Sha256, "^[a-fA-F0-9]{64}$") ||
            pack.Files.Count != 7 ||
            pack.Files.Sum(file => file.SizeBytes) > MaxExpandedBytes ||
            pack.Files.Select(file => file.ArchivePath).Distinct(StringComparer.Ordinal).Count() != pack.Files.Count ||
            pack.Files.Any(file => file.SizeBytes < 1 || !Regex.IsMatch(file.Sha256, "^[a-fA-F0-9]{64}$")))
        {
            throw new InvalidOperationException("The pinned UK trial package definition is invalid.");
        }
    }

    internal static readonly UkTrialAssetPack CurrentPack = new(
        Version,
        ArchiveSizeBytes,
        ArchiveSha256,
    [
        new("HomePoint-Aetheryte-Test/ROM/3/25.DAT",
            "addons/XIPivot/data/DATs/HomePoint-Aetheryte-Test/ROM/3/25.DAT",
            2_196_496,
            "e85b7f2d6117bc66ba670e6b7155c6368eebf6122285de282e209aee74e2f262",
            false),
        new("Mist-Zone275-Test-20261113-r1/ROM/311/115.DAT",
            "addons/XIPivot/data/DATs/Mist-Zone275-Test-20261113-r1/ROM/311/115.DAT",
            262_416,
            "dc6b6eaf16ee1d00aef8df82b68fe03f5139b4c8bc58193839c11d58082dc545",
            false),
        new("Mist-Zone275-Test-20261113-r1/ROM/311/122.DAT",
            "addons/XIPivot/data/DATs/Mist-Zone275-Test-20261113-r1/ROM/311/122.DAT",
            262_416,
            "663433024716efd38b44393e09c7c8ffe233c4bb34e3518028368ace5aabf319",
            false),
        new("Mist-Zone275-Test-20261113-r1/ROM9/0/22.DAT",
            "addons/XIPivot/data/DATs/Mist-Zone275-Test-20261113-r1/ROM9/0/22.DAT",
            182_443_456,
            "ee1e0e0eaaacd81bd8ca8927604e6ff6755addc7e9f243ca00934df0536e7686",
            false),
        new("managed-rennetia/pol.exe", "pol.exe", 1_111_552,
            "4ba106c57b7f3094bb636967dbd12091e5cb4980eda161ee281fa342541737cf", true),
        new("managed-rennetia/LegendarySandbox.dll", "LegendarySandbox.dll", 79_360,
            "081a160354f2cc4c29f3af384b1662eb400ecb82ef7dfb2caadc294afc1177ae", true),
        new("managed-rennetia/LegendaryRennetiaHost.exe", "LegendaryRennetiaHost.exe", 6_656,
            "b71eed257fd50644a711f3abdcb4d08a09e7333f65023d1f91c2ec0680984009", true)
    ]);
}
