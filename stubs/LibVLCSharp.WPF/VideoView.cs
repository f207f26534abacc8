// Stands in for LibVLCSharp.WPF's VideoView, which the package registry here doesn't serve. It is a
// renderer, so it is not rebuilt: it holds its content and the player handed to it, and draws no video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    /// <summary>The player whose picture this view would show.</summary>
    public MediaPlayer? MediaPlayer { get; set; }
}
