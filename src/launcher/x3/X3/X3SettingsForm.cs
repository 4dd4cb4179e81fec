using TalneVel;

namespace X3;

sealed class X3SettingsForm : Form
{
    internal X3SettingsForm(LauncherCore core, X3Preferences preferences, bool preview) { Result = preferences; }
    internal X3Preferences Result { get; private set; }
    internal bool RootChanged { get; private set; }
    internal bool AppearanceChanged { get; private set; }
    internal bool RequestVerify { get; private set; }
    internal void ScaleTo(float scale) { }
}
