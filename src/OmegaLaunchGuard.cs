using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace TalneVel;

sealed record OmegaLaunchVerification(string ManifestVersion, string ClientRootSha256, IReadOnlyList<string> Signals);

static class OmegaLaunchGuard
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

    // The client's security check, then the attestation server's consent:
    // "ATTEST <login> <manifest version> <client root sha256> <signals>" answered by "ACCEPT" or "REFUSE <reason>".
    internal static OmegaLaunchVerification VerifyAndAttest(string clientDir, string login, string host, int port)
    {
        var manifest = OmegaSecurityManifestVerifier.Verify(clientDir, Environment.ProcessPath ?? Application.ExecutablePath);
        if (!manifest.Passed)
            throw new InvalidOperationException("Client security check failed: " +
                string.Join(", ", manifest.Violations.Select(v => $"{v.Path} ({v.Reason})")) + ".");
        var signals = Signals();
        var answer = Request(host, port,
            $"ATTEST {login} {Uri.EscapeDataString(manifest.ManifestVersion)} {manifest.ClientRootSha256} {(signals.Count > 0 ? string.Join(",", signals) : "-")}");
        if (answer != "ACCEPT")
            throw new InvalidOperationException("The attestation server refused the client" +
                (answer.StartsWith("REFUSE ", StringComparison.Ordinal) ? $" ({answer.Substring(7)})." : "."));
        return new(manifest.ManifestVersion, manifest.ClientRootSha256, signals);
    }

    private static List<string> Signals()
    {
        var signals = new List<string> { "catalog=" + OmegaAutomationCatalog.Version };
        if (Debugger.IsAttached) signals.Add("debugger");
        return signals;
    }

    private static string Request(string host, int port, string line)
    {
        try
        {
            using var tcp = new TcpClient();
            if (!tcp.ConnectAsync(host, port).Wait(Timeout))
                throw new TimeoutException();
            tcp.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
            var stream = tcp.GetStream();
            var bytes = Encoding.UTF8.GetBytes(line + "\n");
            stream.Write(bytes, 0, bytes.Length);
            return new StreamReader(stream, new UTF8Encoding(false)).ReadLine() ?? "";
        }
        catch (Exception ex) when (ex is AggregateException or SocketException or IOException or TimeoutException)
        {
            throw new InvalidOperationException("The attestation server is unreachable.", ex);
        }
    }
}
