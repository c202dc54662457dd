/*
 * Drives setup: first install with enrollment, repair or upgrade inside a rollback transaction,
 * uninstall with optional erasing of stored data, and checks on a staged automatic update. Install
 * and Repair both write the embedded agent binary through Payload, copy the running setup into the
 * install root, and install or start the service through WindowsService. Register then adds the
 * access menu and the Programs and Features entry. Repair preserves the stored identity, while
 * Install refuses to run when a service or identity already exists.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Text.Json;

namespace ElevateAdmin.Setup;

public static class Installer
{
    private const string UninstallKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\ElevateAdminAgent";

    public static async Task Install(string server, string enrollment, Action<string> status)
    {
        // Either the service or the identity file counts as an existing enrollment, so a leftover
        // identity blocks a fresh install.
        if (WindowsService.Installed() || File.Exists(IdentityStore.FilePath)) throw new InvalidOperationException("Already enrolled. Use Repair / upgrade to retain this endpoint identity.");
        // Only the token length is checked here, from 20 to 200 characters; the server decides
        // whether it is valid.
        if (enrollment.Length is < 20 or > 200) throw new ArgumentException("A fresh enrollment token is required.");
        var url = IdentityStore.ServerUri(server);
        ProtectedFiles.SecureInstallDirectory(); ProtectedFiles.SecureDirectory(IdentityStore.Root);
        var saved = false;
        try
        {
            status("Extracting native agent…"); await Payload(); CopySetup();
            // Redirects are not followed, so the bearer token goes only to the configured server;
            // a 3xx reply is not a success and is rejected below.
            using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = url, Timeout = TimeSpan.FromSeconds(30) };
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", enrollment);
            var id = Guid.NewGuid().ToString(); status("Registering endpoint…");
            using var response = await http.PostAsJsonAsync("api/agent/register", new { installationId = id, hostname = Environment.MachineName });
            if (!response.IsSuccessStatusCode) throw new InvalidOperationException("Enrollment rejected (HTTP " + (int)response.StatusCode + "). Request a fresh token.");
            using var document = JsonDocument.Parse(await response.Content.ReadAsStringAsync()); var result = document.RootElement;
            // Every property is required, and a missing one throws. The identity stores the
            // normalized server URI together with the locally generated installation ID.
            IdentityStore.Save(new Identity(url.AbsoluteUri, result.GetProperty("token").GetString()!, result.GetProperty("device").GetString()!, id, result.GetProperty("expiresAt").GetInt64()));
            // From here on, a failure leaves the binaries and the saved identity in place, so
            // Repair can finish the install with the same identity.
            saved = true; status("Starting Windows service…"); WindowsService.Install(ProtectedFiles.AgentPath); Register(); status("Installed. Confirm the heartbeat in the portal. Audit-only preview.");
        }
        catch { if (!saved) foreach (var path in new[] { ProtectedFiles.AgentPath, ProtectedFiles.AgentPath + ".new" }) if (File.Exists(path)) File.Delete(path); throw; }
    }

    public static void UpdateResult(string state)
    {
        var payload = JsonSerializer.SerializeToUtf8Bytes(new { state, version = ReleaseTrust.Version, sequence = ReleaseTrust.Sequence, attemptedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
        // The record with version, sequence and attempt time is passed through
        // IdentityStore.Protect with false and then written through ProtectedFiles.
        ProtectedFiles.Write(Path.Combine(IdentityStore.Root, "update-state.dat"), IdentityStore.Protect(payload, false));
    }

    public static void VerifyAutomaticUpdate(string manifest)
    {
        var setup = Environment.ProcessPath ?? throw new InvalidDataException("Setup path missing");
        var expected = Path.Combine(IdentityStore.Root, "updates", "ElevateAdminSetup-" + ReleaseTrust.Version + ".exe");
        // The running setup must be the staged file named for this build's version in the identity
        // root's updates folder, with the manifest next to it; for version 0.4.6 that is
        // ElevateAdminSetup-0.4.6.exe and ElevateAdminSetup-0.4.6.exe.manifest.json.
        if (!string.Equals(Path.GetFullPath(setup), expected, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetFullPath(manifest), expected + ".manifest.json", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Untrusted update staging path");
        ProtectedFiles.RejectLinks(manifest); if (new FileInfo(manifest).Length > 32 * 1024) throw new InvalidDataException("Manifest exceeds size limit");
        // Build metadata after a plus sign is dropped, so a product version of 0.4.5+abc compares
        // as 0.4.5.
        var installed = FileVersionInfo.GetVersionInfo(ProtectedFiles.AgentPath).ProductVersion?.Split('+')[0] ?? throw new InvalidDataException("Installed agent version unavailable");
        var identity = IdentityStore.Load(); var json = File.ReadAllText(manifest); using var document = JsonDocument.Parse(json);
        using var payload = JsonDocument.Parse(Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString()!));
        // The channel is read from the Base64 payload and passed to the verifier together with the
        // stored server and the installed version.
        var channel = payload.RootElement.GetProperty("channel").GetString()!;
        var release = ReleaseVerifier.Verify(json, ReleaseTrust.PublicKeyPem, identity.Server, installed, 0, channel);
        // After verification, the release must name exactly this build's version, and only then is
        // the setup file checked against it.
        if (release.version != ReleaseTrust.Version) throw new InvalidDataException("Installer version mismatch");
        ReleaseVerifier.VerifyFile(setup, release);
    }

    public static async Task Repair(Action<string> status)
    {
        // The identity is loaded and its server URI revalidated before anything changes, so a
        // missing or unreadable identity stops the repair before the service is touched.
        ProtectedFiles.RejectLinks(ProtectedFiles.InstallRoot); ProtectedFiles.RejectLinks(IdentityStore.Root); var preserved = IdentityStore.Load(); IdentityStore.ServerUri(preserved.Server);
        // Whether the service and each file existed is captured once, before any step runs, so the
        // restore and restart steps act only on what was there at the start.
        var existed = WindowsService.Installed(); var backup = ProtectedFiles.AgentPath + ".previous";
        var setupPath = Path.Combine(ProtectedFiles.InstallRoot, "ElevateAdminSetup.exe"); var setupBackup = setupPath + ".previous";
        var hadAgent = File.Exists(ProtectedFiles.AgentPath); var hadSetup = File.Exists(setupPath);
        await RepairTransaction.Run(new RepairOperations(
            () => {
                ProtectedFiles.RejectLinks(backup); ProtectedFiles.RejectLinks(setupBackup);
                if (hadAgent) File.Copy(ProtectedFiles.AgentPath, backup, true);
                if (hadSetup) File.Copy(setupPath, setupBackup, true);
            },
            () => { if (existed) WindowsService.StopService(true); },
            async () => { status("Updating native agent, preserving endpoint identity…"); await Payload(); CopySetup(); },
            async () => { var startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); if (existed) WindowsService.Start(); else WindowsService.Install(ProtectedFiles.AgentPath); await WaitForHealth(startedAt); },
            () => { ProtectedFiles.SecureInstallDirectory(); Register(); },
            () => { if (WindowsService.Installed()) WindowsService.StopService(); if (hadAgent) File.Copy(backup, ProtectedFiles.AgentPath, true); if (hadSetup) File.Copy(setupBackup, setupPath, true); },
            () => { if (existed) WindowsService.Start(); },
            () => { if (File.Exists(setupBackup)) File.Delete(setupBackup); if (File.Exists(backup)) File.Delete(backup); }));
        status("Repair / upgrade complete. Endpoint identity retained.");
    }

    public static void Uninstall(bool purge, Action<string> status)
    {
        ProtectedFiles.RejectLinks(ProtectedFiles.InstallRoot); ProtectedFiles.RejectLinks(IdentityStore.Root);
        WindowsService.Remove(); AccessMenu.Remove();
        if (File.Exists(ProtectedFiles.AgentPath)) File.Delete(ProtectedFiles.AgentPath);
        // The false argument makes a missing key a no-op.
        Microsoft.Win32.Registry.LocalMachine.DeleteSubKeyTree(UninstallKey, false);
        // Purge deletes only these named files in the identity root, each checked for links first;
        // without purge the identity stays for a later reinstall.
        if (purge) foreach (var file in new[] { "identity.dat", "identity.dat.new", "observations.dat", "observations.dat.new", "agent.log", "agent.log.previous", "policy.dat", "policy.dat.new", "update-state.dat", "update-state.dat.new", "health.json", "health.json.new", "support-result.dat", "support-result.dat.new" }) { var path = Path.Combine(IdentityStore.Root, file); ProtectedFiles.RejectLinks(path); if (File.Exists(path)) File.Delete(path); }
        status(purge ? "Service removed and local credentials erased. Revoke agent in the portal." : "Service removed. Local identity retained for reinstall. Revoke agent in the portal if retiring.");
    }

    private static async Task WaitForHealth(long started)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            try
            {
                // The file may be missing or half written while the agent starts, so read and
                // parse errors are swallowed and retried every 500 ms for up to 30 seconds.
                using var document = JsonDocument.Parse(File.ReadAllText(Path.Combine(IdentityStore.Root, "health.json")));
                if (document.RootElement.GetProperty("version").GetString() == ReleaseTrust.Version && document.RootElement.GetProperty("startedAt").GetInt64() >= started) return;
            }
            catch { }
            await Task.Delay(500);
        }
        throw new TimeoutException("Updated agent did not report startup health; restoring prior payload.");
    }

    private static async Task Payload()
    {
        ProtectedFiles.RejectLinks(ProtectedFiles.AgentPath); ProtectedFiles.RejectLinks(ProtectedFiles.AgentPath + ".new");
        using var payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("AgentPayload") ?? throw new InvalidDataException("Payload missing");
        // The payload goes to a .new file and is flushed to disk before the move, so the agent
        // path holds either the old binary or the complete new one.
        using (var output = new FileStream(ProtectedFiles.AgentPath + ".new", FileMode.Create, FileAccess.Write, FileShare.None)) { await payload.CopyToAsync(output); output.Flush(true); }
        // An IOException while the old binary is still locked is retried every 250 ms: 20 retries,
        // so 21 attempts over about 5 seconds, before it propagates.
        for (var attempt = 0; ; attempt++) try { File.Move(ProtectedFiles.AgentPath + ".new", ProtectedFiles.AgentPath, true); break; } catch (IOException) when (attempt < 20) { await Task.Delay(250); }
    }

    /// <summary>
    /// Copying is skipped when setup already runs from the install root, since a file cannot be
    /// copied onto itself.
    /// </summary>
    private static void CopySetup() { var source = Environment.ProcessPath ?? throw new InvalidDataException("Setup path missing"); var target = Path.Combine(ProtectedFiles.InstallRoot, "ElevateAdminSetup.exe"); ProtectedFiles.RejectLinks(target); if (!string.Equals(Path.GetFullPath(source), target, StringComparison.OrdinalIgnoreCase)) File.Copy(source, target, true); }

    private static void Register()
    {
        AccessMenu.Register();
        using var key = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(UninstallKey);
        key.SetValue("DisplayName", "Elevate Admin Agent — Audit Preview"); key.SetValue("DisplayVersion", ReleaseTrust.Version); key.SetValue("Publisher", "CalsaTor");
        key.SetValue("InstallLocation", ProtectedFiles.InstallRoot); key.SetValue("UninstallString", "\"" + Path.Combine(ProtectedFiles.InstallRoot, "ElevateAdminSetup.exe") + "\" --uninstall");
        // These values hide the Modify and Repair buttons, so only uninstall is offered through
        // the uninstall string.
        key.SetValue("NoModify", 1); key.SetValue("NoRepair", 1);
    }
}
