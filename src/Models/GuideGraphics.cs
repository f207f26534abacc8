namespace TVBrowser.Models;

/// <summary>
/// One broadcast cell; IsMatch defaults true, IsScheduled false.
/// </summary>
public sealed record GuideCell(
    M3UStream Stream,
    Programme Programme,
    double Left,
    double Width,
    bool IsOnNow,
    bool IsMatch = true,
    bool IsScheduled = false
);

/// <summary>
/// Time label placed along the guide timeline at Left.
/// </summary>
public sealed record GuideTime(string Text, double Left);

/// <summary>
/// One channel's row in the guide: its cells inside the guide's window.
/// </summary>
public sealed record GuideRow(M3UStream Stream, IReadOnlyList<GuideCell> Cells);
