using System.Security.Cryptography;

namespace ElevateAdmin.Tests;

/// <summary>AuthenticodeTrust.Verify through the wintrust stand-in, with catalogs in a CATROOT of the test's own.</summary>
public class AuthenticodeTrustTests
{
    [Theory]
    [InlineData("SHA256", true)]
    [InlineData("SHA1", true)]
    [InlineData(null, false)]
    public void VerifyTrustsAFileThatACatalogLists(string? listed, bool trusted)
    {
        var root = Path.Combine(TestFolders.Root, "catroot-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        Environment.SetEnvironmentVariable("CATROOT", root);
        var file = Path.Combine(root, "agent.exe");
        File.WriteAllBytes(file, Enumerable.Range(0, 5000).Select(i => (byte)(i * 7)).ToArray());
        if (listed != null)
        {
            using var algorithm = HashAlgorithm.Create(listed)!;
            File.WriteAllLines(Path.Combine(root, "elevate-admin.cat"), new[] { new string('0', 64), BitConverter.ToString(algorithm.ComputeHash(File.ReadAllBytes(file))).Replace("-", "") });
        }
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read);
        Assert.Equal(trusted, AuthenticodeTrust.Verify(stream, file));
    }
}
