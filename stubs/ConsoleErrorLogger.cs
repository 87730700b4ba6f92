// Stands in for the product's error and system log (TELTATRO.Common.Logging), which is not part of this repo.
using TELTATRO.Common.Logging;

namespace Stubs;

/// <summary>Writes each log entry as one line to standard error and keeps the lines for a caller to read.</summary>
public sealed class ConsoleErrorLogger : IErrorLogger
{
    private readonly object _gate = new();
    private readonly List<string> _lines = [];

    /// <summary>The lines written so far, oldest first (a copy taken under the lock).</summary>
    public IReadOnlyList<string> Lines
    {
        get
        {
            lock (_gate)
                return _lines.ToArray();
        }
    }

    public void AddToErrorLog(Exception exception, string message, LogMetaData? metaData = null)
        => Write(exception is null ? $"error: {message}" : $"error: {message} ({exception.GetType().Name}: {exception.Message})");

    public void AddWarningToErrorLog(string message, LogMetaData? metaData = null) => Write($"warning: {message}");

    public void AddToSystemLog(string message, LogMetaData metaData) => Write($"system: {message}");

    /// <summary>One entry is one line: line breaks inside a message become spaces.</summary>
    private void Write(string line)
    {
        line = line.ReplaceLineEndings(" ");
        lock (_gate)
        {
            _lines.Add(line);
            Console.Error.WriteLine(line);
        }
    }
}
