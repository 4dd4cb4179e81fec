// Part of the download server's replacement: serves a client folder over HTTP on 127.0.0.1, with the
// launcher's manifests. CLIENT_DIR/variants/standard/P and CLIENT_DIR/variants/classic/P become the
// Vanilla and Classic variants of the client file P. Files are read from disk at each request
// (Range requests honoured); the manifests are built once, at Start.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OmegaStubs;

public sealed class DownloadServer : IDisposable
{
    public const string Version = "local-1";
    private const string ReleaseFileName = "RF Omega Protocol Launcher.exe";
    private static readonly string[] VariantFolders = ["standard", "classic"];
    private readonly string clientDir;
    private readonly string? launcherExe;
    private TcpListener? listener;

    // clientDir: the folder served as the client; launcherExe: the launcher release (and the security manifest's launcher).
    public DownloadServer(string clientDir, string? launcherExe = null)
    {
        this.clientDir = Path.GetFullPath(clientDir);
        this.launcherExe = launcherExe is null ? null : Path.GetFullPath(launcherExe);
    }

    public int Port { get; private set; }
    public string ManifestUrl => $"http://127.0.0.1:{Port}/launcher/manifest.json";
    public string LauncherManifestUrl => $"http://127.0.0.1:{Port}/launcher/launcher.json";
    // The client manifest served at /launcher/manifest.json (built at Start; may be replaced).
    public string ManifestJson { get; set; } = "";
    // Each request served: "PATH" or "PATH RANGE".
    public ConcurrentQueue<string> Requests { get; } = new();

    public DownloadServer Start(int port = 0)
    {
        if (launcherExe is not null)
            SecurityManifestBuilder.Write(clientDir, launcherExe, Version, path => !IsVariant(path) && !HasVariant(path));
        ManifestJson = BuildManifest();
        listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        Port = ((IPEndPoint)listener.LocalEndpoint).Port;
        _ = AcceptAsync(listener);
        return this;
    }

    public void Stop()
    {
        listener?.Stop();
        listener = null;
    }

    public void Dispose() => Stop();

    private string BuildManifest()
    {
        var files = Directory.EnumerateFiles(clientDir, "*", SearchOption.AllDirectories)
            .Select(path => SecurityManifestBuilder.Relative(clientDir, path))
            .Where(path => !IsVariant(path) && !path.StartsWith(".launcher-", StringComparison.Ordinal))
            .OrderBy(path => path, StringComparer.Ordinal)
            .Select(path => Entry(path, path) with
            {
                Vanilla = VariantEntry(path, "standard"),
                Classic = VariantEntry(path, "classic")
            })
            .ToList();
        return Serialize(new { Version, Files = files });
    }

    private ManifestFile? VariantEntry(string path, string folder) =>
        File.Exists(Path.Combine(clientDir, "variants", folder, path)) ? Entry(path, "variants/" + folder + "/" + path) : null;

    private ManifestFile Entry(string path, string served)
    {
        var full = Path.Combine(clientDir, served);
        return new(path, SecurityManifestBuilder.Sha256(full), "files/" + Escape(served), new FileInfo(full).Length);
    }

    private static bool IsVariant(string path) => path.StartsWith("variants/", StringComparison.Ordinal);

    private bool HasVariant(string path) => VariantFolders.Any(folder => File.Exists(Path.Combine(clientDir, "variants", folder, path)));

    private string? BuildRelease() => launcherExe is null ? null : Serialize(new
    {
        Version,
        FileName = ReleaseFileName,
        Url = "release/" + Escape(ReleaseFileName),
        Sha256 = SecurityManifestBuilder.Sha256(launcherExe),
        Size = new FileInfo(launcherExe).Length
    });

    private static string Escape(string path) => string.Join("/", path.Split('/').Select(Uri.EscapeDataString));

    private static string Serialize(object value) =>
        JsonSerializer.Serialize(value, new JsonSerializerOptions { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull });

    private async Task AcceptAsync(TcpListener active)
    {
        while (true)
        {
            TcpClient client;
            try
            {
                client = await active.AcceptTcpClientAsync();
            }
            catch (Exception ex) when (ex is ObjectDisposedException or SocketException or InvalidOperationException)
            {
                return;
            }
            _ = Task.Run(() => Serve(client));
        }
    }

    private void Serve(TcpClient client)
    {
        using (client)
        {
            try
            {
                using var stream = client.GetStream();
                var reader = new StreamReader(stream, Encoding.ASCII, false, 1);
                var requestLine = reader.ReadLine()?.Split(' ');
                string? range = null;
                for (var line = reader.ReadLine(); !string.IsNullOrEmpty(line); line = reader.ReadLine())
                    if (line.StartsWith("Range:", StringComparison.OrdinalIgnoreCase))
                        range = line.Substring(6).Trim();
                if (requestLine is not { Length: 3 }) return;
                var path = Uri.UnescapeDataString(requestLine[1].Split('?')[0]);
                Requests.Enqueue(range is null ? path : path + " " + range);
                Respond(stream, path, range);
            }
            catch (IOException)
            {
                // The client went away.
            }
        }
    }

    private void Respond(Stream stream, string path, string? range)
    {
        if (path == "/launcher/manifest.json")
        {
            Send(stream, "200 OK", Encoding.UTF8.GetBytes(ManifestJson));
            return;
        }
        if (path == "/launcher/launcher.json" && BuildRelease() is { } release)
        {
            Send(stream, "200 OK", Encoding.UTF8.GetBytes(release));
            return;
        }
        var file = path.StartsWith("/launcher/files/", StringComparison.Ordinal) ? ServedFile(path.Substring("/launcher/files/".Length))
            : path.StartsWith("/launcher/release/", StringComparison.Ordinal) ? launcherExe
            : null;
        if (file is null || !File.Exists(file))
        {
            Send(stream, "404 Not Found", []);
            return;
        }
        using var content = File.OpenRead(file);
        var length = content.Length;
        long from = 0, to = length - 1;
        if (range is not null && range.StartsWith("bytes=", StringComparison.Ordinal) && !range.Contains(','))
        {
            var bounds = range.Substring(6).Split('-');
            // HTTP reads bytes=-500 as the last 500 bytes, but here the empty start fails to parse
            // and the request gets 416. Only ranges with a numeric start, such as bytes=100- or
            // bytes=100-199, are served as 206.
            if (!long.TryParse(bounds[0], out from) || from >= length)
            {
                Send(stream, "416 Range Not Satisfiable", [], $"Content-Range: bytes */{length}\r\n");
                return;
            }
            if (bounds.Length > 1 && long.TryParse(bounds[1], out var end)) to = Math.Min(end, length - 1);
            content.Position = from;
            WriteHead(stream, "206 Partial Content", to - from + 1, $"Content-Range: bytes {from}-{to}/{length}\r\n");
        }
        else
        {
            WriteHead(stream, "200 OK", length, "");
        }
        var buffer = new byte[64 * 1024];
        for (var left = to - from + 1; left > 0;)
        {
            var read = content.Read(buffer, 0, (int)Math.Min(buffer.Length, left));
            if (read == 0) break;
            stream.Write(buffer, 0, read);
            left -= read;
        }
    }

    private string? ServedFile(string relative)
    {
        var root = clientDir.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(root, relative));
        return full.StartsWith(root, StringComparison.Ordinal) ? full : null;
    }

    private static void Send(Stream stream, string status, byte[] body, string headers = "")
    {
        WriteHead(stream, status, body.Length, headers);
        stream.Write(body, 0, body.Length);
    }

    private static void WriteHead(Stream stream, string status, long length, string headers)
    {
        var head = $"HTTP/1.1 {status}\r\nContent-Length: {length}\r\nAccept-Ranges: bytes\r\n{headers}Connection: close\r\n\r\n";
        var bytes = Encoding.ASCII.GetBytes(head);
        stream.Write(bytes, 0, bytes.Length);
    }

    private sealed record ManifestFile(string Path, string Sha256, string Url, long Size)
    {
        public ManifestFile? Vanilla { get; init; }
        public ManifestFile? Classic { get; init; }
    }
}
