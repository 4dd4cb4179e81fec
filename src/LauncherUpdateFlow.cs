/*
 * Runs the self-update check before and after the main update unless the run is appearance-only;
 * if either check returns true, it stops with false and skips verification.
 */
using System;
    using System.Threading.Tasks;

namespace TalneVel
{
    internal static class LauncherUpdateFlow
    {
        internal static async Task<bool> RunAsync(
            bool appearanceOnly,
            Func<Task<bool>> selfUpdate,
            Func<Task> update,
            Func<Task> verify)
        {
            if (!appearanceOnly && await selfUpdate())
            {
                return false;
            }
            await update();
            if (!appearanceOnly && await selfUpdate())
            {
                return false;
            }
            await verify();
            return true;
        }
    }
}
