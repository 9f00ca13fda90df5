using System.Globalization;
using SolviTia.Core.Services;

namespace SolviTia.Infrastructure.Platform;

/// <summary>Appends timestamped lines to one log file a day; safe to call from any thread.</summary>
public sealed class LogFileWriter : ILogFileWriter, IDisposable
{
    private readonly object _sync = new();
    private StreamWriter? _writer;
    private DateTime _day;
    private bool _disposed;

    public LogFileWriter(IAppPaths paths)
    {
        LogDirectory = paths.LogDirectory;
    }

    public string LogDirectory { get; }

    public void Info(string message) => Write("INFO", message, null);

    public void Warn(string message) => Write("WARN", message, null);

    public void Error(string message, Exception? ex = null) => Write("ERROR", message, ex);

    private void Write(string level, string message, Exception? ex)
    {
        var now = DateTime.Now;
        var line = $"{now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture)} [{level}] {message}";
        if (ex is not null)
        {
            line += Environment.NewLine + ex;
        }

        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                if (_writer is null || _day != now.Date)
                {
                    _writer?.Dispose();
                    Directory.CreateDirectory(LogDirectory);
                    var path = Path.Combine(LogDirectory, $"solvitia-{now:yyyyMMdd}.log");
                    _writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                    _day = now.Date;
                }

                _writer.WriteLine(line);
            }
            catch (IOException)
            {
                // Logging never takes the app down.
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _writer?.Dispose();
            _writer = null;
        }
    }
}
