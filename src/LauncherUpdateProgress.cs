/*
 * Tracks an update run as a size-weighted sum of per-file progress, plus the download speed of the
 * current file. Each file weighs its manifest size, at least 1. Report adds each file's gain to a
 * running total scaled into 0–0.94, and Phase reports later stages with a fraction the caller
 * gives.
 */
using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;

namespace TalneVel
{
    internal sealed class LauncherUpdateProgress
    {
        private readonly Dictionary<string, double> weights;
        private readonly Dictionary<string, double> completed = new(StringComparer.OrdinalIgnoreCase);
        private readonly double totalWeight;
        private double done;
        private string speedFile = "";
        private long speedTick;
        private long speedBytes;
        private double speed;

        internal LauncherUpdateProgress(IEnumerable<LauncherManifestFile> files)
        {
            weights = files.ToDictionary(f => f.Path, f => (double)Math.Max(1L, f.Size), StringComparer.OrdinalIgnoreCase);
            totalWeight = Math.Max(1, weights.Values.Sum());
        }

        internal UpdateProgress Report(LauncherManifestFile file, string stage, long bytes = 0, long size = 0, bool finished = false)
        {
            double portion = size > 0 ? Math.Clamp(bytes / (double)size, 0d, 1d) : 0d;
            // Checking covers 0–0.2 of a file, Downloading 0.2–0.9 and Verifying 0.9–1. For
            // example, 150 of 300 bytes downloaded gives 0.55, so out of a total weight of 400 the
            // overall result is 0.94×165/400 ≈ 0.39.
            double localFraction = finished ? 1d : stage switch
            {
                "Checking" => portion * 0.2,
                "Downloading" => 0.2 + portion * 0.7,
                "Verifying" => 0.9 + portion * 0.1,
                _ => 0d
            };
            double previous = completed.GetValueOrDefault(file.Path);
            // A file's progress never goes backwards, so a report for an earlier stage adds
            // nothing.
            localFraction = Math.Max(previous, localFraction);
            done += weights[file.Path] * (localFraction - previous);
            completed[file.Path] = localFraction;
            var now = Stopwatch.GetTimestamp();
            // Speed resets to zero when the stage is not Downloading, the file changes or the byte
            // count falls; otherwise it is recalculated over windows of at least half a second.
            if (stage != "Downloading" || speedFile != file.Path || bytes < speedBytes)
            {
                speedFile = stage == "Downloading" ? file.Path : "";
                speedTick = now;
                speedBytes = bytes;
                speed = 0;
            }
            else if ((now - speedTick) / (double)Stopwatch.Frequency >= 0.5)
            {
                speed = (bytes - speedBytes) / ((now - speedTick) / (double)Stopwatch.Frequency);
                speedTick = now;
                speedBytes = bytes;
            }
            return new UpdateProgress(completed.Count, weights.Count, stage, Math.Min(0.94, 0.94 * done / totalWeight), file.Path, bytes, size, speed);
        }

        internal UpdateProgress Phase(string stage, double fraction)
        {
            return new UpdateProgress(weights.Count, weights.Count, stage, fraction, "", 0L, 0L, 0);
        }
    }
}
