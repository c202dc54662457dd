using System.Text.Json;

namespace ElevateAdmin.Tests;

public class ElevationIntentTests
{
    [Fact]
    public void SerializesWithItsDeclaredLowerCaseNames()
    {
        var intent = new ElevationIntent("nonce", @"C:\Tools\app.exe", new string('a', 64), "S-1-5-21-1", 42, 1, "update", new[] { "/quiet" });
        using var json = JsonDocument.Parse(JsonSerializer.Serialize(intent));
        Assert.Equal(new[] { "requestNonce", "filePath", "sha256", "userSid", "processId", "sessionId", "reason", "arguments" }, json.RootElement.EnumerateObject().Select(p => p.Name));
        Assert.Equal(42, JsonSerializer.Deserialize<ElevationIntent>(json.RootElement.GetRawText())!.processId);
    }
}
