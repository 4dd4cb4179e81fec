using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalneVel;

static class OmegaDiagnostics
{
    // Writes the download report as indented JSON; the file is replaced only once it is complete.
    internal static void Save(string path, object report)
    {
        var options = new JsonSerializerOptions { WriteIndented = true };
        options.Converters.Add(new JsonStringEnumConverter());
        var full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full + ".tmp", JsonSerializer.Serialize(report, report.GetType(), options));
        File.Move(full + ".tmp", full, true);
    }
}
