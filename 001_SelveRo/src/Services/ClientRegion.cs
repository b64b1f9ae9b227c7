using System.Text.Json;

namespace SelveRo.Services;

public static partial class ClientRegion
{
    public static ClientRegionCheck Inspect(string? game)
    {
        if (string.IsNullOrWhiteSpace(game))
            return new(GameRegion.Unknown, ClientRegionStatus.MissingPath);
        if (!Directory.Exists(game))
            return new(GameRegion.Unknown, ClientRegionStatus.InvalidPath);
        string identity = Path.Combine(game, IdentityFile);
        if (!File.Exists(identity))
            return InspectRegistrations(game, ReadRegistrations());

        // A managed copy is registered by its own stamp, which must match its completion record.
        try
        {
            var stamp = JsonSerializer.Deserialize<ClientIdentity>(File.ReadAllText(identity));
            string complete = File.ReadAllText(Path.Combine(game, ".complete")).Trim();
            if (stamp is not null && Enum.TryParse<GameRegion>(stamp.Region, out var region)
                && region is GameRegion.US or GameRegion.EU
                && string.Equals(stamp.ManifestSha256, complete, StringComparison.OrdinalIgnoreCase))
                return new(region, ClientRegionStatus.Registered);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
        return new(GameRegion.Unknown, ClientRegionStatus.InvalidManagedIdentity);
    }
}
