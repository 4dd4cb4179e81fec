namespace X3;

static class X3DownloadTransport
{
    internal static HttpClient CreateClient() => new();
    internal static void Validate(Uri uri) { }
}
