/*
 * Checks licence activation, the update check and log sending by pointing
 * Properties.Settings.Default.ServiceUrl first at a live ServiceStandIn and then at an address
 * from Unreachable, asserting the result each time. The settings are shared static state, so each
 * test sets ServiceUrl itself right before the calls it checks. Check turns the event-driven
 * UpdateCheck into one awaited status.
 */
using BravoTra.Diagnostics;
using TVBrowser.Licensing;
using TVBrowser.Services;
using TVBrowser.Utility;

namespace TVBrowser.Tests;

/// <summary>The licence, the update check and the crash reports, against the web service's stand-in.
/// One class, since they all read the one ServiceUrl setting.</summary>
public class ServiceTests
{
    /// <summary>
    /// Disposes the ServiceStandIn at once, so the returned Url points at a closed server and every
    /// call to it fails.
    /// </summary>
    private static string Unreachable()
    {
        var closed = new ServiceStandIn("1.0.0");
        closed.Dispose();
        return closed.Url;
    }

    /// <summary>
    /// Completes with the first State other than Checking, or throws a TimeoutException after 30
    /// seconds.
    /// </summary>
    private static async Task<UpdateCheck.Status> Check()
    {
        var check = new UpdateCheck(false);
        var done = new TaskCompletionSource<UpdateCheck.Status>();
        // The handler is attached before Enabled is set, so a change raised while enabling is not
        // missed; TrySetResult ignores any later events.
        check.Changed += () =>
        {
            if (check.State != UpdateCheck.Status.Checking) done.TrySetResult(check.State);
        };
        check.Enabled = true;
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    [Fact]
    public async Task A_product_key_is_refused_and_the_guide_stays_locked()
    {
        using var service = new ServiceStandIn("1.0.0");
        Properties.Settings.Default.ServiceUrl = service.Url;
        Properties.Settings.Default.LicenceKey = "ABCD-EFGH";
        Assert.False(LicenceState.IsLicensed);
        var result = await LicenceState.ActivateAsync(Properties.Settings.Default.LicenceKey);
        Assert.False(result.Ok);
        Assert.Equal("This product key isn't valid.", result.Message);
        Assert.False(LicenceState.IsLicensed);

        // The same key against a closed server must give a reach error, not the refusal message.
        Properties.Settings.Default.ServiceUrl = Unreachable();
        result = await LicenceState.ActivateAsync("ABCD-EFGH");
        Assert.False(result.Ok);
        Assert.StartsWith("Couldn't reach the licence server", result.Message);
        Assert.False(LicenceState.IsLicensed);
    }

    [Fact]
    public async Task The_update_check_tells_a_newer_version_from_the_running_one()
    {
        using (var newer = new ServiceStandIn("99.1.0"))
        {
            Properties.Settings.Default.ServiceUrl = newer.Url;
            Assert.Equal(UpdateCheck.Status.Available, await Check());
        }

        // Serving exactly UpdateCheck.Running yields Latest, while 99.1.0 above yields Available.
        using (var same = new ServiceStandIn(UpdateCheck.Running.ToString()))
        {
            Properties.Settings.Default.ServiceUrl = same.Url;
            Assert.Equal(UpdateCheck.Status.Latest, await Check());
        }

        Properties.Settings.Default.ServiceUrl = Unreachable();
        Assert.Equal(UpdateCheck.Status.Unknown, await Check());

        // Disabling reports NotChecked directly, without waiting for any event.
        var off = new UpdateCheck(true);
        off.Enabled = false;
        Assert.Equal(UpdateCheck.Status.NotChecked, off.State);
    }

    [Fact]
    public async Task Logs_are_sent_as_a_numbered_report()
    {
        using var service = new ServiceStandIn("1.0.0");
        Properties.Settings.Default.ServiceUrl = service.Url;
        AppLog.Warn("the picture froze");

        // This ServiceStandIn has received no report yet, so the number it returns is 1.
        Assert.Equal((SendLogsOutcome.Sent, 1), await CrashReporter.SendLogsAsync());
        Assert.Contains("the picture froze", service.Reports.Single());

        Properties.Settings.Default.ServiceUrl = Unreachable();
        Assert.Equal((SendLogsOutcome.Failed, null), await CrashReporter.SendLogsAsync());
    }
}
