// Replacement for the MiniLauncher library's config loader (outside code that can't be had here):
// reads the nation and server settings of MiniLauncher.ini and R3Engine.ini into MiniLauncherConfig,
// which NetworkClient and ClientRunHelper read.
namespace MiniLauncher.Helper;

public sealed class LoadConfigData(string launcherIni, string settingsIni)
{
    public bool IsExist() => File.Exists(launcherIni);

    public void Load()
    {
        var launcher = new IniDocument(launcherIni);
        var settings = new IniDocument(settingsIni);
        MiniLauncherConfig.NationCode = IsTrue(launcher.Read("NationalSetting", "OverrideNationalCode", ""))
            ? launcher.Read("NationalSetting", "NationCode", "ru_ru")
            : settings.Read("Setup", "Language", "Russia").Equals("Russia", StringComparison.OrdinalIgnoreCase) ? "ru_ru" : "en_gb";
        MiniLauncherConfig.WorldAddressOverride = IsTrue(launcher.Read("Server", "OverrideServerAddress", ""))
            ? launcher.Read("Server", "ServerAddress", "")
            : "";
    }

    private static bool IsTrue(string value) => value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1";
}

public static class MiniLauncherConfig
{
    // Written into DefaultSet.tmp for the game.
    public static string NationCode { get; internal set; } = "ru_ru";

    // When set, the world server the game connects to instead of the one the login server names.
    public static string WorldAddressOverride { get; internal set; } = "";
}
