using System.Diagnostics;

namespace TalneVel;

static class OmegaProcessGuard
{
    internal static void EnsureAllowed() { throw new NotImplementedException(); }
}

sealed record OmegaLaunchVerification(string ManifestVersion, string ClientRootSha256, IReadOnlyList<string> Signals);

static class OmegaLaunchGuard
{
    internal static OmegaLaunchVerification VerifyAndAttest(string clientDir, string login, string host, int port) { throw new NotImplementedException(); }
}

static class OmegaPassSession
{
    internal static string Derive(uint accountSerial, uint[] worldMasterKey) { throw new NotImplementedException(); }
}

sealed class OmegaModuleLease : IDisposable
{
    internal static OmegaModuleLease Acquire(string clientDir, OmegaLaunchVerification verification) { throw new NotImplementedException(); }
    internal OmegaModuleLease Transfer() { throw new NotImplementedException(); }
    public void Dispose() { }
}

static class OmegaRuntimeMonitor
{
    internal static void Start(Process process, string clientDir, string manifestVersion, OmegaModuleLease lease) { throw new NotImplementedException(); }
}
