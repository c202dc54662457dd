using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace ElevateAdmin.Tests;

/// <summary>The built ElevateAdminSetup.exe run under mono as a user runs it, against the portal stand-in.</summary>
public class SetupProcessTests : IDisposable
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ElevateAdminAgent";
    private static readonly string Setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ElevateAdminSetup.exe");
    private readonly Process portal;
    private readonly List<string> portalLines = new();
    private readonly string url;

    public SetupProcessTests()
    {
        _ = TestFolders.Root;
        foreach (var folder in new[] { ProtectedFiles.InstallRoot, IdentityStore.Root }) if (Directory.Exists(folder)) Directory.Delete(folder, true);
        var stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        portal = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(stubs, "portal.py")}\" --port 0 {Token('a')} {Token('b')}") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false })!;
        var errors = new System.Text.StringBuilder();
        portal.ErrorDataReceived += (_, line) => { lock (errors) errors.AppendLine(line.Data); };
        portal.BeginErrorReadLine();
        portal.OutputDataReceived += (_, line) => { if (line.Data != null) lock (portalLines) portalLines.Add(line.Data); };
        portal.BeginOutputReadLine();
        Assert.True(WindowsServiceTests.Wait(() => PortalLines().Count >= 3), "the portal did not start: " + errors);
        url = PortalLines()[0].Substring("portal ".Length);
    }

    public void Dispose()
    {
        portal.Kill(); portal.WaitForExit();
        WindowsService.Remove();
        Assert.True(WindowsServiceTests.Wait(() => WindowsServiceTests.AgentProcesses().Count == 0), "the agent process is still running");
    }

    private static string Token(char fill) => new(fill, 32);

    private List<string> PortalLines() { lock (portalLines) return portalLines.ToList(); }

    private static int Run(string setup, string arguments, string? input = null)
    {
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{setup}\" {arguments}") { RedirectStandardInput = true, UseShellExecute = false })!;
        if (input != null) process.StandardInput.WriteLine(input);
        process.StandardInput.Close();
        if (!process.WaitForExit(120000)) { process.Kill(); throw new TimeoutException(arguments); }
        return process.ExitCode;
    }

    private static string? RegistryValue(string key, string name)
    {
        using var opened = Registry.LocalMachine.OpenSubKey(key);
        return opened?.GetValue(name) as string;
    }

    [Fact]
    public void QuietInstallRepairUpdateAndUninstall()
    {
        Assert.Equal(0, Run(Setup, "--quiet --server " + url.TrimEnd('/'), Token('a')));
        var identity = IdentityStore.Load();
        Assert.Equal(url, identity.Server);
        Assert.Equal(PortalLines().Single(line => line.StartsWith("enrolled ")).Split(' ').Last(), identity.Device);
        Assert.True(WindowsService.Installed());
        var installed = WindowsServiceTests.HealthStartedAfter(0);
        Assert.Equal(AccessMenu.Command(ProtectedFiles.AgentPath), RegistryValue(AccessMenu.Key + @"\command", ""));
        var installedSetup = Path.Combine(ProtectedFiles.InstallRoot, "ElevateAdminSetup.exe");
        Assert.Equal("\"" + installedSetup + "\" --uninstall", RegistryValue(UninstallKey, "UninstallString"));
        Assert.True(File.Exists(installedSetup));
        Assert.Equal(1, Run(Setup, "--quiet --server " + url, Token('b')));

        Assert.Equal(0, Run(Setup, "--quiet --repair"));
        WindowsServiceTests.HealthStartedAfter(installed);
        Assert.Equal(identity, IdentityStore.Load());

        var staged = Path.Combine(IdentityStore.Root, "updates", "ElevateAdminSetup-0.4.6.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(staged)!);
        File.Copy(Setup, staged);
        File.WriteAllText(staged + ".manifest.json", ReleaseVerifierTests.Envelope(ReleaseVerifierTests.OtherKey.Private, server: url, version: "0.4.6"));
        Assert.Equal(1, Run(staged, $"--quiet --repair --update-envelope \"{staged}.manifest.json\""));
        var state = ProtectedData.Unprotect(File.ReadAllBytes(Path.Combine(IdentityStore.Root, "update-state.dat")), null, DataProtectionScope.LocalMachine);
        using (var record = JsonDocument.Parse(state)) Assert.Equal("failed", record.RootElement.GetProperty("state").GetString());
        Assert.Equal(1, Run(staged, $"--quiet --update-envelope \"{staged}.manifest.json\""));

        Assert.Equal(0, Run(installedSetup, "--quiet --uninstall"));
        Assert.True(File.Exists(IdentityStore.FilePath));
        Assert.False(WindowsService.Installed());
        Assert.Null(RegistryValue(AccessMenu.Key + @"\command", ""));
        Assert.Null(RegistryValue(UninstallKey, "UninstallString"));
        Assert.Equal(0, Run(installedSetup, "--quiet --uninstall --purge-data"));
        foreach (var file in new[] { "identity.dat", "health.json", "update-state.dat" }) Assert.False(File.Exists(Path.Combine(IdentityStore.Root, file)), file);
    }

    [Fact]
    public void InstallWithARefusedOrShortTokenFails()
    {
        Assert.Equal(1, Run(Setup, "--quiet --server " + url, Token('c')));
        Assert.False(File.Exists(ProtectedFiles.AgentPath));
        Assert.False(File.Exists(IdentityStore.FilePath));
        Assert.Equal(1, Run(Setup, "--quiet --server " + url, new string('a', 19)));
        Assert.DoesNotContain(PortalLines(), line => line.StartsWith("enrolled "));
    }
}
