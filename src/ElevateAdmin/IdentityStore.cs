/*
 * Keeps the endpoint's enrollment identity in %ProgramData%\ElevateAdmin\identity.dat, as JSON
 * protected with DPAPI in machine scope so the LocalSystem agent can read what the setup wrote,
 * and normalizes the portal address that the identity and release checks rely on.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace ElevateAdmin;

public record Identity(string Server, string Token, string Device, string InstallationId, long ExpiresAt);

public static class IdentityStore
{
    public static string Root => Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ?? Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElevateAdmin");
    public static string FilePath => Path.Combine(Root, "identity.dat");

    /// <summary>
    /// An absolute https address without user info, query or fragment, with a path ending in a
    /// slash so that relative API paths resolve under it: https://portal.example/tenant gives
    /// https://portal.example/tenant/.
    /// </summary>
    public static Uri ServerUri(string server)
    {
        if (!Uri.TryCreate(server.Trim(), UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0)
            throw new ArgumentException("The portal address must be an https URL without credentials, query or fragment.");
        return uri.AbsolutePath.EndsWith("/") ? uri : new Uri(uri.AbsoluteUri + "/");
    }

    public static void Save(Identity identity) => ProtectedFiles.Write(FilePath, Protect(JsonSerializer.SerializeToUtf8Bytes(identity), false));

    public static Identity Load() => JsonSerializer.Deserialize<Identity>(ProtectedData.Unprotect(File.ReadAllBytes(FilePath), null, DataProtectionScope.LocalMachine)) ?? throw new InvalidDataException("Identity is empty");

    public static byte[] Protect(byte[] data, bool currentUser) => ProtectedData.Protect(data, null, currentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine);
}
