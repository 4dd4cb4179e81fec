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
    internal static X3Preferences Load(string? path = null) => new();
    internal void Save() { }
}
