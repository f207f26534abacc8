using System.IO;

namespace BravoTra.Diagnostics;

/// <summary>
/// A small rolling file log, so a problem in a published build can be chased down. Every notable
/// line goes to a file that lasts past a crash, and the last lines are kept for a problem report.
/// </summary>
public static class AppLog
{
    /// <summary>Where the log files live. Empty until Init runs.</summary>
    public static string Folder { get; private set; } = "";

    /// <summary>The folder for this app's data, the parent of Logs. Empty until Init runs.</summary>
    public static string BaseFolder { get; private set; } = "";

    /// <summary>
    /// 5,000,000 bytes, a check made before each append, so a file can end slightly past it.
    /// </summary>
    private const long MostFileBytes = 5 * 1000 * 1000;  // start a new file once one is this big
    private const int KeepFiles = 10;                    // roll and prune beyond this many
    private const int KeepLines = 300;                   // the tail handed to a feedback report
    private const int MostTailChars = 150000;            // the most Tail keeps when rebuilt off the disk

    private static readonly object Gate = new();
    private static readonly Queue<string> Recent = new();   // the tail, kept in memory too
    private static string? _file;

    /// <summary>
    /// Call first, before anything can fail. appFolderName is this app's own folder under local
    /// app data, so the log sits with the app's other data and the two never collide.
    /// </summary>
    public static void Init(string appFolderName)
    {
        BaseFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), appFolderName);
        Folder = Path.Combine(BaseFolder, "Logs");
        try
        {
            Directory.CreateDirectory(Folder);
            // Keeps the KeepFiles most recently written files. A file that fails to delete is
            // skipped, so the rest are still pruned.
            foreach (var old in new DirectoryInfo(Folder).GetFiles("log-*.txt").OrderByDescending(f => f.LastWriteTimeUtc).Skip(KeepFiles))
                try { old.Delete(); } catch { }
        }
        catch { }
    }
    public static void Info(string message) => Write("INFO", message, null);
    public static void Warn(string message, Exception? ex = null) => Write("WARN", message, ex);
    public static void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);
    /// <summary>
    /// The last lines of the log, for a problem report. The tail is rebuilt from the newest on-disk
    /// log files, so lines from a run that just ended are included; only when the disk gives nothing
    /// does the in-memory queue answer.
    /// </summary>
    public static string Tail()
    {
        lock (Gate)
        {
            // Always prefer the freshly-rebuilt disk tail when it actually has content, so lines written by the run that
            // just ended and could not go through this process's queue are still part of the report.
            try
            {
                if (Folder.Length > 0 && Directory.Exists(Folder))
                {
                    // Oldest first, so the lines enqueued last, and kept, are the newest.
                    var files = new DirectoryInfo(Folder).GetFiles("log-*.txt").OrderBy(f => f.LastWriteTimeUtc).TakeLast(3);
                    var queue = new Queue<string>();
                    foreach (var f in files)
                    {
                        // Shared read, write and delete access lets this read a file that a
                        // running instance is still appending to, or that pruning removes
                        // meanwhile.
                        using var fs = new FileStream(f.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                        using var sr = new StreamReader(fs, System.Text.Encoding.UTF8);
                        while (sr.ReadLine() is { } line)
                        {
                            queue.Enqueue(line);
                            // Only the last KeepLines lines survive across all three files.
                            if (queue.Count > KeepLines) queue.Dequeue();
                        }
                    }
                    if (queue.Count > 0)
                    {
                        // Join once, then cap by characters too, so long lines cannot blow up the report size.
                        var joined = string.Join(Environment.NewLine, queue);
                        // Keeps the end of the text, so the newest lines stay and the first kept
                        // line may be cut partway.
                        return joined.Length <= MostTailChars ? joined : joined[^MostTailChars..];
                    }
                }
            }
            catch { }
            // Reached when the disk gives no lines or reading failed.
            return string.Join(Environment.NewLine, Recent);
        }
    }

    private static void Write(string level, string message, Exception? ex)
    {
        // Logging never throws to the caller; a failed write loses only the file copy of the line.
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{level}] ({Environment.CurrentManagedThreadId}) {message}";
            if (ex != null) line += Environment.NewLine + ex;
            lock (Gate)
            {
                // An exception adds many lines, and each counts on its own against KeepLines;
                // TrimEnd drops the '\r' a CRLF split leaves behind.
                foreach (var each in line.Split('\n'))
                {
                    Recent.Enqueue(each.TrimEnd('\r'));
                    if (Recent.Count > KeepLines) Recent.Dequeue();
                }
                // No folder yet (Init was never called): the recent queue above still holds the line, so a report
                // has something to show. Anything else would aim a File.AppendAllText at the filesystem root.
                if (Folder.Length == 0) return;
                File.AppendAllText(CurrentFile(), line + Environment.NewLine, System.Text.Encoding.UTF8);
            }
        }
        catch { }
    }

    private static string CurrentFile()
    {
        var today = $"log-{DateTime.Now:yyyyMMdd}";
        // The cached file is reused only while its name still carries today's date, so the first
        // write after midnight moves to a new dated file.
        if (_file != null && Path.GetFileName(_file).StartsWith(today))
        {
            if (!File.Exists(_file) || new FileInfo(_file).Length < MostFileBytes) return _file;
        }
        // Tries each name for today until one is missing or still under the size cap, so a full
        // log-yyyyMMdd.txt gives way to log-yyyyMMdd-2.txt, then -3, and so on.
        for (int n = 1; ; n++)
        {
            var path = Path.Combine(Folder, n == 1 ? today + ".txt" : $"{today}-{n}.txt");
            if (!File.Exists(path) || new FileInfo(path).Length < MostFileBytes) return _file = path;
        }
    }
}
