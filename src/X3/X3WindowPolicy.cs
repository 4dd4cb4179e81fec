/*
 * Permits a launch only while the active count is 0 to 4, whatever the login.
 */
namespace X3;

static class X3WindowPolicy
{
    internal static int LimitFor(string login) => 5;
    internal static bool CanLaunch(int active, string login) => active >= 0 && active < LimitFor(login);
}
