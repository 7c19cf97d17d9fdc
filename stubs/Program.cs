using System;
using System.Threading;

/// <summary>
/// Starts both stand-ins: Stubs.exe SQL-PORT DATABASE-FILE API-PORT API-KEY RECEIVED-FILE.
/// </summary>
public static class Program
{
    public static void Main(string[] args)
    {
        using var database = new TdsServer(int.Parse(args[0]), args[1]);
        using var api = new ApiServer(int.Parse(args[2]), args[3], args[4]);
        Console.WriteLine($"SQL Server stand-in on 127.0.0.1,{args[0]} ({args[1]}); ONE API stand-in on 127.0.0.1:{args[2]} ({args[4]})");
        Thread.Sleep(Timeout.Infinite);
    }
}
