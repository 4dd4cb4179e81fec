/*
 * Keeps one process-wide record of the current download for diagnostics, behind a single lock so
 * writers and readers on other threads only ever see whole records. Begin resets the clock and
 * record, Record replaces it on each progress report, Fail stamps the exception type onto the
 * latest record, and Snapshot returns a copy whose elapsed time is computed when it is read.
 */
using System;
    using System.IO;
    using System.Linq;

namespace TalneVel
{
    internal sealed record DownloadDiagnostic(
        DateTimeOffset StartedAt,
        DateTimeOffset UpdatedAt,
        string Stage,
        string FileName,
        long FileBytes,
        long FileSize,
        double Fraction,
        double BytesPerSecond,
        double ElapsedSeconds,
        string? ErrorType);

    internal static class LauncherDownloadDiagnostics
    {
        private static readonly object Gate = new();
        /// <summary>
        /// Until Begin is first called, elapsed times count from type initialisation.
        /// </summary>
        private static DateTimeOffset started = DateTimeOffset.UtcNow;
        private static DownloadDiagnostic? current;

        internal static void Begin()
        {
            lock (Gate)
            {
                started = DateTimeOffset.UtcNow;
                current = new(started, started, "Starting", "", 0, 0, 0, 0, 0, null);
            }
        }

        internal static void Record(UpdateProgress progress)
        {
            lock (Gate)
            {
                var now = DateTimeOffset.UtcNow;
                // Backslashes become slashes so the last path segment is found on any platform;
                // then only letters, digits, dot, underscore, hyphen and space are kept, up to 120
                // characters, so C:\data\a$b.pak becomes ab.pak.
                var name = Path.GetFileName(progress.FileName.Replace('\\', '/'));
                name = new string(name.Where(c => char.IsLetterOrDigit(c) || "._- ".Contains(c)).Take(120).ToArray());
                current = new(started, now, progress.Message, name, progress.FileBytes, progress.FileSize, progress.Fraction, progress.BytesPerSecond, (now - started).TotalSeconds, null);
            }
        }

        internal static void Fail(Exception error)
        {
            lock (Gate)
            {
                if (current != null)
                {
                    current = current with { UpdatedAt = DateTimeOffset.UtcNow, ErrorType = error.GetType().Name };
                }
            }
        }

        internal static DownloadDiagnostic? Snapshot()
        {
            lock (Gate)
            {
                if (current == null)
                {
                    return null;
                }
                // Elapsed time keeps running while the download is live, and freezes at the last
                // update once it has failed or reached Ready.
                var end = current.ErrorType is null && current.Stage != "Ready" ? DateTimeOffset.UtcNow : current.UpdatedAt;
                return current with { ElapsedSeconds = (end - started).TotalSeconds };
            }
        }
    }
}
