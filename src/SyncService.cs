using System;
using System.Configuration;
using System.IO;
using System.ServiceProcess;
using Quartz;
using Quartz.Impl;
using Serilog;

/// <summary>
/// Runs SyncJob on a schedule, under the service control manager or, when a user started it, in the
/// console.
/// </summary>
public sealed class SyncService : ServiceBase
{
    private IScheduler _scheduler;

    public SyncService()
    {
        // Must match ProjectInstaller's name, which service control commands use.
        ServiceName = "ONE_event_sync";
    }

    public static void Main()
    {
        if (Environment.UserInteractive)
        {
            var service = new SyncService();
            service.StartSync();
            Console.WriteLine("Running. Press any key to stop.");
            Console.ReadKey(true);
            service.StopSync();
        }
        else
        {
            Run(new SyncService());
        }
    }

    protected override void OnStart(string[] args)
    {
        StartSync();
    }

    protected override void OnStop()
    {
        StopSync();
    }

    public void StartSync()
    {
        // A service's working folder is not its own, so the log goes beside the program.
        Log.Logger = new LoggerConfiguration()
            .WriteTo.File(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "sync-.log"), rollingInterval: RollingInterval.Day)
            .CreateLogger();

        var settings = ConfigurationManager.AppSettings;
        var job = JobBuilder.Create<SyncJob>()
            .WithIdentity("SyncJob")
            .UsingJobData("DbConnection", settings["DbConnection"])
            .UsingJobData("ApiEndpoint", settings["ApiEndpoint"])
            .UsingJobData("ApiKey", settings["ApiKey"])
            // SyncJob reads it with GetInt, which fails on a missing key.
            .UsingJobData("LastTransactionID", 0)
            .Build();
        var trigger = TriggerBuilder.Create()
            .StartNow()
            .WithSimpleSchedule(s => s.WithIntervalInSeconds(int.Parse(settings["IntervalSeconds"])).RepeatForever())
            .Build();

        _scheduler = new StdSchedulerFactory().GetScheduler().GetAwaiter().GetResult();
        _scheduler.ScheduleJob(job, trigger).GetAwaiter().GetResult();
        _scheduler.Start().GetAwaiter().GetResult();
        Log.Information("Scheduler started; SyncJob runs every {Interval} seconds", settings["IntervalSeconds"]);
    }

    public void StopSync()
    {
        // Waits for a running sync so it can save its progress.
        _scheduler.Shutdown(true).GetAwaiter().GetResult();
        Log.Information("Scheduler stopped");
        Log.CloseAndFlush();
    }
}
