namespace SelveRo.Services;

public static class DownloadSource
{
    /// <summary>Remote feeds use HTTPS, or plain HTTP to this machine only (the rule ClientDownload applies).</summary>
    public static void ValidateRemote(string source)
    {
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri) || !string.IsNullOrEmpty(uri.UserInfo)
            || (uri.Scheme != Uri.UriSchemeHttps && (uri.Scheme != Uri.UriSchemeHttp || !uri.IsLoopback)))
            throw new IOException("Update sources require HTTPS (or a local test server).");
    }
}
