using System.Security.Cryptography;
using System.Text.Json;
using Org.BouncyCastle.Asn1.X9;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;

namespace ElevateAdmin.Tests;

public class ReleaseVerifierTests
{
    private const string Server = "https://portal.example/";
    internal static readonly AsymmetricCipherKeyPair Key = NewKey(), OtherKey = NewKey();
    private static readonly byte[] Package = Enumerable.Range(0, 2048).Select(i => (byte)i).ToArray();

    internal static AsymmetricCipherKeyPair NewKey()
    {
        var generator = GeneratorUtilities.GetKeyPairGenerator("EC");
        generator.Init(new ECKeyGenerationParameters(X9ObjectIdentifiers.Prime256v1, new SecureRandom()));
        return generator.GenerateKeyPair();
    }

    internal static string Pem(AsymmetricKeyParameter key)
    {
        using var text = new StringWriter();
        var writer = new PemWriter(text); writer.WriteObject(key); writer.Writer.Flush();
        return text.ToString();
    }

    /// <summary>A signed envelope of a release of 0.4.7 for the package bytes, with one field changed.</summary>
    internal static string Envelope(AsymmetricKeyParameter signer, string? field = null, object? value = null, string server = Server, string version = "0.4.7")
    {
        var release = new Dictionary<string, object>
        {
            ["schema"] = 1, ["version"] = version, ["sequence"] = 14L,
            ["issuedAt"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("o"), ["expiresAt"] = DateTimeOffset.UtcNow.AddDays(10).ToString("o"),
            ["platform"] = "windows-x64", ["url"] = new Uri(new Uri(server), "/downloads/releases/ElevateAdminSetup-" + version + ".exe").AbsoluteUri,
            ["sha256"] = BitConverter.ToString(SHA256.Create().ComputeHash(Package)).Replace("-", "").ToLowerInvariant(), ["size"] = (long)Package.Length, ["channel"] = "stable",
        };
        if (field != null) release[field] = value!;
        var payload = JsonSerializer.SerializeToUtf8Bytes(release);
        var signing = SignerUtilities.GetSigner("SHA-256withPLAIN-ECDSA");
        signing.Init(true, signer); signing.BlockUpdate(payload, 0, payload.Length);
        return JsonSerializer.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(signing.GenerateSignature()) });
    }

    [Fact]
    public void VerifyAcceptsASignedNewerReleaseAndVerifyFileChecksThePackage()
    {
        var release = ReleaseVerifier.Verify(Envelope(Key.Private), Pem(Key.Public), Server, "0.4.6");
        Assert.Equal("0.4.7", release.version);
        var file = Path.GetTempFileName();
        File.WriteAllBytes(file, Package);
        ReleaseVerifier.VerifyFile(file, release);
        var changed = (byte[])Package.Clone(); changed[100] ^= 1;
        File.WriteAllBytes(file, changed);
        Assert.Throws<CryptographicException>(() => ReleaseVerifier.VerifyFile(file, release));
        File.Delete(file);
    }

    [Fact]
    public void VerifyRefusesAnotherKeysSignature() =>
        Assert.Throws<CryptographicException>(() => ReleaseVerifier.Verify(Envelope(OtherKey.Private), Pem(Key.Public), Server, "0.4.6"));

    [Theory]
    [InlineData("channel", "beta")]
    [InlineData("schema", 2)]
    [InlineData("platform", "linux-x64")]
    [InlineData("sequence", 0L)]
    [InlineData("version", "0.4.6")]
    [InlineData("expiresAt", "window")]
    [InlineData("url", "https://elsewhere.example/downloads/releases/ElevateAdminSetup-0.4.7.exe")]
    [InlineData("size", 512L)]
    [InlineData("sha256", "upper")]
    public void VerifyRefusesEachRule(string field, object value)
    {
        if (value is "window") value = DateTimeOffset.UtcNow.AddDays(46).ToString("o");
        if (value is "upper") value = new string('A', 64);
        var envelope = field == "version" ? Envelope(Key.Private, version: "0.4.6") : Envelope(Key.Private, field, value);
        Assert.Throws<InvalidDataException>(() => ReleaseVerifier.Verify(envelope, Pem(Key.Public), Server, "0.4.6"));
    }
}
