/*
 * The agent's install locations and the file operations that keep them safe: refusing links,
 * replacing files only once the new content is on disk, and protected DACLs on the install root
 * and the data folder, applied through advapi32 SetNamedSecurityInfoW.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;

namespace ElevateAdmin;

public static class ProtectedFiles
{
    public static string InstallRoot => Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "ElevateAdmin");
    public static string AgentPath => Path.Combine(InstallRoot, "ElevateAdminAgent.exe");

    /// <summary>A path that exists as a symbolic link or junction is refused; a missing path passes.</summary>
    public static void RejectLinks(string path)
    {
        var info = new FileInfo(path);
        if ((info.Exists || Directory.Exists(path)) && info.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new InvalidOperationException("Refusing to follow a link at " + path);
    }

    /// <summary>Writes path.new, flushes it to disk and moves it over path.</summary>
    public static void Write(string path, byte[] bytes)
    {
        using (var output = new FileStream(path + ".new", FileMode.Create, FileAccess.Write, FileShare.None)) { output.Write(bytes, 0, bytes.Length); output.Flush(true); }
        File.Move(path + ".new", path, true);
    }

    /// <summary>SYSTEM and Administrators full control, Users read and execute, nothing inherited.</summary>
    public static void SecureInstallDirectory() => Secure(InstallRoot, "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)(A;OICI;0x1200a9;;;BU)");

    /// <summary>SYSTEM and Administrators only, nothing inherited.</summary>
    public static void SecureDirectory(string path) => Secure(path, "D:P(A;OICI;FA;;;SY)(A;OICI;FA;;;BA)");

    private static void Secure(string path, string sddl)
    {
        Directory.CreateDirectory(path);
        var acl = new RawSecurityDescriptor(sddl).DiscretionaryAcl!;
        var dacl = new byte[acl.BinaryLength]; acl.GetBinaryForm(dacl, 0);
        var pinned = GCHandle.Alloc(dacl, GCHandleType.Pinned);
        try
        {
            // File object (1), DACL information (4) with the protected flag (0x80000000).
            var error = SetNamedSecurityInfo(path, 1, 0x80000004, IntPtr.Zero, IntPtr.Zero, pinned.AddrOfPinnedObject(), IntPtr.Zero);
            if (error != 0) throw new Win32Exception(error);
        }
        finally { pinned.Free(); }
    }

    [DllImport("advapi32.dll", CharSet=CharSet.Unicode)] private static extern int SetNamedSecurityInfo(string name, int type, uint info, IntPtr owner, IntPtr group, IntPtr dacl, IntPtr sacl);
}
