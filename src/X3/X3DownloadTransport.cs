namespace X3;

static class X3DownloadTransport
{
    // No overall time-out: a large file may take long, and a stalled read is LauncherDownloadRecovery's.
    internal static HttpClient CreateClient() => new() { Timeout = Timeout.InfiniteTimeSpan };

    // A file comes over HTTPS, or plain HTTP on this machine only, and never carries user info.
    internal static void Validate(Uri uri)
    {
        var secure = uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
            || (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase) && uri.IsLoopback);
        if (!secure || uri.UserInfo.Length > 0)
            throw new InvalidOperationException("Update file URL is not allowed: " + uri.GetComponents(UriComponents.SchemeAndServer | UriComponents.Path, UriFormat.UriEscaped));
    }
}
