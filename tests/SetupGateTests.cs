using System.ComponentModel;

namespace ElevateAdmin.Tests;

public class SetupGateTests
{
    [Fact]
    public async Task SecondRunWhileTheFirstHoldsTheGateFailsWith1618()
    {
        var name = @"Local\ElevateAdminSetup-Test-" + Guid.NewGuid().ToString("N");
        var release = new TaskCompletionSource<bool>();
        var first = SetupGate.Run(() => release.Task, name);
        await Task.Delay(200);
        var error = await Assert.ThrowsAsync<Win32Exception>(() => SetupGate.Run(() => Task.CompletedTask, name));
        Assert.Equal(1618, error.NativeErrorCode);
        release.SetResult(true);
        await first;
        await SetupGate.Run(() => Task.CompletedTask, name);
    }

    [Fact]
    public void AnInvalidNameIsRefused() =>
        Assert.Throws<ArgumentException>(() => { _ = SetupGate.Run(() => Task.CompletedTask, @"Local\ElevateAdminSetup-Other"); });
}
