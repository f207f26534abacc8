using System.Net.Http;
using BravoTra.Diagnostics;

namespace TVBrowser.Utility;

/// <summary>Asks the product's web service for its newest version, while the user lets it.</summary>
public sealed class UpdateCheck(bool enabled)
{
    public enum Status { NotChecked, Checking, Latest, Available, Unknown }

    public event Action? Changed;

    /// <summary>The version running now.</summary>
    public static Version Running => typeof(UpdateCheck).Assembly.GetName().Version ?? new Version(0, 0, 0);

    /// <summary>Where the newest version can be downloaded.</summary>
    public string PageUrl => WebService.Address("download/").AbsoluteUri;

    public Status State { get; private set; }

    public Version? Newest { get; private set; }

    /// <summary>Turning it on checks at once; turning it off forgets what was found.</summary>
    public bool Enabled
    {
        get => enabled;
        set
        {
            if (enabled == value) return;
            enabled = value;
            if (value)
            {
                Start();
                return;
            }
            Newest = null;
            Show(Status.NotChecked);
        }
    }

    /// <summary>Checks once, when checking is on.</summary>
    public async void Start()
    {
        if (!enabled) return;
        Show(Status.Checking);
        Version? newest = null;
        try
        {
            Version.TryParse((await WebService.Http.GetStringAsync(WebService.Address("version"))).Trim(), out newest);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("Couldn't check for updates: " + ex.Message);
        }
        // turned off while it asked
        if (!enabled) return;
        Newest = newest;
        Show(newest == null ? Status.Unknown : newest > Running ? Status.Available : Status.Latest);
    }

    private void Show(Status state)
    {
        State = state;
        Changed?.Invoke();
    }
}
