namespace MiniLauncher.Helper;

public sealed class IniDocument
{
    public IniDocument(string path) { }
    public string Read(string section, string key, string fallback) => fallback;
    public int ReadInt(string section, string key, int fallback) => fallback;
    public double ReadDouble(string section, string key, double fallback) => fallback;
    public void Write(string section, string key, string value) { }
    public void Save() { }
}

public sealed class LoadConfigData
{
    public LoadConfigData(string launcherIni, string settingsIni) { }
    public bool IsExist() => false;
    public void Load() { }
}
