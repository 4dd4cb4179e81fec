namespace TalneVel;

public sealed class GameSettings
{
    public int Width { get; set; }
    public int Height { get; set; }
    public string DisplayMode { get; set; } = "Windowed";
    public string Locale { get; set; } = "RU";
    public int Bits { get; set; }
    public double Gamma { get; set; }
    public int DynamicLight { get; set; }
    public int ShadowDetail { get; set; }
    public double MusicVol { get; set; }
    public double SoundVol { get; set; }
    public double AmbVol { get; set; }
    public string LoginAddress { get; set; } = "";
    public string ServerAddress { get; set; } = "";
}

static class PrimaryDisplayMetricsProvider
{
    /// <summary>
    /// Falls back to a 1920x1080 area when no primary screen is reported, so windowed sizes always
    /// have an upper bound.
    /// </summary>
    internal static Rectangle GetBounds() => Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 1920, 1080);
}
