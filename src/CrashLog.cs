using System;
using System.IO;

namespace TorroRel;

/// <summary>
/// Writes unhandled UI exceptions to LocalAppData so failures
/// can be diagnosed on the target machine.
/// </summary>
internal static class CrashLog
{
    /// <summary>
    /// The log file is LocalApplicationData\TorroRel\crash.log.
    /// </summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "TorroRel",
        FileName);

    public const string FileName = "crash.log";

    public static void Write(object? error)
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // Errors that are not exceptions are converted to text, and a null error is written as
            // "(null)".
            var body = error is Exception ex ? ex.ToString() : Convert.ToString(error) ?? "(null)";
            // Each entry is a UTC round-trip timestamp line, the body, then a blank line. Entries
            // are appended.
            File.AppendAllText(FilePath, DateTime.UtcNow.ToString("o") + Environment.NewLine + body +
                Environment.NewLine + Environment.NewLine);
        }
        catch
        {
            // never let logging take down the app
        }
    }
}
