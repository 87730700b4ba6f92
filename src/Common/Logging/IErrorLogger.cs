namespace TELTATRO.Common.Logging;

/// <summary>The product's error and system log (handed in by the caller).</summary>
public interface IErrorLogger
{
    void AddToErrorLog(Exception exception, string message, LogMetaData? metaData = null);
    void AddWarningToErrorLog(string message, LogMetaData? metaData = null);
    void AddToSystemLog(string message, LogMetaData metaData);
}

/// <summary>What else goes with a log entry.</summary>
public sealed class LogMetaData
{
    public static readonly LogMetaData None = new();
}
