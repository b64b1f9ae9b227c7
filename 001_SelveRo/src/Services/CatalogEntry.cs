namespace SelveRo.Services;

public sealed class CatalogEntry
{
    public string Id { get; init; } = "";
    public string Title { get; init; } = "";
    public string Summary { get; init; } = "";
    public string Kind { get; init; } = "";
    public string Category { get; init; } = "";
    public string Client { get; init; } = "";
    public string Source { get; init; } = "";
    public string Repo { get; init; } = "";
    public string Branch { get; init; } = "";
    public bool Recommended { get; init; }
    public bool Official { get; init; }
}
