/*
 * Registers an Explorer menu entry for executables and checks the Windows signatures of files.
 * AccessMenu writes a 64-bit HKLM key whose command starts the agent with --request-access and the
 * clicked file. Its Remove deletes that key only when the stored command matches exactly.
 * AuthenticodeTrust.Verify passes the handle of an already open stream to WinVerifyTrust to check
 * an embedded signature. On one specific failure result it falls back to VerifyCatalog, trying
 * SHA256 and then SHA1. Each verify call is paired with a closing call, and all handles and
 * unmanaged buffers are released in finally blocks.
 */
using System.Runtime.InteropServices;

namespace ElevateAdmin;

public static class AccessMenu
{
    /// <summary>
    /// The entry sits under exefile, so it appears for executables, and both methods open the
    /// Registry64 view so they always use the 64-bit hive.
    /// </summary>
    public const string Key = @"SOFTWARE\Classes\exefile\shell\CalsaTor.RequestAccess";
    /// <summary>
    /// For example, C:\A\agent.exe gives "C:\A\agent.exe" --request-access "%1", where the shell
    /// replaces %1 with the clicked file.
    /// </summary>
    public static string Command(string executable) => $"\"{executable}\" --request-access \"%1\"";
    public static void Register()
    {
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        // CreateSubKey opens an existing key or creates a new one, so calling Register again
        // overwrites the same values.
        using var k = hklm.CreateSubKey(Key)!;
        k.SetValue("MUIVerb", "Request access with CalsaTor");
        k.SetValue("Icon", ProtectedFiles.AgentPath);
        using var c = k.CreateSubKey("command")!;
        // The empty value name stands for the key's default value, which holds the command line
        // that Remove compares against.
        c.SetValue("", Command(ProtectedFiles.AgentPath));
    }
    public static void Remove()
    {
        using var hklm = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
        using var c = hklm.OpenSubKey(Key + @"\command");
        // A missing key or a command that points elsewhere is left alone. The command key is
        // disposed before the tree is deleted, and passing false means a key that has already
        // vanished does not throw.
        if (c?.GetValue("") as string == Command(ProtectedFiles.AgentPath)) { c?.Dispose(); hklm.DeleteSubKeyTree(Key, false); }
    }
}

public static class AuthenticodeTrust
{
    [StructLayout(LayoutKind.Sequential)]
    struct FileInfoData { public uint size; public IntPtr path; public IntPtr handle; public IntPtr subject; }
    [StructLayout(LayoutKind.Sequential)]
    struct TrustData
    {
        public uint size; public IntPtr callback; public IntPtr client; public uint ui; public uint revocation;
        public uint choice; public IntPtr file; public uint action; public IntPtr state; public IntPtr url;
        public uint flags; public uint context; public IntPtr signatureSettings;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct CatalogInfo { public uint size; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string path; }
    struct CatalogTrust
    {
        public uint size; public uint version; public IntPtr catalog; public IntPtr tag; public IntPtr path;
        public IntPtr handle; public IntPtr hash; public uint hashSize; public IntPtr context; public IntPtr admin;
    }
    [DllImport("wintrust.dll", ExactSpelling = true)]
    static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptCATAdminAcquireContext2(out IntPtr admin, IntPtr subsystem, string algorithm, IntPtr policy, uint flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern bool CryptCATAdminCalcHashFromFileHandle2(IntPtr admin, IntPtr file, ref uint size, IntPtr hash, uint flags);
    [DllImport("wintrust.dll", SetLastError = true)]
    static extern IntPtr CryptCATAdminEnumCatalogFromHash(IntPtr admin, IntPtr hash, uint size, uint flags, IntPtr previous);
    [DllImport("wintrust.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptCATCatalogInfoFromContext(IntPtr catalog, ref CatalogInfo info, uint flags);
    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseCatalogContext(IntPtr admin, IntPtr catalog, uint flags);
    [DllImport("wintrust.dll")]
    static extern bool CryptCATAdminReleaseContext(IntPtr admin, uint flags);

    /// <summary>
    /// Hashes the open file with the given algorithm, finds a catalog that lists that hash, and
    /// asks WinVerifyTrust to verify the file as a member of that catalog. It returns false at the
    /// first step that fails.
    /// </summary>
    static bool VerifyCatalog(FileStream stream, string path, bool allowNetwork, string algorithm)
    {
        if (!CryptCATAdminAcquireContext2(out var admin, IntPtr.Zero, algorithm, IntPtr.Zero, 0)) return false;
        var hash = IntPtr.Zero;
        var catalog = IntPtr.Zero;
        var file = IntPtr.Zero;
        var catalogPath = IntPtr.Zero;
        var tag = IntPtr.Zero;
        var memberPath = IntPtr.Zero;
        var refHandle = false;
        try
        {
            // AddRef keeps the handle from being closed while the raw value is in native calls.
            // The finally block releases it only if the reference was taken.
            stream.SafeFileHandle.DangerousAddRef(ref refHandle);
            var fileHandle = stream.SafeFileHandle.DangerousGetHandle();
            uint hashSize = 0;
            // The first call passes no buffer and only asks for the size. A size of 0 or above 128
            // is rejected before any memory is allocated.
            if (!CryptCATAdminCalcHashFromFileHandle2(admin, fileHandle, ref hashSize, IntPtr.Zero, 0) || hashSize == 0 || hashSize > 128) return false;
            hash = Marshal.AllocHGlobal((int)hashSize);
            if (!CryptCATAdminCalcHashFromFileHandle2(admin, fileHandle, ref hashSize, hash, 0)) return false;
            // Passing IntPtr.Zero as the previous context returns only the first matching catalog,
            // and no further catalogs are tried.
            catalog = CryptCATAdminEnumCatalogFromHash(admin, hash, hashSize, 0, IntPtr.Zero);
            if (catalog == IntPtr.Zero) return false;
            var info = new CatalogInfo { size = (uint)Marshal.SizeOf<CatalogInfo>(), path = "" };
            if (!CryptCATCatalogInfoFromContext(catalog, ref info, 0)) return false;
            var hashBytes = new byte[hashSize];
            Marshal.Copy(hash, hashBytes, 0, (int)hashSize);
            catalogPath = Marshal.StringToCoTaskMemUni(info.path);
            // The member tag is the hash as uppercase hex; for example, bytes 0xAB 0x01 give
            // "AB01".
            tag = Marshal.StringToCoTaskMemUni(Convert.ToHexString(hashBytes));
            memberPath = Marshal.StringToCoTaskMemUni(path);
            var catalogData = new CatalogTrust
            {
                size = (uint)Marshal.SizeOf<CatalogTrust>(), catalog = catalogPath, tag = tag, path = memberPath,
                handle = fileHandle, hash = hash, hashSize = hashSize, admin = admin
            };
            // TrustData holds only a pointer, so the catalog data is copied into unmanaged memory.
            // That memory is freed only after both WinVerifyTrust calls.
            file = Marshal.AllocHGlobal(Marshal.SizeOf<CatalogTrust>());
            Marshal.StructureToPtr(catalogData, file, false);
            var data = new TrustData
            {
                size = (uint)Marshal.SizeOf<TrustData>(), ui = 2, revocation = 1, choice = 2,
                file = file, action = 1, flags = 0x00002080 | (allowNetwork ? 0u : 0x00001000)
            };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            // Only a result of 0 counts as trusted. The finally block repeats the call with action
            // 2 so the state from the first call is closed even when returning early.
            try { return WinVerifyTrust(new IntPtr(-1), ref action, ref data) == 0; }
            finally { data.action = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
        }
        finally
        {
            if (refHandle) stream.SafeFileHandle.DangerousRelease();
            if (file != IntPtr.Zero) Marshal.FreeHGlobal(file);
            if (catalogPath != IntPtr.Zero) Marshal.FreeCoTaskMem(catalogPath);
            if (tag != IntPtr.Zero) Marshal.FreeCoTaskMem(tag);
            if (memberPath != IntPtr.Zero) Marshal.FreeCoTaskMem(memberPath);
            if (hash != IntPtr.Zero) Marshal.FreeHGlobal(hash);
            // The catalog context came from the admin context, so it is released first. The admin
            // context is always released because it was acquired before the try.
            if (catalog != IntPtr.Zero) CryptCATAdminReleaseCatalogContext(admin, catalog, 0);
            CryptCATAdminReleaseContext(admin, 0);
        }
    }

    /// <summary>
    /// Checks the embedded signature of the file open in the stream. The path is passed alongside
    /// the handle, and the stream must stay open for the whole call.
    /// </summary>
    public static bool Verify(FileStream stream, string path, bool allowNetwork = false)
    {
        var pathPtr = Marshal.StringToCoTaskMemUni(path);
        var filePtr = IntPtr.Zero;
        var refHandle = false;
        try
        {
            stream.SafeFileHandle.DangerousAddRef(ref refHandle);
            var fileData = new FileInfoData { size = (uint)Marshal.SizeOf<FileInfoData>(), path = pathPtr,
                handle = stream.SafeFileHandle.DangerousGetHandle() };
            filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfoData>());
            Marshal.StructureToPtr(fileData, filePtr, false);
            var data = new TrustData { size = (uint)Marshal.SizeOf<TrustData>(), ui = 2, revocation = 1, choice = 1,
                file = filePtr, action = 1, flags = 0x00002080 | (allowNetwork ? 0u : 0x00001000) };
            var action = new Guid("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
            try
            {
                var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
                // A result of 0 returns true without any catalog lookup. Only 0x800B0100 leads to
                // catalog checks, and the SHA1 check runs only if SHA256 fails; any other nonzero
                // result returns false.
                return result == 0 || (result == unchecked((int)0x800B0100) &&
                    (VerifyCatalog(stream, path, allowNetwork, "SHA256") || VerifyCatalog(stream, path, allowNetwork, "SHA1")));
            }
            finally { data.action = 2; WinVerifyTrust(new IntPtr(-1), ref action, ref data); }
        }
        finally
        {
            if (refHandle) stream.SafeFileHandle.DangerousRelease();
            if (filePtr != IntPtr.Zero) Marshal.FreeHGlobal(filePtr);
            // The path buffer is allocated before the try, so it is freed on every exit path.
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }
}

/// <summary>
/// A positional record whose property names keep their lowercase spelling as declared.
/// </summary>
public record ElevationIntent(
    string requestNonce,
    string filePath,
    string sha256,
    string userSid,
    int processId,
    int sessionId,
    string reason,
    string[] arguments);
