using System;
using System.IO;

namespace Shared.Debug;

/// <summary>
/// The process-wide leveled log. Every line goes to the console and, once LogFolder is set, is
/// appended to LogFileName in that folder. Callable from any thread.
/// </summary>
public static class Log
{
    public const string LogFileName = "client.log";

    private static readonly object _lock = new();
    private static LogLevel _level = LogLevel.Info;
    private static string _logFolder;

    /// <summary>
    /// Raised after Level changed to a different value, with the new level.
    /// </summary>
    public static event Action<LogLevel> OnLogLevelChanged;

    public static LogLevel Level
    {
        get => _level;
        set
        {
            lock (_lock)
            {
                if (_level == value)
                {
                    return;
                }
                _level = value;
            }
            OnLogLevelChanged?.Invoke(value);
        }
    }

    /// <summary>
    /// The folder of the log file, set by the start; null logs to the console only. The folder is
    /// created when set.
    /// </summary>
    public static string LogFolder
    {
        get => _logFolder;
        set
        {
            lock (_lock)
            {
                if (value != null)
                {
                    Directory.CreateDirectory(value);
                }
                _logFolder = value;
            }
        }
    }

    public static bool IsDebugEnabled => IsEnabled(LogLevel.Debug);

    public static bool IsTraceEnabled => IsEnabled(LogLevel.Trace);

    public static void Dump(string message) => Write(LogLevel.Dump, message);

    public static void Trace(string message) => Write(LogLevel.Trace, message);

    public static void Debug(string message) => Write(LogLevel.Debug, message);

    public static void Info(string message) => Write(LogLevel.Info, message);

    public static void Warn(string message) => Write(LogLevel.Warn, message);

    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Fatal(string message) => Write(LogLevel.Fatal, message);

    private static bool IsEnabled(LogLevel level) => level >= _level;

    private static void Write(LogLevel level, string message)
    {
        if (!IsEnabled(level))
        {
            return;
        }

        string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level.ToString().ToUpperInvariant(),-5} [{Environment.CurrentManagedThreadId}] {message}";
        lock (_lock)
        {
            Console.WriteLine(line);
            if (_logFolder != null)
            {
                try
                {
                    File.AppendAllText(Path.Combine(_logFolder, LogFileName), line + Environment.NewLine);
                }
                catch (IOException exception)
                {
                    Console.WriteLine($"Could not write the log file: {exception.Message}");
                }
                catch (UnauthorizedAccessException exception)
                {
                    Console.WriteLine($"Could not write the log file: {exception.Message}");
                }
            }
        }
    }
}
