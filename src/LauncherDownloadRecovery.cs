/*
 * Turns a stalled read into a TimeoutException and a dropped connection into a
 * DownloadInterruptedException, then retries a whole download attempt only on the latter, pausing
 * between tries. The attempt limit comes from LauncherSoftwareDownload for the given token.
 */
namespace TalneVel;

internal sealed class DownloadInterruptedException : IOException
{
    // Carries the transient I/O condition into the countdown retry path.
    internal DownloadInterruptedException(string message, Exception? inner = null) : base(message, inner) { }
}

internal static class LauncherDownloadRecovery
{
    // Detects a stream that stopped sending bytes without cutting off normal slow progress.
    internal static async Task<int> ReadAsync(Stream stream, Memory<byte> buffer, CancellationToken token, TimeSpan? idleLimit = null)
    {
        using CancellationTokenSource idle = CancellationTokenSource.CreateLinkedTokenSource(token);
        // Each call gets a fresh linked source, so the idle timer, 30 seconds by default, covers
        // only this single read.
        idle.CancelAfter(idleLimit ?? TimeSpan.FromSeconds(30));
        try
        {
            return await stream.ReadAsync(buffer, idle.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reached only when the idle timer fired; a caller cancel keeps its
            // OperationCanceledException.
            throw new TimeoutException("Download stopped receiving data.");
        }
        catch (IOException exception)
        {
            throw new DownloadInterruptedException("Download connection interrupted.", exception);
        }
    }

    // Reuses pause, cancellation, countdown, and limit handling for retryable network losses.
    internal static async Task RunAsync(Func<Task> attempt, Action<int> retry, CancellationToken token, TimeSpan? delay = null)
    {
        int limit = LauncherSoftwareDownload.NetworkRetryLimitFor(token);
        for (int completed = 0; ; completed++)
        {
            try
            {
                await attempt().ConfigureAwait(false);
                return;
            }
            catch (DownloadInterruptedException) when (completed < limit - 1)
            {
                // Passes the attempts left: with limit 3, the first and second failures report 2
                // and 1, and the third is rethrown.
                retry(limit - completed - 1);
                await Task.Delay(delay ?? TimeSpan.FromSeconds(5), token).ConfigureAwait(false);
            }
        }
    }
}
