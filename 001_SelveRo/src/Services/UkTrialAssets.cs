/*
 * Declares immutable records for a downloadable asset pack and its files, each with size and
 * SHA-256, plus a version and reused-existing result.
 */
using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;

namespace SelveRo.Services;

internal sealed record UkTrialAssetFile(
    string ArchivePath, string RuntimePath, long SizeBytes, string Sha256,
    bool ManagedOnly = false);
internal sealed record UkTrialAssetPack(string Version, long SizeBytes, string Sha256,
    IReadOnlyList<UkTrialAssetFile> Files);
internal sealed record UkTrialAssetResult(bool ReusedExisting, string Version);
