using System.Text.Json;

namespace X3;

sealed class X3Preferences
{
    public string Language { get; set; } = "RU";
    public bool CompactLauncher { get; set; }
    public bool FullLauncherRestored { get; set; }
    public bool RememberLogin { get; set; }
    public bool RememberPassword { get; set; }
    public string Login { get; set; } = "";
    public bool MinimizeOnPlay { get; set; }
    public string InterfaceStyle { get; set; } = "omega";
    public string GraphicsPackage { get; set; } = "enhanced";
    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RF Omega Protocol X3", "x3-preferences.json");

    // Reads the saved preferences; a missing or unreadable file gives the defaults.
    internal static X3Preferences Load(string? path = null)
    {
        try
        {
            path ??= FilePath;
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return new();
            var loaded = JsonSerializer.Deserialize<X3Preferences>(File.ReadAllText(path));
            if (loaded == null) return new();
            var defaults = new X3Preferences();
            if (loaded.Language is not ("RU" or "EN" or "ZH")) loaded.Language = defaults.Language;
            if (loaded.InterfaceStyle is not ("omega" or "standard")) loaded.InterfaceStyle = defaults.InterfaceStyle;
            if (loaded.GraphicsPackage is not ("enhanced" or "classic" or "preserve")) loaded.GraphicsPackage = defaults.GraphicsPackage;
            loaded.Login ??= "";
            return loaded;
        }
        catch (Exception)
        {
            return new();
        }
    }

    internal void Save()
    {
        var path = FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(path + ".tmp", path, true);
    }

    internal X3Preferences Copy() => (X3Preferences)MemberwiseClone();
}
