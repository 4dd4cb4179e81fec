/*
 * Runs the built launcher assembly under mono as a child process in local-test mode to check its
 * preview and headless command lines. It also checks, in process, progress reporting, PEM
 * public-key import and the manifest signature check.
 */
using System.Diagnostics;
using System.Formats.Asn1;
using System.Security.Cryptography;

namespace TalneVel.Tests;

public class StartTests
{
    private static (int Code, string Output) Start(string launcher, params string[] args)
    {
        // Each argument is wrapped in double quotes so paths with spaces, such as the launcher
        // copy's file name, stay one argument.
        var start = new ProcessStartInfo("mono", string.Join(" ", new[] { launcher }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
        };
        start.EnvironmentVariables["OMEGA_LOCAL_TEST"] = "1";
        using var process = Process.Start(start)!;
        // Both pipes are read asynchronously before waiting, so a child that fills one pipe cannot
        // stall; the result joins stdout then stderr.
        var output = process.StandardOutput.ReadToEndAsync();
        var error = process.StandardError.ReadToEndAsync();
        Assert.True(process.WaitForExit(60000));
        return (process.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void PreviewAndHeadlessStartsRunThroughTheProgram()
    {
        // A self-update stages and starts the launcher's .exe alone: the preview runs such a copy.
        var alone = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        var png = alone + ".png";
        var launcher = Path.Combine(alone, "RF Omega Protocol Launcher.exe");
        Directory.CreateDirectory(alone);
        File.Copy(typeof(LauncherCore).Assembly.Location, launcher);
        try
        {
            var preview = Start(launcher, "--preview", png, "--locale", "EN", "--mini");
            Assert.True(preview.Code == 0, preview.Output);
            // The preview PNG must be wider than zero and less than twice as wide as it is tall.
            using (var image = Image.FromFile(png)) Assert.True(image.Width > 0 && image.Width < image.Height * 2);
        }
        finally { File.Delete(png); Directory.Delete(alone, true); }

        var headless = Start(typeof(LauncherCore).Assembly.Location, "--headless", "player1", "secret1", "127.0.0.1", "1");
        // The expected exit code 1 and not-installed message show this run stops at the client
        // check.
        Assert.Equal(1, headless.Code);
        Assert.Contains("Клиент игры не установлен или не обновлен.", headless.Output);
    }

    [Fact]
    public void ProgressReachesTheNamesTheFormReads()
    {
        var file = new LauncherManifestFile { Path = "Data/a.bin", Size = 100 };
        var progress = new LauncherUpdateProgress([file]).Report(file, "Downloading", 50, 100);
        // One file in the list gives Current 1 of Total 1; the 50 of 100 bytes pass through
        // unchanged.
        Assert.Equal(("Downloading", "Data/a.bin", 50L, 100L, 1, 1), (progress.Message, progress.FileName, progress.FileBytes, progress.FileSize, progress.Current, progress.Total));
    }

    [Fact]
    public void PublicKeyPemImportsForSignatureChecks()
    {
        using var signer = RSA.Create(2048);
        var key = signer.ExportParameters(false);
        // Builds a SubjectPublicKeyInfo by hand: the rsaEncryption identifier with a NULL
        // parameter, then a BIT STRING wrapping modulus and exponent; WriteIntegerUnsigned keeps a
        // leading high bit from reading as negative.
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) { writer.WriteObjectIdentifier("1.2.840.113549.1.1.1"); writer.WriteNull(); }
            var inner = new AsnWriter(AsnEncodingRules.DER);
            using (inner.PushSequence()) { inner.WriteIntegerUnsigned(key.Modulus); inner.WriteIntegerUnsigned(key.Exponent); }
            writer.WriteBitString(inner.Encode());
        }
        using var verifier = RSA.Create();
        verifier.ImportFromPem("-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(writer.Encode(), Base64FormattingOptions.InsertLineBreaks) + "\n-----END PUBLIC KEY-----");
        var data = new byte[] { 1, 2, 3 };
        var signature = signer.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Assert.True(verifier.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
        // A signature made with a key generated in this test must not pass LauncherManifestTrust.
        Assert.False(LauncherManifestTrust.Verify(data, Convert.ToBase64String(signature)));
    }
}
