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
