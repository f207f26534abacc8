namespace TVBrowser.Views;

/// <summary>The places the picture-in-picture panel snaps to, saved by name.</summary>
public enum PipPosition
{
    TopLeft,
    MiddleLeft,
    BottomLeft,
    TopRight,
    MiddleRight,
    BottomRight
}
