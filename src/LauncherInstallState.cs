/*
 * Stores the launcher's install root as a one-line text file under the local application data
 * folder, and decides whether a directory looks like an install. A directory counts as usable when
 * it holds MiniLauncher.ini or an RF_Onlinine_Client subfolder. ReadInstallRoot applies that same
 * check, so a saved path that no longer qualifies reads back as null. NormalizeSelectedRoot and
 * TryResolveRootFromRuntime both map a path inside the client tree up to the install root.
 */
using System;
using System.IO;

namespace TalneVel
{
    // Persists the chosen install root in %LocalAppData%.
    internal static class LauncherInstallState
    {
        private const string ProductFolder = "RF Omega Protocol X3";
        private const string RootFileName = "launcher-root.txt";

        /// <summary>
        /// Recomputed on each access; the folder is only created when SaveInstallRoot runs.
        /// </summary>
        private static string StateDir =>
            Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                ProductFolder);

        private static string RootFilePath => Path.Combine(StateDir, RootFileName);

        public static string ReadInstallRoot()
        {
            // Any failure, including an IO error or a path GetFullPath rejects, returns null, the
            // same as having no saved root.
            try
            {
                if (!File.Exists(RootFilePath)) return null;
                // Trim drops a trailing newline or spaces, for example from a hand-edited file.
                var saved = File.ReadAllText(RootFilePath).Trim();
                return IsUsableRoot(saved) ? Path.GetFullPath(saved) : null;
            }
            catch
            {
                return null;
            }
        }

        public static void SaveInstallRoot(string root)
        {
            try
            {
                // Relative input is resolved against the current directory at save time, so the
                // file always holds an absolute path.
                root = Path.GetFullPath(root);
                Directory.CreateDirectory(StateDir);
                File.WriteAllText(RootFilePath, root);
            }
            catch
            {
                // Non-fatal: the launcher can still run without persistence.
            }
        }

        public static string NormalizeSelectedRoot(string root)
        {
            // No try/catch here, so a path GetFullPath rejects reaches the caller. Example:
            // C:\Game\RF_Onlinine_Client\LauncherRuntime and C:\Game\RF_Onlinine_Client both
            // become C:\Game; any other path comes back as its full form, unchecked for usability.
            var info = new DirectoryInfo(Path.GetFullPath(root));
            if (info.Name.Equals("LauncherRuntime", StringComparison.OrdinalIgnoreCase)
                && info.Parent?.Name.Equals("RF_Onlinine_Client", StringComparison.OrdinalIgnoreCase) == true
                && info.Parent.Parent != null)
            {
                return info.Parent.Parent.FullName;
            }

            if (info.Name.Equals("RF_Onlinine_Client", StringComparison.OrdinalIgnoreCase)
                && info.Parent != null)
            {
                return info.Parent.FullName;
            }

            return info.FullName;
        }

        public static bool IsUsableRoot(string root)
        {
            if (string.IsNullOrWhiteSpace(root)) return false;
            var full = Path.GetFullPath(root);
            return File.Exists(Path.Combine(full, "MiniLauncher.ini")) ||
                   Directory.Exists(Path.Combine(full, "RF_Onlinine_Client"));
        }

        public static string TryResolveRootFromRuntime(string baseDir)
        {
            try
            {
                // Only a base folder named LauncherRuntime qualifies, and the folder between it
                // and the candidate root can have any name.
                var info = new DirectoryInfo(Path.GetFullPath(baseDir));
                if (!info.Name.Equals("LauncherRuntime", StringComparison.OrdinalIgnoreCase))
                    return null;
                var root = info.Parent?.Parent;
                // A missing grandparent passes null, which IsUsableRoot rejects before
                // root.FullName is read.
                return IsUsableRoot(root?.FullName) ? root.FullName : null;
            }
            catch
            {
                return null;
            }
        }
    }
}
