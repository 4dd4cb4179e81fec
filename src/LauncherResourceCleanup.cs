/*
 * Cleans up after an update by removing leftover ".download" markers and empty folders, checking
 * every manifest path through SafePath first. AfterUpdate does nothing while the game is running.
 * Otherwise it deletes each entry's marker, unless the manifest itself lists that name, and prunes
 * empty parents of entries flagged Remove. IO and access errors for one entry are ignored, so the
 * remaining entries still run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TalneVel
{
    internal static class LauncherResourceCleanup
    {
        internal static string SafePath(string root, string relative)
        {
            // The trailing separator makes the prefix test match whole folder names; without it,
            // root C:\Game would accept C:\GameX\file.
            var clientRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Rejects "a//b", "./x", "../x" and "C:x"; an empty string splits to one empty part
            // and is rejected too.
            if (Path.IsPathRooted(relative) || relative.Contains(':') || relative.Replace('\\', '/').Split('/').Any(part => part.Length == 0 || part == "." || part == ".."))
                throw new IOException("Invalid cleanup path.");
            var full = Path.GetFullPath(Path.Combine(clientRoot, relative));
            if (!full.StartsWith(clientRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Cleanup path escapes client directory.");
            // Walks from the target through every ancestor up to the drive, so a reparse point
            // anywhere raises. Paths that don't exist are skipped, since they cannot be links.
            for (var current = full; current != null; current = Path.GetDirectoryName(current))
            {
                try
                {
                    if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Cleanup cannot follow symbolic links.");
                }
                catch (FileNotFoundException) { }
                catch (DirectoryNotFoundException) { }
            }
            return full;
        }

        internal static void AfterUpdate(string root, IEnumerable<LauncherManifestFile> files)
        {
            if (LauncherAppearance.IsGameRunning(root)) return;
            var list = files.ToList();
            // Backslashes are normalized and case is ignored, so "Data\x.download" matches
            // "data/X.download".
            var active = new HashSet<string>(list.Select(f => f.Path.Replace('\\', '/')), StringComparer.OrdinalIgnoreCase);
            foreach (var file in list)
            {
                try
                {
                    var marker = file.Path + ".download";
                    if (!active.Contains(marker.Replace('\\', '/')))
                    {
                        var markerPath = SafePath(root, marker);
                        if (File.Exists(markerPath)) File.Delete(markerPath);
                    }
                    // Only the empty parent folders are removed here; the entry's own file is not
                    // deleted by this method.
                    if (file.Remove) PruneEmptyParents(root, file.Path);
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }

        internal static void PruneEmptyParents(string root, string relative)
        {
            var boundary = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var fileParent = Path.GetDirectoryName(SafePath(root, relative));
            // Never deletes the root itself; missing folders are stepped over, and the walk stops
            // at the first non-empty one.
            while (fileParent != null && !fileParent.Equals(boundary, StringComparison.OrdinalIgnoreCase))
            {
                if (!Directory.Exists(fileParent)) { fileParent = Path.GetDirectoryName(fileParent); continue; }
                if (Directory.EnumerateFileSystemEntries(fileParent).Any()) break;
                // A non-recursive delete throws rather than removing content that appeared after
                // the emptiness check.
                Directory.Delete(fileParent, false);
                fileParent = Path.GetDirectoryName(fileParent);
            }
        }
    }
}
