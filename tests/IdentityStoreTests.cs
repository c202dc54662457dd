using System.Diagnostics;

namespace ElevateAdmin.Tests;

public class IdentityStoreTests
{
    public IdentityStoreTests() => _ = TestFolders.Root;

    [Fact]
    public void ServerUriNormalizesAnHttpsAddress() =>
        Assert.Equal("https://portal.example/tenant/", IdentityStore.ServerUri(" https://PORTAL.example/tenant ").AbsoluteUri);

    [Theory]
    [InlineData("http://portal.example/")]
    [InlineData("portal.example/tenant")]
    [InlineData("https://user:secret@portal.example/")]
    [InlineData("https://portal.example/?tenant=1")]
    [InlineData("https://portal.example/#tenant")]
    public void ServerUriRefusesWhatIsNotAPlainHttpsAddress(string server) =>
        Assert.Throws<ArgumentException>(() => IdentityStore.ServerUri(server));

    [Fact]
    public void SaveThenLoadReturnsTheIdentity()
    {
        Directory.CreateDirectory(IdentityStore.Root);
        var identity = new Identity("https://portal.example/", "agent-token", "device-1", Guid.NewGuid().ToString(), 1234567890123);
        IdentityStore.Save(identity);
        Assert.Equal(identity, IdentityStore.Load());
        Assert.DoesNotContain("agent-token", File.ReadAllText(IdentityStore.FilePath));
        File.Delete(IdentityStore.FilePath);
    }

    [Fact]
    public void RejectLinksRefusesALinkAndPassesAMissingPath()
    {
        var link = Path.Combine(TestFolders.Root, "link");
        Process.Start("ln", $"-s \"{TestFolders.Root}\" \"{link}\"")!.WaitForExit();
        Assert.Throws<InvalidOperationException>(() => ProtectedFiles.RejectLinks(link));
        ProtectedFiles.RejectLinks(Path.Combine(TestFolders.Root, "missing"));
        File.Delete(link);
    }
}
