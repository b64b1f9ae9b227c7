namespace SelveRo.Services;

public static class Constants
{
    public const string AshitaClient = "Ashita";
    public const string RennetiaClient = "Rennetia";
}

public enum GameRegion { Unknown, US, EU, JP }

public enum ClientRegionStatus
{
    Registered,
    NoRegistration,
    Registration64Only,
    ConflictingRegistrations,
    DifferentRegisteredFolder,
    InvalidManagedIdentity,
    MissingPath,
    InvalidPath
}

public enum AshitaEdition { None, V3, V4 }
