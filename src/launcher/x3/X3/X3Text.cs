namespace X3;

static class X3Text
{
    internal static string Get(string key, string language) => key;
}
