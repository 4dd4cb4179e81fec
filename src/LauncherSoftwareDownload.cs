namespace TalneVel;

static class LauncherSoftwareDownload
{
    /// <summary>
    /// Always 3; the token does not affect the limit.
    /// </summary>
    internal static int NetworkRetryLimitFor(CancellationToken token) => 3;
}
