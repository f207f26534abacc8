using System.Net.Http;
using TVBrowser.Utility;

namespace BravoTra.Diagnostics;

public enum SendLogsOutcome { Sent, Failed }

/// <summary>
/// Logs what went wrong and, when the user has agreed to it, sends the log's tail to the product's
/// web service as a report.
/// </summary>
public static class CrashReporter
{
    /// <summary>Whether reports go out by themselves; null until the user has chosen, kept across starts.</summary>
    public static bool? AutoSend
    {
        get => bool.TryParse(TVBrowser.Properties.Settings.Default.SendCrashReports, out var send) ? send : null;
        set
        {
            TVBrowser.Properties.Settings.Default.SendCrashReports = value?.ToString() ?? "";
            TVBrowser.Properties.Settings.Default.Save();
        }
    }

    /// <summary>An exception that was caught: logged, and reported in the background when AutoSend is on.</summary>
    public static void Handled(Exception ex, string what)
    {
        AppLog.Error(what, ex);
        if (AutoSend == true) _ = SendLogsAsync();
    }

    /// <summary>Sends the log's tail; the number the service gave the report when it was sent.</summary>
    public static async Task<(SendLogsOutcome Outcome, int? ReportId)> SendLogsAsync()
    {
        try
        {
            using var response = await WebService.Http.PostAsync(WebService.Address("report"), new StringContent(AppLog.Tail()));
            if (response.IsSuccessStatusCode && int.TryParse(await response.Content.ReadAsStringAsync(), out var id))
                return (SendLogsOutcome.Sent, id);
            AppLog.Warn($"The report wasn't taken ({(int)response.StatusCode})");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("Couldn't send the report: " + ex.Message);
        }
        return (SendLogsOutcome.Failed, null);
    }
}
