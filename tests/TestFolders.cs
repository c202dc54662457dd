// The tests share one ProgramData, ProgramFiles and registry folder of their own, set before any
// of them runs, and run one at a time because they share that environment and the setup gate.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElevateAdmin.Tests;

internal static class TestFolders
{
    public static readonly string Root = Create();

    private static string Create()
    {
        var root = Path.Combine(Path.GetTempPath(), "elevate-admin-tests-" + Guid.NewGuid().ToString("N"));
        foreach (var (name, folder) in new[] { ("ProgramData", "ProgramData"), ("ProgramFiles", "Program Files"), ("MONO_REGISTRY_PATH", "registry") })
        {
            Directory.CreateDirectory(Path.Combine(root, folder));
            Environment.SetEnvironmentVariable(name, Path.Combine(root, folder));
        }
        return root;
    }
}
