/*
 * Declares four routed UI commands for the player: play/pause, restart, full screen and record.
 * Each pairs display text with a command name and is owned by this class.
 */
using System.Windows.Input;

namespace TVBrowser
{
    public static class PlayerCommands
    {
        public static readonly RoutedUICommand TogglePlay = new(
            "Play/Pause", "TogglePlay", typeof(PlayerCommands));

        public static readonly RoutedUICommand Restart = new(
            "Restart stream", "Restart", typeof(PlayerCommands));

        public static readonly RoutedUICommand ToggleFullScreen = new(
            "Full screen", "ToggleFullScreen", typeof(PlayerCommands));

        public static readonly RoutedUICommand ToggleRecord = new(
            "Record", "ToggleRecord", typeof(PlayerCommands));
    }
}
