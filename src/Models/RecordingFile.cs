using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace TVBrowser.Models;

/// <summary>
/// A recording by TVBrowser itself (rather than anything else), which is given a name that
/// spells the channel and the start time out — that's what's parsed here.
/// </summary>
public partial class RecordingFile : ObservableObject
{
    /// <summary>
    /// Matches a name like "Channel One 2024-05-01 20.30" or "Channel One 2024-05-01 20.30 (2)";
    /// the trailing number is ignored, and the channel may itself contain spaces.
    /// </summary>
    private static readonly Regex NamePattern = new(@"^(?<channel>.*) (?<date>\d{4}-\d{2}-\d{2} \d{2}\.\d{2})(?: \(\d+\))?$");

    public string Path { get; }

    public string FileName => System.IO.Path.GetFileName(Path);

    /// <summary>The channel the recording was made from, when the name says it.</summary>
    public string Title { get; }

    public DateTime Started { get; }

    public string StartedText => $"{Started:ddd, MMM d, yyyy}, {Started:t}";

    public string SizeText { get; }

    [ObservableProperty]
    private string? _lengthText;

    public RecordingFile(string path)
    {
        Path = path;

        var info = new FileInfo(path);
        var name = System.IO.Path.GetFileNameWithoutExtension(path);
        var match = NamePattern.Match(name);

        // A name that matches but has an impossible date, such as month 13, falls back like any
        // other name.
        if (match.Success && DateTime.TryParseExact(match.Groups["date"].Value, "yyyy-MM-dd HH.mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out var started))
        {
            Title = match.Groups["channel"].Value;
            Started = started;
        }
        else
        {
            Title = name;
            // Other files use the file name as the title and the file's creation time as the
            // start.
            Started = info.CreationTime;
        }

        SizeText = FormatSize(info.Length);
    }

    /// <summary>
    /// 1h 5m 3s gives "1:05:03"; 4m 7s gives "4:07", since hours are only shown from one hour up.
    /// </summary>
    public static string FormatLength(TimeSpan length)
        => length.TotalHours >= 1
            ? $"{(int) length.TotalHours}:{length.Minutes:00}:{length.Seconds:00}"
            : $"{length.Minutes}:{length.Seconds:00}";

    private static string FormatSize(long bytes)
        => bytes < 1024L * 1024 * 1024
            ? $"{bytes / (1024.0 * 1024):0} MB"
            : $"{bytes / (1024.0 * 1024 * 1024):0.0} GB";
}
