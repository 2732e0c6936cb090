/*
 * Appends timestamped, area-tagged lines to a log file under the user's local application data.
 * Info writes one line. Begin writes a start line and returns an Operation, whose Complete or Fail
 * adds a second line with the elapsed milliseconds. Tests read this file right after acting, so
 * every entry must be on disk when Write returns.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace FD2TestUtility.Services;

public static class TestUtilityLog
{
    /// <summary>
    /// Serialises writers within this process so that lines from different threads never
    /// interleave.
    /// </summary>
    private static readonly object Gate = new();

    public static string LogFilePath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "FD2TestUtility",
        "FD2TestUtility.log");

    public static void Info(string area, string message) => Write(area, message);

    public static Operation Begin(string area, string message)
    {
        Write(area, message);
        return new Operation(area);
    }

    // CR and LF are written as \r and \n, so each entry stays on one line of the log file.
    public static string OneLine(string? text) =>
        (text ?? string.Empty).Replace("\r", "\\r").Replace("\n", "\\n");

    /// <summary>
    /// Each call creates the folder if needed and then opens, writes and closes the file. The entry
    /// is therefore on disk on return. Only exception text is passed through OneLine here; callers
    /// must flatten any other multi-line message themselves.
    /// </summary>
    private static void Write(string area, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{area}] {message}{Environment.NewLine}";
        lock (Gate)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFilePath)!);
            // Shared read/write access lets a second running instance append to the same file.
            using var stream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            var bytes = Encoding.UTF8.GetBytes(line);
            stream.Write(bytes, 0, bytes.Length);
        }
    }

    /// <summary>
    /// The stopwatch starts when Begin creates the Operation, so the reported time includes nothing
    /// before Begin.
    /// </summary>
    public sealed class Operation : IDisposable
    {
        private readonly string area;
        private readonly Stopwatch elapsed = Stopwatch.StartNew();

        internal Operation(string area) => this.area = area;

        public void Complete(string message) => Write(area, $"{message} elapsedMs={elapsed.ElapsedMilliseconds}");

        public void Fail(Exception exception, string message) =>
            Write(area, $"{message} elapsedMs={elapsed.ElapsedMilliseconds} error={exception.GetType().Name}: {OneLine(exception.Message)}");

        /// <summary>
        /// Only stops the timer and writes nothing. An operation that is neither completed nor
        /// failed leaves just its Begin line.
        /// </summary>
        public void Dispose() => elapsed.Stop();
    }
}
