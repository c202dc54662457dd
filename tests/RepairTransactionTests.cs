namespace ElevateAdmin.Tests;

public class RepairTransactionTests
{
    private readonly List<string> steps = new();

    private RepairOperations Operations(string? failing = null, string? failingRecovery = null)
    {
        Action Step(string name) => () => { steps.Add(name); if (name == failing || name == failingRecovery) throw new IOException(name); };
        return new RepairOperations(Step("Prepare"), Step("Stop"), () => { Step("Install")(); return Task.CompletedTask; },
            () => { Step("StartAndVerify")(); return Task.CompletedTask; }, Step("Commit"), Step("Restore"), Step("RestartPrevious"), Step("Cleanup"));
    }

    [Fact]
    public async Task SuccessCleansUpAfterCommit()
    {
        await RepairTransaction.Run(Operations());
        Assert.Equal(new[] { "Prepare", "Stop", "Install", "StartAndVerify", "Commit", "Cleanup" }, steps);
    }

    [Fact]
    public async Task FailureAfterStopRestoresRestartsAndRethrowsTheOriginal()
    {
        var error = await Assert.ThrowsAsync<IOException>(() => RepairTransaction.Run(Operations("StartAndVerify")));
        Assert.Equal("StartAndVerify", error.Message);
        Assert.Equal(new[] { "Prepare", "Stop", "Install", "StartAndVerify", "Restore", "RestartPrevious" }, steps);
    }

    [Fact]
    public async Task FailureInStopSkipsRestore()
    {
        await Assert.ThrowsAsync<IOException>(() => RepairTransaction.Run(Operations("Stop")));
        Assert.Equal(new[] { "Prepare", "Stop", "RestartPrevious" }, steps);
    }

    [Fact]
    public async Task FailedRecoveryCarriesBothExceptions()
    {
        var error = await Assert.ThrowsAsync<AggregateException>(() => RepairTransaction.Run(Operations("Install", "Restore")));
        Assert.Equal(new[] { "Install", "Restore" }, error.InnerExceptions.Select(e => e.Message));
    }
}
