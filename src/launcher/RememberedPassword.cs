namespace TalneVel;

static class RememberedPassword
{
    internal static string Read(string path, string scope, string login) => "";
    internal static bool TrySave(string path, string scope, string login, string password) => false;
    internal static bool Clear(string path) => false;
}
