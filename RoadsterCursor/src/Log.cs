/*
 * Appends time-stamped lines to log.txt beside settings.ini: Write only while the log setting is
 * on, Force always, for crashes. Past MaxBytes the file moves to log.txt.old and a new one starts.
 * Called from the UI and overlay threads, so one lock orders the writes; it never throws.
 */
namespace RoadsterCursor;

internal static class Log
{
    private const long MaxBytes = 256 * 1024;
    private static readonly object Gate = new();

    public static volatile bool On;

    private static string FilePath => Path.Combine(Settings.Dir, "log.txt");

    public static void Write(string msg) { if (On) Force(msg); }

    public static void Force(string msg)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(Settings.Dir);
                var fi = new FileInfo(FilePath);
                if (fi.Exists && fi.Length > MaxBytes)
                {
                    File.Delete(FilePath + ".old");
                    File.Move(FilePath, FilePath + ".old");
                }
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {msg}{Environment.NewLine}");
            }
        }
        catch { /* logging must never take the cursor app down */ }
    }
}
