/*
 * Defines the shapes of the file manifest and the release manifest, plus RSA checking of a
 * manifest signature. A manifest entry carries a relative path, its expected SHA-256, a download
 * URL and a size. It can also carry nested Vanilla and Classic entries of the same type, and a
 * Remove flag. Verify checks a base64 signature over the raw manifest bytes against the embedded
 * public key. Because it works on bytes rather than parsed objects, it covers the manifest exactly
 * as received.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace TalneVel
{
    public sealed class LauncherManifest
    {
        /// <summary>
        /// The initializers give empty values instead of null when a property is never set.
        /// </summary>
        public string Version { get; set; } = "";
        public List<LauncherManifestFile> Files { get; set; } = new List<LauncherManifestFile>();
    }

    public sealed class LauncherManifestFile
    {
        public string Path { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public string Url { get; set; } = "";
        public long Size { get; set; }
        public LauncherManifestFile Vanilla { get; set; }
        public LauncherManifestFile Classic { get; set; }
        /// <summary>
        /// LauncherResourceCleanup reads this flag to prune emptied parent folders of the entry.
        /// </summary>
        public bool Remove { get; set; }
    }

    public static class LauncherManifestTrust
    {
        // RSA public key used to verify the manifest signature.
        private const string PublicKeyPem =
"""
-----BEGIN PUBLIC KEY-----
MIIBojANBgkqhkiG9w0BAQEFAAOCAY8AMIIBigKCAYEA3GEAm1oYijLRMnqlQDuK
pmrKGewdUiFgqwpHXD/UibPLrnOgnhPK0/EHZay3+BvrewakmOAuzM4fYaOR8oMC
iroxQvuLfQ0Ud4M3y/CKq5kd+aJaidhZiAwyAOgbD80wur43kgHC74zheka0a+ey
QpfHD/5yQaqx+PMB0P3b0F1Yp3tTHwDE9GG1FvmAyZ51y06jeJZX0yADORQRDGtq
W8PkKZmiRNKiAqpckHHKfuhQ5p2Kg/Ivf6N3kvbJy/1xC+wdPYxui+YbbRNV3ZGy
xIxAzZYORA562YGicOs9WlSxT8D1edGqY20FqndcVPe22ESVzA5XS6Cy/g67VgTE
rD7Q0svO+7eoKqNMgk9nNiHHfakj3cCpAcLnQ/ezLIbzJ6cvFV4/0FWZa3PK/MSk
h4ZycKxPEhPhAWlfAtp6n8epTO9GA4METQ7u0eZR6JW1K6zpfwCDEVnKwm/FfCfK
X1TpLSrRgNJvlKSfYMNBs2EEfyeoszwvsPgWBI7ue1spAgMBAAE=
-----END PUBLIC KEY-----
""";

        public static bool Verify(byte[] manifestBytes, string base64Signature)
        {
            // A mismatching signature makes VerifyData return false. Bad base64 or key and format
            // errors are also turned into false; other exception types propagate.
            try
            {
                // A fresh RSA instance is created and disposed on each call, with the key imported
                // every time.
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyPem);
                var signature = Convert.FromBase64String(base64Signature.Trim());
                return rsa.VerifyData(
                    manifestBytes,
                    signature,
                    HashAlgorithmName.SHA256,
                    RSASignaturePadding.Pkcs1);
            }
            catch (FormatException)
            {
                return false;
            }
            catch (CryptographicException)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Describes one downloadable release file; nothing in this class checks its hash or size.
    /// </summary>
    public sealed class LauncherReleaseManifest
    {
        public string Version { get; set; } = "";
        public string FileName { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sha256 { get; set; } = "";
        public long Size { get; set; }
    }
}
