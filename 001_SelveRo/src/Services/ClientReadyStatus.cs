/*
 * Immutable snapshot, set only through init, of whether the game can be launched and which update
 * or setup message to show.
 */
namespace SelveRo.Services;

public sealed class ClientReadyStatus
{
    public bool CanPlay { get; init; }

    public string Title { get; init; } = "";
    public string Body { get; init; } = "";
    public string VersionLabel { get; init; } = "";
    public bool UpdateNeeded { get; init; }
    public bool SetupNeeded { get; init; }
    public string PlayReason { get; init; } = "";
    public int PendingFiles { get; init; }
}
