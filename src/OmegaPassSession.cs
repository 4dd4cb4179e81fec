using System.Security.Cryptography;
using System.Text;

namespace TalneVel;

static class OmegaPassSession
{
    // The runtime login token the game gets: HMAC-SHA256 keyed by the world master key over the
    // account serial, as lowercase hex.
    internal static string Derive(uint accountSerial, uint[] worldMasterKey)
    {
        if (worldMasterKey is not { Length: > 0 })
            throw new ArgumentException("The session carries no world master key.", nameof(worldMasterKey));
        using var hmac = new HMACSHA256(worldMasterKey.SelectMany(BitConverter.GetBytes).ToArray());
        var message = Encoding.ASCII.GetBytes("omega-pass:").Concat(BitConverter.GetBytes(accountSerial)).ToArray();
        return Convert.ToHexString(hmac.ComputeHash(message)).ToLowerInvariant();
    }
}
