/*
 * Parses a small INI-like text into settings: key=value lines for enabled, size and log, and an
 * [exceptions] section listing one program per line. Parse skips lines it cannot use instead of
 * failing. Load returns defaults on error and writes a fresh file when none exists, and Save
 * writes to a temporary file that then replaces the real one.
 */
using System.Text;
using System.Windows.Forms;

namespace RoadsterCursor;

public sealed class Settings
{
    // The exact values, not an arbitrary integer.
    public static readonly double[] Sizes = { 1.0, 1.5, 2.0 };
    /// <summary>
    /// Parse keeps at most this many characters; Load accepts files up to four times this in bytes.
    /// </summary>
    public const int MaxFileBytes = 64 * 1024;
    public const int MaxExceptions = 200;
    /// <summary>
    /// Longer lines are skipped whole, not cut short.
    /// </summary>
    public const int MaxLine = 260;

    public bool Enabled = true;
    public double Size = 1.0;
    /// <summary>
    /// Stored as written; Contains compares case-sensitively, so Foo.exe and foo.exe are both kept.
    /// </summary>
    public List<string> Exceptions = new();
    public bool Log;

    public static Settings Parse(string? text)
    {
        var s = new Settings();
        bool inEx = false;
        text ??= "";
        if (text.Length > MaxFileBytes) text = text[..MaxFileBytes];
        foreach (var raw in text.Replace("\r", "").Split('\n'))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.Length > MaxLine) continue;
            if (line.StartsWith("#") || line.StartsWith(";")) continue;
            // Any header ends the exceptions section, but key=value lines keep working under any
            // other header.
            if (line.StartsWith("["))
            {
                inEx = line.Equals("[exceptions]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (inEx)
            {
                // Names with invalid path characters and duplicates are skipped
                if (line.IndexOfAny(Path.GetInvalidPathChars()) < 0 &&
                    s.Exceptions.Count < MaxExceptions && !s.Exceptions.Contains(line))
                    s.Exceptions.Add(line);
                continue;
            }
            // Split at the first '=', so size=1=2 yields the value 1=2, which TryParse rejects.
            var i = line.IndexOf('=');
            if (i < 0) continue;
            var key = line[..i].Trim().ToLowerInvariant();
            var val = line[(i + 1)..].Trim();
            switch (key)
            {
                case "enabled": s.Enabled = Bool(val); break;
                case "log":     s.Log = Bool(val); break;
                case "size":
                    // The comma is swapped for a point, so size=1,5 reads as 1.5 in any locale.
                    if (double.TryParse(val.Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var d))
                        s.Size = Snap(d);
                    break;
            }
        }
        return s;
    }

    /// <summary>
    /// Anything else reads as false, including yes and on.
    /// </summary>
    static bool Bool(string v) => v == "1" || v.Equals("true", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Picks the nearest allowed size: 1.7 gives 1.5; on a tie such as 1.25 the strict comparison
    /// keeps the earlier 1.0.
    /// </summary>
    public static double Snap(double d)
    {
        // NaN is checked first, because every distance to NaN compares false and the loop would
        // keep Sizes[0] only by accident.
        if (double.IsNaN(d)) return Sizes[0];
        double best = Sizes[0];
        foreach (var c in Sizes)
            if (Math.Abs(c - d) < Math.Abs(best - d)) best = c;
        return best;
    }

    public string Serialize()
    {
        var sb = new StringBuilder();
        sb.AppendLine("# RoadsterCursor settings");
        sb.AppendLine("# enabled: 1 = on, 0 = off");
        sb.AppendLine("enabled=" + (Enabled ? "1" : "0"));
        sb.AppendLine("# size: 1, 1.5 or 2");
        // The invariant culture writes 1.5 with a point, which Parse reads back.
        sb.AppendLine("size=" + Size.ToString(System.Globalization.CultureInfo.InvariantCulture));
        sb.AppendLine("# log: 1 writes a small diagnostic log.txt next to this file");
        sb.AppendLine("log=" + (Log ? "1" : "0"));
        sb.AppendLine();
        sb.AppendLine("# Exceptions: one program per line, for example photoshop.exe");
        sb.AppendLine("# While that program is in front the normal cursor comes back");
        sb.AppendLine("# Save the file, the change applies within a few seconds");
        sb.AppendLine("[exceptions]");
        // Written last, since every line after the [exceptions] header is read as a program name.
        foreach (var e in Exceptions) sb.AppendLine(e);
        return sb.ToString();
    }

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "RoadsterCursor");

    public static string FilePath => Path.Combine(Dir, "settings.ini");

    public static Settings Load()
    {
        try
        {
            var fi = new FileInfo(FilePath);
            // An oversized settings file is left alone, not overwritten with defaults.
            if (fi.Exists && fi.Length <= MaxFileBytes * 4L)
                return Parse(File.ReadAllText(FilePath));
            if (fi.Exists)
                return new Settings();
        }
        // A file that exists but can't be read just now, as while an editor saves it, is left
        // alone too.
        catch { return new Settings(); }
        // Reached when no file exists; the defaults are written so there is a file to edit.
        var fresh = new Settings();
        fresh.Save();
        return fresh;
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            var tmp = FilePath + ".tmp";
            // UTF-8 without a byte order mark, so the first line starts with the plain # comment.
            File.WriteAllText(tmp, Serialize(), new UTF8Encoding(false));
            // The real file is only replaced by a complete copy, so a reader never sees it half
            // written.
            if (File.Exists(FilePath)) File.Replace(tmp, FilePath, null);
            else File.Move(tmp, FilePath);
        }
        catch { /* cursor app, not worth a message box */ }
    }
}
