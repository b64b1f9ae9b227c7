/*
 * Checks that the separate client's folders hold the two C++ runtime DLLs with exactly the listed
 * SHA-256 hashes, throwing a setup message otherwise.
 */
namespace SelveRo.Services;

public static class ManagedNativeRuntime
{
    /// <summary>
    /// The values are compared to FrozenClientRestore.Hash with ordinal !=, so both must use the
    /// same hex casing.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Hashes = new Dictionary<string, string>
    {
        ["msvcp140.dll"] = "400AA17DEEAA4C051CB94131CA31AA1FCD5A25A39129EBC53B970B96594495FE",
        ["vcruntime140.dll"] = "D097EA772560718F27C24D3E5788072B6ABF8A8DADC3CEE4335D7A7E52D9601D"
    };

    public static void Validate(string kind, string? runtime)
    {
        if (kind is not "Ashita" and not "Rennetia") throw new ArgumentException("Unknown client.", nameof(kind));
        if (string.IsNullOrWhiteSpace(runtime)) throw new IOException("Run Set up / Repair Legendary to prepare your separate client.");
        // Ashita is checked in its root and in ffxi-bootmod, while Rennetia is checked in its root
        // only.
        foreach (string directory in kind == "Ashita" ? new[] { runtime, Path.Combine(runtime, "ffxi-bootmod") } : new[] { runtime })
            foreach (var expected in Hashes)
            {
                string path = Path.Combine(directory, expected.Key);
                ManagedClient.CheckAncestry(path);
                if (!File.Exists(path) || FrozenClientRestore.Hash(path) != expected.Value)
                    throw new IOException("A required support file for the separate " + kind + " client is missing or changed (" + expected.Key + "). Run Settings > Folders > Set up / Repair Legendary, then try Play again.");
            }
    }
}
