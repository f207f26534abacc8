using System.Net.Http;

namespace TVBrowser.Utility;

/// <summary>The product's web service, at the address the ServiceUrl setting gives.</summary>
public static class WebService
{
    public static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>One of the service's addresses, such as "version".</summary>
    public static Uri Address(string path) => new(new Uri(Properties.Settings.Default.ServiceUrl), path);
}
