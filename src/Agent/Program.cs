/*
 * ElevateAdminAgent, which the setup carries as AgentPayload and installs as the ElevateAdminAgent
 * service. With --service it runs under the service control manager through WindowsService.Run:
 * once the identity is loaded it reports its startup health in health.json, then waits until the
 * service is stopped. The agent's inventory, diagnostics and request-access work are not part of
 * this program.
 */
using System.Text.Json;

namespace ElevateAdmin.Agent;

internal static class Program
{
    static void Main(string[] args)
    {
        if (!args.Contains("--service")) return;
        WindowsService.Run(async stop =>
        {
            // Installer.WaitForHealth waits for this version and a start time after its own.
            ProtectedFiles.Write(Path.Combine(IdentityStore.Root, "health.json"), JsonSerializer.SerializeToUtf8Bytes(new { version = ReleaseTrust.Version, startedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() }));
            await Task.Delay(Timeout.Infinite, stop);
        });
    }
}
