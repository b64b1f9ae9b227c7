namespace SelveRo.Models;

public sealed class PortalCharacterRow
{
    public int CharId { get; init; }
    public string Name { get; init; } = "";
    public string JobLine { get; init; } = "";
    public string Zone { get; init; } = "";
    public string Detail { get; init; } = "";
    public bool Online { get; init; }
    public bool Jailed { get; init; }
    public bool CanRescue { get; init; }
    public bool CanWarp { get; init; }
    public string RescueLabel { get; init; } = "";
}

public sealed class PortalStatus
{
    public bool Reachable { get; init; }
    public int Online { get; init; }
    public string Headline { get; init; } = "";
    public string Detail { get; init; } = "";
}

public sealed class PortalWarpDest
{
    public string Key { get; init; } = "";
    public string Name { get; init; } = "";
}
