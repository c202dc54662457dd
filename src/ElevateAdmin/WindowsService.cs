/*
 * Runs the agent as a Windows service and installs, starts, stops and deletes that service through
 * the advapi32 service control manager API. Run is the service-side entry: it hands a service-main
 * callback to the dispatcher, reports start-pending, then running, then stopped, and cancels the
 * work when a stop or shutdown control arrives. The setup-side methods open a manager handle, then
 * a service handle with only the access rights they need, and close both in finally blocks. Start,
 * StopService and RecoverOwnedProcess first call EnsureOwned, so they act only on a service whose
 * registered command line is exactly the agent path with --service. Polling waits use a 40-second
 * limit and 250 ms steps.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace ElevateAdmin;

public static class WindowsService
{
    public const string Name = "ElevateAdminAgent";
    /// <summary>
    /// The delegates live in static fields so they stay reachable for the whole time native code
    /// holds pointers to them; held only in locals, the garbage collector could collect them while
    /// the service control manager still calls them.
    /// </summary>
    private static ServiceMain? main;
    private static Handler? handler;

    public static void Run(Func<CancellationToken, Task> work)
    {
        using var stop = new CancellationTokenSource();
        main = (_, _) =>
        {
            // Initial report: own-process service (16), start pending (2), no controls accepted
            // yet, and a 30-second wait hint with checkpoint 1, so the manager allows that long
            // for the next progress report.
            var status = new Status { type = 16, state = 2, waitHint = 30000, checkpoint = 1 };
            object gate = new(); IntPtr handle = IntPtr.Zero;
            // Handles stop (1) and shutdown (5): reports stop pending under the gate, because the
            // service thread also calls SetServiceStatus, then cancels the token so the work ends
            // and the finally block reports stopped.
            handler = control => { if (control is 1 or 5) { lock (gate) { status.state = 3; status.controls = 0; status.waitHint = 30000; status.checkpoint++; SetServiceStatus(handle, ref status); } stop.CancelAsync(); } };
            // The handle is assigned after the handler is created, but the handler can be called
            // only after registration succeeds. If registration fails, the method returns without
            // reporting any status.
            handle = RegisterServiceCtrlHandler(Name, handler); if (handle == IntPtr.Zero) return;
            SetServiceStatus(handle, ref status);
            try
            {
                // The identity is loaded before running is reported, so a failure here skips the
                // running state and ends in the stopped report with exit code 1.
                IdentityStore.Load();
                // Running (4), accepting stop (1) and shutdown (4), which add up to 5; checkpoint
                // and wait hint go back to 0 as they must outside pending states.
                lock (gate) { status.state = 4; status.controls = 5; status.waitHint = 0; status.checkpoint = 0; SetServiceStatus(handle, ref status); }
                // Blocks the dispatcher's service thread until the work completes. Cancellation
                // after a stop request is a normal exit with code 0; any other exception sets the
                // exit code to 1.
                work(stop.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
            catch { status.win32Exit = 1; }
            finally
            {
                // Always reports stopped (1). The failure actions flag set in Install makes a
                // nonzero exit code count as a failure that can trigger a restart.
                lock (gate) { status.state = 1; status.controls = 0; status.waitHint = 0; status.checkpoint = 0; SetServiceStatus(handle, ref status); }
            }
        };
        // The dispatcher table must end with an all-null entry.
        var entries = new[] { new Entry { name = Name, main = main }, new Entry() };
        // Blocks until the service stops, and fails when the process was not launched by the
        // service control manager.
        if (!StartServiceCtrlDispatcher(entries)) throw new Win32Exception(Marshal.GetLastWin32Error());
    }

    private static IntPtr Manager(uint access) { var h = OpenSCManager(null, null, access); if (h == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); return h; }
    private static IntPtr Service(IntPtr manager, uint access) { var h = OpenService(manager, Name, access); if (h == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error()); return h; }

    public static bool Installed()
    {
        // Connects to the manager and opens the service with query access (0x4). Error 1060
        // (service does not exist) means not installed; any other error is thrown instead of being
        // read as absent.
        var m = Manager(1); try { var s = OpenService(m, Name, 0x4); if (s == IntPtr.Zero) { if (Marshal.GetLastWin32Error() == 1060) return false; throw new Win32Exception(Marshal.GetLastWin32Error()); } CloseServiceHandle(s); return true; } finally { CloseServiceHandle(m); }
    }

    public static void EnsureOwned()
    {
        // A missing key yields a null image path, so the comparison fails and the method throws; a
        // service that is absent is treated like one owned by something else.
        using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\" + Name);
        var image = key?.GetValue("ImagePath") as string;
        // Must match the command line Install writes, with the executable in quotes and the
        // --service argument, compared case-insensitively.
        var expected = "\"" + ProtectedFiles.AgentPath + "\" --service";
        if (!string.Equals(image, expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Existing service does not belong to this installer; refusing to change it.");
    }

    private static void Wait(IntPtr service, int state)
    {
        var until = DateTime.UtcNow.AddSeconds(40);
        while (DateTime.UtcNow < until)
        {
            if (!QueryServiceStatus(service, out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (status.state == state) return;
            // While waiting for running (4), a switch to stopped (1) means the service failed
            // during startup, so this fails at once instead of waiting out the 40 seconds.
            if (state == 4 && status.state == 1) throw new InvalidOperationException("Agent stopped during startup. Repair the installation after checking identity.dat and agent.log.");
            Thread.Sleep(250);
        }
        throw new TimeoutException("Timed out waiting for ElevateAdminAgent state.");
    }

    public static void Install(string executable)
    {
        var manager = Manager(0x3); try
        {
            // Full access, own process (0x10), automatic start (2), normal error control (1),
            // running under the default LocalSystem account because the user is null.
            var service = CreateService(manager, Name, "Elevate Admin Agent (Audit Preview)", 0xF01FF, 0x10, 2, 1, "\"" + executable + "\" --service", null, IntPtr.Zero, null, null, null);
            if (service == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                var actions = Marshal.AllocHGlobal(Marshal.SizeOf<ActionEntry>() * 3);
                try
                {
                    // Three actions: restart after 60 s, restart after 120 s, then no action (type
                    // 0); the third delay has no effect.
                    for (var i = 0; i < 3; i++) Marshal.StructureToPtr(new ActionEntry { type = i < 2 ? 1 : 0, delay = i == 0 ? 60000 : 120000 }, actions + (i * Marshal.SizeOf<ActionEntry>()), false);
                    // The failure count resets after 86400 seconds, one day without failures.
                    var failure = new FailureActions { reset = 86400, count = 3, actions = actions };
                    if (!ChangeServiceConfig2(service, 2, ref failure)) throw new Win32Exception(Marshal.GetLastWin32Error());
                }
                finally { Marshal.FreeHGlobal(actions); }
                // Information level 4 sets the failure actions flag, so the actions also apply
                // when the service stops itself with a nonzero exit code, as Run does after an
                // unhandled exception.
                var failures = 1; if (!SetFailureFlag(service, 4, ref failures)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if (!StartService(service, 0, IntPtr.Zero)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Install returns only once the new service reports running, and throws if it
                // stops or does not start within 40 seconds.
                Wait(service, 4);
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    public static void Start()
    {
        EnsureOwned();
        var manager = Manager(1); try
        {
            var service = Service(manager, 0x10 | 0x4); try
            {
                // Error 1056 (already running) is accepted, and the state is still confirmed by
                // waiting for running.
                if (!StartService(service, 0, IntPtr.Zero) && Marshal.GetLastWin32Error() != 1056) throw new Win32Exception(Marshal.GetLastWin32Error());
                Wait(service, 4);
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }

    /// <summary>
    /// With recoverForUpgrade set, a service that does not stop within 40 seconds has its process
    /// killed through RecoverOwnedProcess; without it, the timeout is thrown.
    /// </summary>
    public static void StopService(bool recoverForUpgrade = false)
    {
        EnsureOwned();
        var manager = Manager(1); try
        {
            var service = Service(manager, 0x4 | 0x20); try
            {
                var until = DateTime.UtcNow.AddSeconds(40);
                var requested = false;
                while (DateTime.UtcNow < until)
                {
                    if (!QueryServiceStatus(service, out var status)) throw new Win32Exception(Marshal.GetLastWin32Error());
                    if (status.state == 1) return;
                    // The stop control is sent only once, and only from running (4) or paused (7);
                    // pending states are just polled until they settle.
                    if (!requested && status.state is 4 or 7)
                    {
                        if (ControlService(service, 1, out _)) requested = true;
                        else
                        {
                            var error = Marshal.GetLastWin32Error();
                            // Error 1062 (service not active) means it is already stopped, so
                            // there is nothing to do.
                            if (error == 1062) return;
                            // Error 1061 (cannot accept control now) leaves requested false, so
                            // the next poll sends the stop again.
                            if (error != 1061) throw new Win32Exception(error);
                        }
                    }
                    Thread.Sleep(250);
                }
                if (!recoverForUpgrade) throw new TimeoutException("Agent did not stop within 40 seconds.");
                RecoverOwnedProcess(service);
                // After the kill, the manager must still report stopped (1) within another 40
                // seconds.
                Wait(service, 1);
            }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }
    private static void RecoverOwnedProcess(IntPtr service)
    {
        EnsureOwned();
        // Level 0 returns status with the process ID. The size passed must match the ProcessStatus
        // layout.
        if (!QueryServiceStatusEx(service, 0, out var before, Marshal.SizeOf<ProcessStatus>(), out _)) throw new Win32Exception(Marshal.GetLastWin32Error());
        if (before.state == 1) return;
        // Only an own-process service (0x10) with a real process ID that is not this setup process
        // may be killed.
        if (before.type != 0x10 || before.pid <= 0 || before.pid == Environment.ProcessId) throw new InvalidOperationException("Cannot safely recover this service process.");
        using var process = System.Diagnostics.Process.GetProcessById(before.pid);
        // The process must run in session 0, where services run, and its executable must be the
        // installed agent path; reading MainModule can itself throw if the process has exited.
        if (process.SessionId != 0 || !string.Equals(process.MainModule?.FileName, ProtectedFiles.AgentPath, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("Recovery process path or session mismatch; no process stopped.");
        // The second query confirms the same process ID is still the running service, so a process
        // that exited and had its ID reused between the checks is not killed.
        if (!QueryServiceStatusEx(service, 0, out var current, Marshal.SizeOf<ProcessStatus>(), out _) || current.pid != before.pid || current.state == 1) throw new InvalidOperationException("Service changed during recovery; retry upgrade.");
        // Kill(false) ends only this process, not its child processes.
        process.Kill(false); if (!process.WaitForExit(10000)) throw new TimeoutException("Owned agent process did not exit.");
    }

    public static void Remove()
    {
        // Removing an absent service is a no-op. StopService also applies the ownership check
        // before anything is deleted.
        if (!Installed()) return;
        StopService();
        var manager = Manager(1); try
        {
            // Delete access (0x10000) is needed to mark the service for deletion.
            var service = Service(manager, 0x10000 | 0x4); try { if (!DeleteService(service)) throw new Win32Exception(Marshal.GetLastWin32Error()); }
            finally { CloseServiceHandle(service); }
        }
        finally { CloseServiceHandle(manager); }
    }


    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool StartServiceCtrlDispatcher(Entry[] table);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr RegisterServiceCtrlHandler(string name, Handler handler);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool SetServiceStatus(IntPtr handle, ref Status status);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr OpenSCManager(string? machine, string? database, uint access);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr CreateService(IntPtr manager, string name, string display, uint access, uint type, uint start, uint error, string path, string? group, IntPtr tag, string? deps, string? user, string? password);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern IntPtr OpenService(IntPtr manager, string name, uint access);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool StartService(IntPtr service, int count, IntPtr arguments);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool ControlService(IntPtr service, int control, out Status status);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool QueryServiceStatus(IntPtr service, out Status status);
    [DllImport("advapi32.dll", CharSet=CharSet.Unicode, SetLastError=true)] private static extern bool ChangeServiceConfig2(IntPtr service, int info, ref FailureActions actions);
    /// <summary>
    /// Same export as ChangeServiceConfig2 but with a ref int, because the failure actions flag
    /// structure holds a single BOOL.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint="ChangeServiceConfig2W", ExactSpelling=true, SetLastError=true)] private static extern bool SetFailureFlag(IntPtr service, int info, ref int flag);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool DeleteService(IntPtr service);
    [DllImport("advapi32.dll")] private static extern bool CloseServiceHandle(IntPtr handle);
    [DllImport("advapi32.dll", SetLastError=true)] private static extern bool QueryServiceStatusEx(IntPtr service, int info, out ProcessStatus status, int size, out int needed);

    /// <summary>
    /// Layout of a dispatcher table entry: the service name and a pointer to the service-main
    /// callback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)] private struct Entry { [MarshalAs(UnmanagedType.LPWStr)] public string? name; public ServiceMain? main; }
    /// <summary>
    /// Mirrors the seven integer fields of the Win32 SERVICE_STATUS structure, in order.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct Status { public int type, state, controls, win32Exit, serviceExit, checkpoint, waitHint; }
    [StructLayout(LayoutKind.Sequential)] private struct ActionEntry { public int type, delay; }
    /// <summary>
    /// Mirrors SERVICE_FAILURE_ACTIONS: reset period in seconds, reboot message and command
    /// pointers (left null), then the action count and array.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct FailureActions { public int reset; public IntPtr reboot, command; public int count; public IntPtr actions; }
    /// <summary>
    /// SERVICE_STATUS followed by the process ID and service flags, the layout returned by
    /// QueryServiceStatusEx at level 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ProcessStatus { public int type, state, controls, win32Exit, serviceExit, checkpoint, waitHint, pid, flags; }
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void ServiceMain(int argc, IntPtr argv);
    [UnmanagedFunctionPointer(CallingConvention.Winapi)] private delegate void Handler(int control);
}
