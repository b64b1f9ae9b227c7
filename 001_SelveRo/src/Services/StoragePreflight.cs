/*
 * Checks that each drive has room before a large job: requirements are grouped by the root of
 * their full path, ignoring case, and each group's total plus Reserve is compared with that
 * drive's free space.
 */
namespace SelveRo.Services;

/// <summary>Checks volumes before a multi-gigabyte client job starts.</summary>
public static class StoragePreflight
{
    public const long Reserve = 512L << 20;

    public static void Ensure(
        IEnumerable<(string Path, long Needed)> requirements,
        Func<string, long>? available = null)
    {
        available ??= root => new DriveInfo(root).AvailableFreeSpace;
        foreach (var volume in requirements.GroupBy(
                     item => Path.GetPathRoot(Path.GetFullPath(item.Path)),
                     StringComparer.OrdinalIgnoreCase))
        {
            // Negative needs count as zero and overflow throws. Example: 3 GB and 1 GB on C: need
            // 4,536,870,912 bytes, reported as 4.5 GB.
            var needed = checked(volume.Sum(item => Math.Max(0, item.Needed)) + Reserve);
            var free = available(volume.Key);
            if (free < needed)
                throw new IOException($"Not enough space on {volume.Key}. Setup needs about " +
                    $"{needed / 1_000_000_000.0:0.0} GB free, including working space; " +
                    $"{free / 1_000_000_000.0:0.0} GB is available. Free space and resume setup.");
        }
    }
}
