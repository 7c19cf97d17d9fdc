using System;
using System.Data.SqlClient;
using System.Threading;
using Xunit;

/// <summary>
/// The service started as Main starts it, with App.config's settings. One class, so that no two tests
/// share the scheduler, StatusReporter or the stand-ins' ports at once.
/// </summary>
public sealed class SyncServiceTests : IDisposable
{
    private readonly SyncService _service = new SyncService();

    public SyncServiceTests()
    {
        StatusReporter.LastWmsSyncAt = null;
        StatusReporter.SetLastWmsSyncFailureMessage(null);
    }

    public void Dispose()
    {
        _service.StopSync();
        // Pooled connections would outlive this test's database stand-in.
        SqlConnection.ClearAllPools();
    }

    [Fact]
    public void SyncFailsWhenTheDatabaseDoesNotAnswer()
    {
        _service.StartSync();

        WaitFor(() => StatusReporter.LastWmsSyncFailureMessage != null);
        Assert.StartsWith("WMS sync job failed: ", StatusReporter.LastWmsSyncFailureMessage);
        Assert.Null(StatusReporter.LastWmsSyncAt);
    }

    private static void WaitFor(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 30000, "SyncJob did not finish in 30 seconds.");
            Thread.Sleep(100);
        }
    }
}
