/*
 * Keeps fetched responses as files under the local application data folder, one subfolder per
 * kind, each file named from the URL. A caller gets a path from PathFor, can use Age to judge
 * whether the file is fresh enough, and then reads, writes or deletes it. Read and write failures
 * are logged, and a missing or unreadable file comes back as null.
 */
using System.Security.Cryptography;
using System.Text;
using BravoTra.Diagnostics;

namespace TVBrowser.Utility;

// A cache of responses on disk instead of in memory, so they're still there the next time the application starts
public static class DiskCache
{
    private static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TVBrowser", "cache");

    /// <summary>
    /// The name is the first 12 bytes of the SHA-256 of the URL in UTF-8, giving 24 lowercase hex
    /// characters, whatever the URL holds.
    /// </summary>
    public static string PathFor(string kind, string url)
        => Path.Combine(Root, kind, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url)), 0, 12).ToLowerInvariant());

    /// <summary>
    /// Null means there's no usable file, just as ReadAsync would find.
    /// </summary>
    public static TimeSpan? Age(string path)
    {
        try { return File.Exists(path) ? DateTime.UtcNow - File.GetLastWriteTimeUtc(path) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    public static async Task<byte[]?> ReadAsync(string path)
    {
        try
        {
            return File.Exists(path) ? await File.ReadAllBytesAsync(path) : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Couldn't read {path}: {ex.Message}");
            return null;
        }
    }

    public static async Task WriteAsync(string path, byte[] bytes)
    {
        // The temporary file is in the same folder as the target.
        var temp = path + ".tmp";

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            await File.WriteAllBytesAsync(temp, bytes);
            File.Move(temp, path, overwrite: true);          // An interrupted write doesn't leave half a file behind
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            AppLog.Warn($"Couldn't save {path}: {ex.Message}");
        }
    }

    /// <summary>
    /// Deleting a file that isn't there doesn't throw, and any other failure is ignored.
    /// </summary>
    public static void Delete(string path)
    {
        try { File.Delete(path); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
