/*
 * Runs an install or upgrade only while holding a named system mutex, and fails at once if another
 * holder exists. Mutex ownership is tied to the acquiring thread, so one dedicated thread acquires
 * the mutex, runs the operation synchronously and releases it, then reports the outcome through a
 * TaskCompletionSource.
 */
using System;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace ElevateAdmin;

public static class SetupGate
{
    public static Task Run(Func<Task> operation,
        string name="Global\\ElevateAdminSetup")
    {
        // Only the global name or a local test name ending in 32 lowercase hex characters is
        // accepted.
        if(name!="Global\\ElevateAdminSetup"&&!Regex.IsMatch(name,
            @"^Local\\ElevateAdminSetup-Test-[a-f0-9]{32}$"))
            throw new ArgumentException("Invalid setup lock name");
        var completed=new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var thread=new Thread(() =>
        {
            try {
                using var mutex=new Mutex(false,name);
                bool owned;
                // A zero timeout means no waiting. An abandoned mutex still counts as acquired.
                try { owned=mutex.WaitOne(0); }
                catch(AbandonedMutexException) { owned=true; }
                if(!owned) throw new Win32Exception(
                    1618,"Another Elevate Admin install or upgrade is in progress. Close it or wait for completion.");
                // Blocking here keeps ReleaseMutex on the owning thread.
                try { operation().GetAwaiter().GetResult(); }
                finally { mutex.ReleaseMutex(); }
                completed.SetResult();
            }
            catch(Exception failure) { completed.SetException(failure); }
        }) { IsBackground=true, Name="ElevateAdmin setup lock" };
        thread.Start();
        return completed.Task;
    }
}
