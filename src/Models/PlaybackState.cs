namespace TVBrowser.Models;

/// <summary>Where the main player is with what it was asked to play.</summary>
public enum PlaybackState
{
    Idle,
    Connecting,
    Buffering,
    Playing,
    Paused,
    Error
}
