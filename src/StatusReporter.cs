using System;

/// <summary>
/// The service's last known sync state, kept for whoever asks while it runs.
/// </summary>
public static class StatusReporter
{
    public static DateTime? LastWmsSyncAt { get; set; }

    public static string LastWmsSyncFailureMessage { get; private set; }

    public static void SetLastWmsSyncFailureMessage(string message)
    {
        LastWmsSyncFailureMessage = message;
    }
}
