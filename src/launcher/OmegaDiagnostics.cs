namespace TalneVel;

static class OmegaDiagnostics
{
    internal static void Save(string path, object report) { throw new NotImplementedException(); }
}
