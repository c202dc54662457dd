using System.Diagnostics;
using System.Text.Json;

namespace ElevateAdmin.Tests;

/// <summary>The agent service through WindowsService and the advapi32 stand-in, with the agent that the setup carries.</summary>
public class WindowsServiceTests : IDisposable
{
    public WindowsServiceTests()
    {
        _ = TestFolders.Root;
        Directory.CreateDirectory(ProtectedFiles.InstallRoot); Directory.CreateDirectory(IdentityStore.Root);
        using var payload = typeof(Setup.Installer).Assembly.GetManifestResourceStream("AgentPayload")!;
        using var agent = File.Create(ProtectedFiles.AgentPath);
        payload.CopyTo(agent);
    }

    public void Dispose()
    {
        try { WindowsService.Remove(); }
        finally
        {
            foreach (var file in new[] { IdentityStore.FilePath, Path.Combine(IdentityStore.Root, "health.json") }) File.Delete(file);
            Assert.True(Wait(() => AgentProcesses().Count == 0), "the agent process is still running");
        }
    }

    internal static bool Wait(Func<bool> done, int seconds = 20)
    {
        for (var until = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < until; Thread.Sleep(100)) if (done()) return true;
        return done();
    }

    /// <summary>The live processes whose command line names the installed agent.</summary>
    internal static List<int> AgentProcesses() => Directory.GetDirectories("/proc").Select(Path.GetFileName).Where(name => name.All(char.IsDigit))
        .Where(pid => { try { return File.ReadAllText($"/proc/{pid}/cmdline").Contains(ProtectedFiles.AgentPath) && !File.ReadAllText($"/proc/{pid}/stat").Contains(") Z "); } catch (IOException) { return false; } })
        .Select(int.Parse).ToList();

    internal static long HealthStartedAfter(long previous)
    {
        long startedAt = 0;
        Assert.True(Wait(() =>
        {
            try
            {
                using var health = JsonDocument.Parse(File.ReadAllText(Path.Combine(IdentityStore.Root, "health.json")));
                Assert.Equal("0.4.6", health.RootElement.GetProperty("version").GetString());
                startedAt = health.RootElement.GetProperty("startedAt").GetInt64();
            }
            catch (IOException) { }
            return startedAt > previous;
        }), "no new health.json");
        return startedAt;
    }

    [Fact]
    public void TheAgentRunsAsAServiceStopsAndStartsAgain()
    {
        IdentityStore.Save(new Identity("https://portal.example/", "agent-token", "device-1", Guid.NewGuid().ToString(), 0));
        WindowsService.Install(ProtectedFiles.AgentPath);
        var first = HealthStartedAfter(0);
        Assert.True(WindowsService.Installed());
        Assert.Single(AgentProcesses());
        WindowsService.StopService();
        Assert.True(Wait(() => AgentProcesses().Count == 0));
        WindowsService.Start();
        Assert.True(HealthStartedAfter(first) > first);
        WindowsService.Remove();
        Assert.False(WindowsService.Installed());
    }

    [Fact]
    public void AnAgentWithoutIdentityStopsDuringStartup()
    {
        var error = Assert.Throws<InvalidOperationException>(() => WindowsService.Install(ProtectedFiles.AgentPath));
        Assert.StartsWith("Agent stopped during startup", error.Message);
    }

    [Fact]
    public void EnsureOwnedRefusesAnotherProgramsService()
    {
        const string key = @"SYSTEM\CurrentControlSet\Services\" + WindowsService.Name;
        using (var service = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(key)) service.SetValue("ImagePath", "\"/opt/other/OtherAgent.exe\" --service");
        try { Assert.Throws<InvalidOperationException>(() => WindowsService.EnsureOwned()); }
        finally { Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(key, false); }
    }

    [Fact]
    public void SecureDirectoriesLeaveTheModesThatTheirAclsMean()
    {
        var data = Path.Combine(TestFolders.Root, "secured-data");
        ProtectedFiles.SecureInstallDirectory(); ProtectedFiles.SecureDirectory(data);
        Assert.Equal("755", Mode(ProtectedFiles.InstallRoot));
        Assert.Equal("700", Mode(data));
    }

    private static string Mode(string path)
    {
        using var stat = Process.Start(new ProcessStartInfo("stat", $"-c %a \"{path}\"") { RedirectStandardOutput = true, UseShellExecute = false })!;
        return stat.StandardOutput.ReadToEnd().Trim();
    }
}
