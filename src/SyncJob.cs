/*
 * Runs as a Quartz job that reads changed records from SQL Server in batches, posts each one as
 * JSON to an HTTP endpoint and records which posts the endpoint accepted. Each pass of the loop
 * calls a stored procedure with the last tracked transaction ID, sets aside oversize rows, loads
 * the change-log rows for the rest, posts them one by one and inserts the accepted IDs into a
 * processed table. After every pass the highest transaction ID seen is written back to the job
 * data map, so later passes and later runs start beyond it. The connection string, endpoint, key
 * and starting ID all come from that map. Any exception is logged, reported to StatusReporter and
 * rethrown.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Quartz;
using Quartz.Impl;
using Serilog;

/// <summary>
/// Makes Quartz keep the LastTransactionID written back into the job data map, so the next
/// scheduled run resumes from it.
/// </summary>
[PersistJobDataAfterExecution]
// Don't allow it to run concurrently with itself. If ONE is running and the process takes longer than X,
// we don't want to kick off duplicate WMSsync runs. 
[DisallowConcurrentExecution]
public sealed class SyncJob : IJob
{
    // Removed from jobs to reduce instatiation and get it down to one instance during service run
    private static readonly HttpClient _client = new HttpClient();

    private static void ConsoleMessage(string message, ConsoleColor color)
    {
        // Writes only when the process has an interactive user; when it runs without one, the Log
        // calls are the only record.
        if (Environment.UserInteractive)
        {
            Console.ForegroundColor = color;
            Console.WriteLine($"[{DateTime.Now}] {message}");
            Console.ResetColor();
        }
    }

    public async Task Execute(IJobExecutionContext context)
    {

        var connString = context.JobDetail.JobDataMap.GetString("DbConnection");
        var apiEndpoint = context.JobDetail.JobDataMap.GetString("ApiEndpoint");
        var apiKey = context.JobDetail.JobDataMap.GetString("ApiKey");
        var trackedTransId = context.JobDetail.JobDataMap.GetInt("LastTransactionID");

        // One connection serves every command in the loop, so each reader is disposed before the
        // next command runs on it.
        using var conn = new SqlConnection(connString);

        try
        {
            await conn.OpenAsync();

            ConsoleMessage($"Found last transaction ID: {trackedTransId}", ConsoleColor.Cyan);
            Log.Information("Found last transaction ID: {TrackedTransId}", trackedTransId);

            int totalEntries = 0;
            int totalProcessed = 0;

            // The client is shared by every run, so the header is added once and later runs see it
            // already present.
            if (!_client.DefaultRequestHeaders.Contains("x-api-key"))
            {
                _client.DefaultRequestHeaders.Add("x-api-key", apiKey);
            }

            // Loops batch by batch until the stored procedure returns no rows; totalEntries and
            // totalProcessed add up across all passes.
            while (true)
            {
                bool hasMore = false;

                var payloads = new List<(int ID, string SyncObject)>();
                var processedIds = new List<int>();
                var missingDataIds = new List<int>();

                // 1. Fetch data
                using (var cmd = new SqlCommand("EXEC two_central_api_changed_data @ThresholdSize, @LastTransactionId", conn))
                {
                    cmd.CommandTimeout = 30;
                    cmd.Parameters.AddWithValue("@ThresholdSize", 50);
                    cmd.Parameters.AddWithValue("@LastTransactionId", trackedTransId);

                    using var reader = await cmd.ExecuteReaderAsync();

                    while (await reader.ReadAsync())
                    {
                        hasMore = true;
                        var id = reader.GetInt32(reader.GetOrdinal("ID"));

                        long dataLength = reader.IsDBNull(reader.GetOrdinal("DataLength")) ? 0 : Convert.ToInt64(reader["DataLength"]);
                        // Rows over 1,000,000 bytes are skipped; for example 2,097,152 bytes
                        // prints as 2.00 MB and only sets the failure message, and the ID still
                        // moves trackedTransId forward.
                        if (dataLength > 1000000)
                        {
                            double sizeMb = dataLength / 1024.0 / 1024.0;
                            ConsoleMessage($"Skipping transaction ID: {id} Size: {sizeMb} MB", ConsoleColor.Magenta);
                            Log.Warning("Skipping transaction ID: {Id} Size: {SizeMb:F2} MB", id, sizeMb);
                            StatusReporter.SetLastWmsSyncFailureMessage($"Transaction ID {id} exceeded maximum size ({sizeMb:F2} MB).");
                        }
                        else
                        {
                            missingDataIds.Add(id);
                        }

                        // Keeps the highest ID seen, whatever order the rows arrive in: starting
                        // at 100 with rows 101, 105 and 103 leaves 105.
                        trackedTransId = Math.Max(trackedTransId, id);
                    }
                }

                // 2. Fetch missing data
                if (missingDataIds.Count > 0)
                {
                    // Builds one parameter name per ID, so three IDs give "@id0, @id1, @id2"
                    // inside the IN list and the values are bound rather than pasted into the SQL.
                    var paramsNames = missingDataIds.Select((_, i) => $"@id{i}").ToList();
                    var missingSql = $"SELECT c.ID, t.OrgCode, t.TransNum, c.TransactionID, t.OrgName, t.ActionValue, t.Ident, c.TrackingType, c.ColumnName, c.PriorValue, c.NewValue, c.DateUpdated, c.Updater FROM WMS_ChangeLog c join WMS_TransactionHistory T ON C.TransactionID = t.ID where t.ID IN ({string.Join(", ", paramsNames)})";

                    using var cmd = new SqlCommand(missingSql, conn);
                    cmd.CommandTimeout = 30;
                    for (int i = 0; i < missingDataIds.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@id{i}", missingDataIds[i]);
                    }

                    using var reader = await cmd.ExecuteReaderAsync();

                    // Each change-log row becomes its own JSON object, so a transaction with
                    // several changed columns produces several posts.
                    while (await reader.ReadAsync())
                    {
                        var missingData = new JObject();
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            var name = reader.GetName(i);
                            if (!reader.IsDBNull(i))
                            {
                                if (name == "DateUpdated")
                                {
                                    // DateUpdated is written as a round-trip ISO 8601 string,
                                    // while other columns go through JToken.FromObject.
                                    missingData[name] = reader.GetDateTime(i).ToString("O"); // ISO 8601 format
                                }
                                else
                                {
                                    missingData[name] = JToken.FromObject(reader.GetValue(i));
                                }
                            }
                            else
                            {
                                // A database null becomes a JSON null, so every column name is
                                // present as a key in each payload.
                                missingData[name] = null;
                            }
                        }
                        // This is c.ID, the change-log row's ID, not the transaction ID; it is the
                        // value later stored in ONE_ProcessedIds.
                        var id = reader.GetInt32(reader.GetOrdinal("ID"));


                        payloads.Add((id, missingData.ToString()));
                    }
                }

                // Payloads can be empty while hasMore is true, when every row was oversize or had
                // no change-log rows; the loop then goes on to the next batch.
                if (payloads.Count == 0)
                {
                    ConsoleMessage("No new data to send.", ConsoleColor.DarkGray);
                }
                else
                {
                    ConsoleMessage($"Found {payloads.Count} entries. Sending to {apiEndpoint}...", ConsoleColor.Cyan);
                }

                foreach (var p in payloads)
                {
                    var currentId = p.ID;
                    var jsonBody = p.SyncObject;
                    totalEntries++;

                    var content = new StringContent(jsonBody, Encoding.UTF8, "application/json");
                    // Posts one payload at a time and waits for each response before sending the
                    // next.
                    var response = await _client.PostAsync(apiEndpoint, content);


                    if (response.IsSuccessStatusCode)
                    {
                        totalProcessed++;
                        processedIds.Add(currentId);
                        ConsoleMessage($" -> ID {currentId} Sent.", ConsoleColor.Green);
                        Log.Information("Payload ID {Id} sent successfully", currentId);
                    }
                    else
                    {
                        // A failed post is logged with its status and body, but its ID stays out
                        // of processedIds, so it is not inserted into ONE_ProcessedIds.
                        var error = await response.Content.ReadAsStringAsync();
                        ConsoleMessage($" -> ID {currentId} Failed. Server said: {response.StatusCode} | {error}", ConsoleColor.Red);
                        Log.Warning("Payload ID {Id} failed. Server said: {StatusCode}", currentId, response.StatusCode);
                    }
                }

                // 3. Mark as processed (if locally saved)
                if (processedIds.Count > 0)
                {
                    var paramsNames = processedIds.Select((_, i) => $"@id{i}").ToList();
                    // Joining with "), (" gives a multi-row insert, for example VALUES (@id0),
                    // (@id1) for two accepted IDs.
                    var markSql = $"INSERT INTO ONE_ProcessedIds (ChangeLogID) VALUES ({string.Join("), (", paramsNames)})";
                    using var cmd = new SqlCommand(markSql, conn);
                    cmd.CommandTimeout = 30;
                    for (int i = 0; i < processedIds.Count; i++)
                    {
                        cmd.Parameters.AddWithValue($"@id{i}", processedIds[i]);
                    }
                    var rowsAffected = await cmd.ExecuteNonQueryAsync();
                    Log.Information("Marked {Rows} rows as processed in the database.", rowsAffected);
                }

                // Stored after every pass, not only at the end, so progress from finished batches
                // is already in the map when a later pass throws.
                context.JobDetail.JobDataMap.Put("LastTransactionID", trackedTransId);

                // The loop exits only when the stored procedure returned no rows at all.
                if (!hasMore)
                {
                    ConsoleMessage($"Sync Cycle Complete. Sent: {totalEntries} / Successful: {totalProcessed}", ConsoleColor.Cyan);
                    Log.Information("Sync Cycle Complete. Sent: {TotalEntries} / Successful: {TotalProcessed}", totalEntries, totalProcessed);


                    // Updated only when a cycle reaches this point, so a run that throws leaves
                    // the previous success time in place.
                    StatusReporter.LastWmsSyncAt = DateTime.UtcNow;


                    break;
                }
            }
        }
        catch (Exception e)
        {
            ConsoleMessage($"SqlCommand minded an error: {e.Message}", ConsoleColor.Red);
            Log.Error(e, "SqlCommand Exception in ONESyncJob");
            StatusReporter.SetLastWmsSyncFailureMessage($"WMS sync job failed: {e.Message}");
            // Rethrown after logging so Quartz also sees the run as failed.
            throw;
        }
    }

}
