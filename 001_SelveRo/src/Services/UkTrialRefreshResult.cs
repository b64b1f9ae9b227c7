namespace SelveRo.Services
{
    /// <summary>
    /// Immutable result; records compare equal only when all five values match.
    /// </summary>
    public sealed record UkTrialRefreshResult(
        bool ReusedExistingRuntime,
        int FilesCopied,
        int JunctionsCreated,
        string RuntimePath,
        string Message);
}
