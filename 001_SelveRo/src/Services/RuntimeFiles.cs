/*
 * Records for a runtime manifest: its schema, client and per-file hash, size and preserve flag.
 */
namespace SelveRo.Services;

public sealed record RuntimeFile(string Path, string Sha256, long Size, bool PreserveExisting);
public sealed record RuntimeManifest(int Schema, string Client, List<RuntimeFile> Files);
