using System.Net;
using System.Net.Http;
using BravoTra.Diagnostics;
using TVBrowser.Utility;

namespace TVBrowser.Licensing;

/// <summary>
/// Whether this PC holds a product key that the licence server accepted. The guide, show search and
/// recording are for a licensed copy only.
/// </summary>
public static class LicenceState
{
    /// <summary>True only once the licence server has accepted a key in this run.</summary>
    public static bool IsLicensed { get; private set; }

    public static Licence Licence { get; } = new();

    /// <summary>Asks the licence server to accept the key, and keeps it on this PC when it does.
    /// App sends a kept key again at start, so a copy is unlocked only while the server accepts it.</summary>
    public static async Task<ActivationResult> ActivateAsync(string key)
    {
        key = key.Trim();
        try
        {
            using var response = await WebService.Http.PostAsync(WebService.Address("activate"), new StringContent(key));
            var answer = (await response.Content.ReadAsStringAsync()).Trim();
            if (response.StatusCode != HttpStatusCode.OK)
                return new ActivationResult(false, answer.Length > 0 ? answer : "That key wasn't accepted.");
            IsLicensed = true;
            Properties.Settings.Default.LicenceKey = key;
            Properties.Settings.Default.Save();
            return new ActivationResult(true, "Unlocked on this PC.");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            AppLog.Warn("Couldn't reach the licence server: " + ex.Message);
            return new ActivationResult(false, "Couldn't reach the licence server. Check the connection and try again.");
        }
    }
}

/// <summary>What the licence covers, as the About section tells it while the guide is locked.</summary>
public sealed class Licence
{
    public string Notice =>
        "The program guide, show search and recording are unlocked for $0.99, once, on this PC.";
}
