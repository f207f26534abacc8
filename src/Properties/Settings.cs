/*
 * Keeps the user's choices across starts through ApplicationSettingsBase. Each property reads and
 * writes the settings indexer under its own name, and its DefaultSettingValue text is used until
 * another value is saved. All callers share the one Default instance. Assigning a property only
 * changes the value in memory; LicenceState and CrashReporter call Save afterwards to write it
 * out. The int and bool settings are converted from their default text, so LastVolume starts at
 * 100 and CheckChannels, HideNotPlaying and CheckForUpdates start True.
 */
using System.Configuration;

namespace TVBrowser.Properties;

/// <summary>The user's settings, kept across starts.</summary>
internal sealed class Settings : ApplicationSettingsBase
{
    /// <summary>
    /// Synchronized marks this single instance so its indexer takes a lock, letting code on other
    /// threads read and write it.
    /// </summary>
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>The playlists, as JSON; empty reads as the default ones.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public new string Providers
    {
        // Declared with new, so this string hides ApplicationSettingsBase.Providers for code that
        // sees the type as Settings; code holding the base type still gets the settings providers.
        get => (string)this[nameof(Providers)];
        set => this[nameof(Providers)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Playlists
    {
        // The key is the property's own name through nameof, so renaming a property stores it
        // under a new key and the value saved under the old name no longer loads.
        get => (string)this[nameof(Playlists)];
        set => this[nameof(Playlists)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Categories
    {
        get => (string)this[nameof(Categories)];
        set => this[nameof(Categories)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Country
    {
        get => (string)this[nameof(Country)];
        set => this[nameof(Country)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Languages
    {
        get => (string)this[nameof(Languages)];
        set => this[nameof(Languages)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Favorites
    {
        get => (string)this[nameof(Favorites)];
        set => this[nameof(Favorites)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string Hidden
    {
        get => (string)this[nameof(Hidden)];
        set => this[nameof(Hidden)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastStream
    {
        get => (string)this[nameof(LastStream)];
        set => this[nameof(LastStream)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastPIPStream
    {
        get => (string)this[nameof(LastPIPStream)];
        set => this[nameof(LastPIPStream)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LastProvider
    {
        get => (string)this[nameof(LastProvider)];
        set => this[nameof(LastProvider)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string ShippedScanApplied
    {
        get => (string)this[nameof(ShippedScanApplied)];
        set => this[nameof(ShippedScanApplied)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Fit")]
    public string VideoSize
    {
        get => (string)this[nameof(VideoSize)];
        set => this[nameof(VideoSize)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Fast")]
    public string ControlsHide
    {
        get => (string)this[nameof(ControlsHide)];
        set => this[nameof(ControlsHide)] = value;
    }

    /// <summary>
    /// The default matches the PipPosition enum member MiddleRight, since that enum is saved by its
    /// name.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("MiddleRight")]
    public string PipPosition
    {
        get => (string)this[nameof(PipPosition)];
        set => this[nameof(PipPosition)] = value;
    }

    /// <summary>
    /// Stored as an int; the default text "100" is converted when no saved value exists.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("100")]
    public int LastVolume
    {
        get => (int)this[nameof(LastVolume)];
        set => this[nameof(LastVolume)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool CheckChannels
    {
        get => (bool)this[nameof(CheckChannels)];
        set => this[nameof(CheckChannels)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool HideNotPlaying
    {
        get => (bool)this[nameof(HideNotPlaying)];
        set => this[nameof(HideNotPlaying)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool CheckForUpdates
    {
        get => (bool)this[nameof(CheckForUpdates)];
        set => this[nameof(CheckForUpdates)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool TvShare
    {
        get => (bool)this[nameof(TvShare)];
        set => this[nameof(TvShare)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("Favorites")]
    public string TvShareChannels
    {
        get => (string)this[nameof(TvShareChannels)];
        set => this[nameof(TvShareChannels)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("False")]
    public bool TvShareInTray
    {
        get => (bool)this[nameof(TvShareInTray)];
        set => this[nameof(TvShareInTray)] = value;
    }

    [UserScopedSetting]
    [DefaultSettingValue("8095")]
    public int TvSharePort
    {
        get => (int)this[nameof(TvSharePort)];
        set => this[nameof(TvSharePort)] = value;
    }

    /// <summary>The product's web service: licence, update check and crash reports.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("https://tvbrowser.example/")]
    public string ServiceUrl
    {
        get => (string)this[nameof(ServiceUrl)];
        set => this[nameof(ServiceUrl)] = value;
    }

    /// <summary>The product key the licence server accepted on this PC.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string LicenceKey
    {
        // App sends this key to the licence server again at each start. A refusal then returns
        // without clearing it, so the key stays stored while IsLicensed stays false for that run.
        get => (string)this[nameof(LicenceKey)];
        set => this[nameof(LicenceKey)] = value;
    }

    /// <summary>True or False once the user has chosen; empty until then.</summary>
    [UserScopedSetting]
    [DefaultSettingValue("")]
    public string SendCrashReports
    {
        // CrashReporter.AutoSend reads this with bool.TryParse, so empty or any other text reads
        // as null. It writes value?.ToString(), which gives "True", "False" or empty, and only
        // true makes Handled send reports.
        get => (string)this[nameof(SendCrashReports)];
        set => this[nameof(SendCrashReports)] = value;
    }
}
