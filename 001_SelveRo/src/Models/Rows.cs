namespace SelveRo.Models;

public sealed class SavedLoginRow
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Account { get; init; } = "";
    public string JobLine { get; init; } = "";
    public bool HasJobLine { get; init; }
    public string ZoneLine { get; init; } = "";
    public bool HasZoneLine { get; init; }
    public string Initial { get; init; } = "";
    public bool IsSelected { get; init; }
    public int CharId { get; init; }
    public bool CanUnstick { get; init; }
    public bool CanWarp { get; init; }
}

public sealed class AddonRow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Status { get; init; } = "";
    public string PrimaryLabel { get; init; } = "";
    public bool ShowPrimary { get; init; }
    public bool ShowOpen { get; init; }
    public string Folder { get; init; } = "";
    public bool Official { get; init; }
    public string Category { get; init; } = "";
    public string Source { get; init; } = "";
    public bool Recommended { get; init; }
    public bool Installed { get; init; }
    public bool Autoload { get; init; }
    public bool ShowAutoload { get; init; }
    public bool AutoloadLocked { get; init; }
}

public sealed class PivotOverlayRow
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public bool Enabled { get; init; }
    public bool Locked { get; init; }
    public bool Present { get; init; }
    public string? ActionLabel { get; init; }
}
