/*
 * Runs the whole service end to end. Each test starts SyncService, then polls StatusReporter until
 * a sync run has recorded either a success time or a failure message. It then checks what the
 * servers on ports 14330 and 5080 received and which rows the SQLite file holds, read through
 * Query. The constructor clears StatusReporter's static state, and Dispose stops the sync.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Quartz;
using Quartz.Impl;
using Xunit;

/// <summary>
/// The service started as Main starts it, with App.config's settings. One class, so that no two tests
/// share the scheduler, StatusReporter or the stand-ins' ports at once.
/// </summary>
public sealed class SyncServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets new temp paths, so no database or received-lines file carries over
    /// between tests.
    /// </summary>
    private readonly string _databaseFile = Path.GetTempPath() + Guid.NewGuid();
    private readonly string _receivedFile = Path.GetTempPath() + Guid.NewGuid();
    private readonly SyncService _service = new SyncService();

    public SyncServiceTests()
    {
        // StatusReporter is static, so a value left by an earlier test would let WaitFor return at
        // once.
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
        // No database server is listening here, so the run can only fail and must record no
        // success time.
        _service.StartSync();

        WaitFor(() => StatusReporter.LastWmsSyncFailureMessage != null);
        Assert.StartsWith("WMS sync job failed: ", StatusReporter.LastWmsSyncFailureMessage);
        Assert.Null(StatusReporter.LastWmsSyncAt);
    }

    [Fact]
    public async Task SyncCycleSendsEachChangeOnceAndMarksIt()
    {
        using var database = new TdsServer(14330, _databaseFile);
        using var api = new ApiServer(5080, "local-dev-key", _receivedFile);
        _service.StartSync();
        WaitFor(() => StatusReporter.LastWmsSyncAt != null);

        var sent = File.ReadAllLines(_receivedFile);
        Assert.Equal(6, sent.Length);
        Assert.Equal("{\"ID\":1,\"OrgCode\":\"NW01\",\"TransNum\":\"TR-1001\",\"TransactionID\":1,\"OrgName\":\"Northwind Depot\","
            + "\"ActionValue\":\"RECEIVE\",\"Ident\":\"PAL-0001\",\"TrackingType\":\"INSERT\",\"ColumnName\":\"Quantity\",\"PriorValue\":null,"
            + "\"NewValue\":\"40\",\"DateUpdated\":\"2026-08-01T09:15:00.2500000\",\"Updater\":\"jsmith\"}", sent[0]);
        // Six lines are posted and IDs 1 to 6 are marked. Yet the run still sets a failure message
        // for transaction 4, so a run can record both a success time and a failure.
        Assert.Equal(new long[] { 1, 2, 3, 4, 5, 6 }, Query("SELECT ChangeLogID FROM ONE_ProcessedIds ORDER BY ChangeLogID"));
        // Transaction 4's change is over the size limit.
        Assert.Equal("Transaction ID 4 exceeded maximum size (0.95 MB).", StatusReporter.LastWmsSyncFailureMessage);

        // Query also runs writes. A non-select yields no rows, so it just returns an empty list.
        Query("INSERT INTO WMS_TransactionHistory VALUES (5, 'NW01', 'TR-1005', 'Northwind Depot', 'PICK', NULL);"
            + "INSERT INTO WMS_ChangeLog (TransactionID, ColumnName, NewValue, DateUpdated) VALUES (5, 'Quantity', '3', '2026-08-04 07:00:00')");
        // Cleared so that WaitFor waits for the triggered run rather than seeing the first run's
        // time.
        StatusReporter.LastWmsSyncAt = null;
        await (await new StdSchedulerFactory().GetScheduler()).TriggerJob(new JobKey("SyncJob"));
        WaitFor(() => StatusReporter.LastWmsSyncAt != null);

        // Only lines after the first run's count. One line starting with ID 8, plus seven marked
        // IDs in all, shows that earlier changes were neither resent nor marked twice.
        var next = File.ReadAllLines(_receivedFile).Skip(sent.Length).ToList();
        Assert.Single(next);
        Assert.StartsWith("{\"ID\":8,", next[0]);
        Assert.Equal(7, Query("SELECT ChangeLogID FROM ONE_ProcessedIds").Count);
    }

    [Fact]
    public void RefusedPostIsNotMarkedProcessed()
    {
        using var database = new TdsServer(14330, _databaseFile);
        // This key differs from the one that succeeded above. The run still records a sync time,
        // but nothing is received and nothing is marked.
        using var api = new ApiServer(5080, "another-key", _receivedFile);
        _service.StartSync();
        WaitFor(() => StatusReporter.LastWmsSyncAt != null);

        Assert.False(File.Exists(_receivedFile));
        Assert.Empty(Query("SELECT ChangeLogID FROM ONE_ProcessedIds"));
    }

    private List<long> Query(string sql)
    {
        using var connection = new SqliteConnection("Data Source=" + _databaseFile);
        connection.Open();
        using var reader = new SqliteCommand(sql, connection).ExecuteReader();
        var values = new List<long>();
        while (reader.Read())
        {
            values.Add(reader.GetInt64(0));
        }
        return values;
    }

    /// <summary>
    /// Checks every 100 ms and fails after 30000 ms of sleeps. Time spent inside condition() is not
    /// counted.
    /// </summary>
    private static void WaitFor(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 100)
        {
            Assert.True(waited < 30000, "SyncJob did not finish in 30 seconds.");
            Thread.Sleep(100);
        }
    }
}
