using System.Text;
using evvoVel.Models;

namespace evvoVel.Services;

/// <summary>
/// Writes every log entry to a daily file <c>app-yyyyMMdd.log</c> in the Logs folder of the local
/// data directory, beside the crash and post-install logs that App writes there.
/// </summary>
public sealed class ApplicationLogFileService : IDisposable
{
    private static readonly string DefaultLogDirectory = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        RuntimeEnvironment.LocalDataDirectoryName,
        "Logs");

    private readonly string _logDirectory;
    private readonly object _sync = new();
    private StreamWriter? _writer;
    private DateTime _writerDate;
    private bool _disposed;

    public ApplicationLogFileService(string? logDirectory = null)
    {
        _logDirectory = string.IsNullOrWhiteSpace(logDirectory) ? DefaultLogDirectory : logDirectory;
    }

    /// <summary>Creates the Logs folder, so it can be opened before anything has been logged.</summary>
    public void EnsureReady()
    {
        Directory.CreateDirectory(_logDirectory);
    }

    /// <summary>
    /// Appends one line. Called from any thread; a failure to write is swallowed so that logging
    /// never breaks the action being logged.
    /// </summary>
    public void Write(LogEntry entry)
    {
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            try
            {
                var date = entry.Timestamp.Date;
                if (_writer is null || date != _writerDate)
                {
                    _writer?.Dispose();
                    _writer = null;
                    EnsureReady();
                    var stream = new FileStream(Path.Combine(_logDirectory, $"app-{date:yyyyMMdd}.log"),
                        FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
                    _writer = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
                    _writerDate = date;
                }

                _writer.WriteLine($"[{entry.Timestamp:yyyy-MM-dd HH:mm:ss.fff}] {entry.Level}: {entry.Message}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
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
