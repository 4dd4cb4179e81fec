// Replacement for the MiniLauncher library's ini helper (outside code that can't be had here):
// reads and writes "[Section]" / "Key=Value" files, keeping every other section, key and line.
using System.Globalization;

namespace MiniLauncher.Helper;

public sealed class IniDocument
{
    private readonly string path;
    private readonly List<string> lines;

    public IniDocument(string path)
    {
        this.path = path;
        lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : [];
    }

    public string Read(string section, string key, string fallback)
    {
        var index = Find(section, key);
        return index < 0 ? fallback : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
    }

    public int ReadInt(string section, string key, int fallback) =>
        int.TryParse(Read(section, key, ""), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    public double ReadDouble(string section, string key, double fallback) =>
        double.TryParse(Read(section, key, ""), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;

    public void Write(string section, string key, string value)
    {
        var index = Find(section, key);
        if (index >= 0)
        {
            lines[index] = key + "=" + value;
            return;
        }
        var start = lines.FindIndex(l => IsSection(l, section));
        if (start < 0)
        {
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
            return;
        }
        var end = start + 1;
        while (end < lines.Count && !lines[end].TrimStart().StartsWith("[")) end++;
        while (end > start + 1 && lines[end - 1].Trim().Length == 0) end--;
        lines.Insert(end, key + "=" + value);
    }

    public void Save() => File.WriteAllLines(path, lines);

    private int Find(string section, string key)
    {
        var inSection = false;
        for (var i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith("["))
                inSection = IsSection(line, section);
            else if (inSection && line.IndexOf('=') > 0 && line.Substring(0, line.IndexOf('=')).Trim().Equals(key, StringComparison.OrdinalIgnoreCase))
                return i;
        }
        return -1;
    }

    private static bool IsSection(string line, string section) =>
        line.Trim().Equals("[" + section + "]", StringComparison.OrdinalIgnoreCase);
}
