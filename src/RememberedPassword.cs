using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TalneVel;

// The remembered password, encrypted for the current user and bound to the scope and login it was saved for.
static class RememberedPassword
{
    private sealed class Entry
    {
        public string Scope { get; set; } = "";
        public string Login { get; set; } = "";
        public string Password { get; set; } = "";
    }

    private static byte[] Entropy(string scope, string login) => Encoding.UTF8.GetBytes("RF Omega Protocol X3\n" + scope + "\n" + login);

    internal static string Read(string path, string scope, string login)
    {
        try
        {
            if (!File.Exists(path) || new FileInfo(path).Length > 64 * 1024) return "";
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(scope, login), DataProtectionScope.CurrentUser);
            var entry = JsonSerializer.Deserialize<Entry>(Encoding.UTF8.GetString(plain));
            Array.Clear(plain, 0, plain.Length);
            return entry != null && entry.Scope == scope && entry.Login == login ? entry.Password ?? "" : "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    internal static bool TrySave(string path, string scope, string login, string password)
    {
        try
        {
            var plain = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new Entry { Scope = scope, Login = login, Password = password }));
            var sealedBytes = ProtectedData.Protect(plain, Entropy(scope, login), DataProtectionScope.CurrentUser);
            Array.Clear(plain, 0, plain.Length);
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            File.WriteAllBytes(path + ".tmp", sealedBytes);
            File.Move(path + ".tmp", path, true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    internal static bool Clear(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
