using System.Diagnostics;

namespace TalneVel;

static class OmegaRuntimeMonitor
{
    // Keeps the module lease while the game runs; when it ends, releases it and records ClientExit.
    internal static void Start(Process process, string clientDir, string manifestVersion, OmegaModuleLease lease)
    {
        new Thread(() =>
        {
            int? exitCode = null;
            try
            {
                process.WaitForExit();
                exitCode = process.ExitCode;
            }
            catch (Exception)
            {
            }
            finally
            {
                lease.Dispose();
                OmegaDiagnosticJournal.Record(DiagnosticOperation.ClientExit, exitCode: exitCode);
            }
        }) { IsBackground = true, Name = "Omega runtime monitor " + manifestVersion }.Start();
    }
}
