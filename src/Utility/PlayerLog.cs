using System.IO;
using BravoTra.Diagnostics;

namespace TVBrowser.Utility;

/// <summary>
/// The player's account of what it did - written to the app log and to a
/// file of its own, which is moved aside once it grows past its limit.
/// </summary>
public static class PlayerLog
{
    private static readonly string Folder = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TVBrowser");

    private static readonly string FilePath = Path.Combine(Folder, "player.log");

    private const long MaxBytes = 1000000;

    private static readonly PlayerWorker Writer = new();

    public static void Write(string message)
    {
        // The timestamp is taken when the call is made, not when the write runs, so lines keep the
        // time they happened.
        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}{Environment.NewLine}";
        AppLog.Info($"Player: {message}");

        // written off the calling thread, in the order the lines came
        Writer.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var file = new FileInfo(FilePath);
                // Past about 1 MB the log is moved to player.old.log, replacing the previous one,
                // so at most two files are kept.
                if (file.Exists && file.Length > MaxBytes)
                {
                    File.Move(FilePath, Path.Combine(Folder, "player.old.log"), overwrite: true);
                }

                File.AppendAllText(FilePath, line);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        });
    }
}

/// <summary>
/// Runs actions one after another on the thread pool, in the order they were
/// queued. An action that throws is reported and doesn't stop the ones after it.
/// </summary>
public sealed class PlayerWorker
{
    private readonly object _lock = new();
    private Task _last = Task.CompletedTask;

    public void Run(Action action)
    {
        lock (_lock)
        {
            // Each action chains on the previous task, so they run one at a time in the order
            // queued; the lock keeps two callers from chaining onto the same task.
            _last = _last.ContinueWith(_ =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    CrashReporter.Handled(ex, "Player call failed");
                }
            }, CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }
}
