/*
 * Members that newer .NET has and .NET Framework 4.8 lacks, as C# 14 extension members and small
 * types, so that the setup and the agent compile for net48 and run under Mono unchanged.
 */
global using System.Net.Http;
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;

namespace System.Runtime.CompilerServices
{
    /// <summary>Lets records and init accessors compile for net48.</summary>
    internal static class IsExternalInit { }
}

namespace System.Threading.Tasks
{
    /// <summary>The non-generic TaskCompletionSource of newer .NET.</summary>
    internal sealed class TaskCompletionSource
    {
        private readonly TaskCompletionSource<bool> source;
        public TaskCompletionSource(TaskCreationOptions options) => source = new TaskCompletionSource<bool>(options);
        public Task Task => source.Task;
        public void SetResult() => source.SetResult(true);
        /// <summary>
        /// Mono aborts background threads at exit, so SetupGate's thread can land in its catch
        /// after SetResult; the abort then leaves the completed task as it is.
        /// </summary>
        public void SetException(Exception exception) => source.TrySetException(exception);
    }
}

namespace System.Security.Cryptography
{
    internal static class CryptographicOperations
    {
        /// <summary>Compares every byte whatever the first difference, so the time does not tell where it is.</summary>
        public static bool FixedTimeEquals(byte[] left, byte[] right)
        {
            if (left.Length != right.Length) return false;
            var difference = 0;
            for (var i = 0; i < left.Length; i++) difference |= left[i] ^ right[i];
            return difference == 0;
        }
    }
}

namespace ElevateAdmin
{
    internal static class NetFrameworkCompat
    {
        extension(SHA256)
        {
            public static byte[] HashData(Stream stream) { using var sha = SHA256.Create(); return sha.ComputeHash(stream); }
        }

        extension(Convert)
        {
            public static string ToHexString(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");
            public static byte[] FromHexString(string hex)
            {
                if (hex.Length % 2 != 0) throw new FormatException("Hex string length must be even");
                var bytes = new byte[hex.Length / 2];
                for (var i = 0; i < bytes.Length; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
                return bytes;
            }
        }

        extension(File)
        {
            /// <summary>Replaces an existing target in one step, as MoveFileEx with replace-existing does.</summary>
            public static void Move(string source, string target, bool overwrite)
            {
                if (overwrite && File.Exists(target)) File.Replace(source, target, null);
                else File.Move(source, target);
            }
        }

        extension(Environment)
        {
            /// <summary>The running program's file: under Mono the process is mono, so the entry assembly's .exe.</summary>
            public static string? ProcessPath => Assembly.GetEntryAssembly()?.Location;
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension(Process process)
        {
            /// <summary>Ends only this process; the child processes of a tree are not looked for.</summary>
            public void Kill(bool entireProcessTree) => process.Kill();
        }

        extension(CancellationTokenSource source)
        {
            /// <summary>Requests cancellation with the callbacks run on the thread pool.</summary>
            public Task CancelAsync() => Task.Run(source.Cancel);
        }
    }
}

/// <summary>
/// The dialog's TextBox: Mono's TextBox draws no placeholder text, so PlaceholderText is shown as
/// the box's tool tip. Declared in the global namespace, it is the TextBox that Program uses.
/// </summary>
internal sealed class TextBox : System.Windows.Forms.TextBox
{
    public string PlaceholderText { set => new System.Windows.Forms.ToolTip().SetToolTip(this, value); }
}
