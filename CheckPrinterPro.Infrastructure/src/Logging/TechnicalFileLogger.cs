using System.Globalization;
using System.Text;

namespace CheckPrinterPro.Infrastructure.Logging;

/// <summary>
/// Appends one line per event to a file per day (checkprinterpro-yyyyMMdd.log, UTC). Only event
/// names, exception types, HResult codes and non-text property values are written: never
/// exception messages or text values, which may hold account data. Logging never throws.
/// </summary>
public sealed class TechnicalFileLogger : ITechnicalLogger
{
    private readonly object _sync = new();
    private readonly string _logDirectory;
    private string _lastErrorCode = string.Empty;

    public TechnicalFileLogger(string logDirectory)
    {
        _logDirectory = logDirectory;
    }

    /// <summary>
    /// "&lt;eventName&gt;:&lt;ExceptionType&gt;" of the last Error call, or empty before any.
    /// </summary>
    public string LastErrorCode
    {
        get { lock (_sync) return _lastErrorCode; }
    }

    public void Information(string eventName, IReadOnlyDictionary<string, object?>? properties = null) =>
        Write("INFO", eventName, null, properties);

    public void Error(string eventName, Exception exception, IReadOnlyDictionary<string, object?>? properties = null)
    {
        string type = exception?.GetType().Name ?? "UnknownException";
        lock (_sync) _lastErrorCode = Clean(eventName) + ":" + type;
        Write(
            "ERROR",
            eventName,
            exception is null ? type : $"{exception.GetType().FullName} 0x{exception.HResult:X8}",
            properties);
    }

    private void Write(string level, string eventName, string? failure, IReadOnlyDictionary<string, object?>? properties)
    {
        try
        {
            var now = DateTimeOffset.UtcNow;
            var line = new StringBuilder()
                .Append(now.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture))
                .Append(' ').Append(level)
                .Append(' ').Append(Clean(eventName));
            if (failure is not null) line.Append(' ').Append(failure);
            foreach (var property in properties ?? new Dictionary<string, object?>())
            {
                // Text could carry names or numbers from a profile, so only its presence is noted.
                string value = property.Value switch
                {
                    null => "null",
                    string => "(text)",
                    IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
                    bool flag => flag ? "true" : "false",
                    _ => "(" + property.Value.GetType().Name + ")",
                };
                line.Append(' ').Append(Clean(property.Key)).Append('=').Append(Clean(value));
            }
            line.AppendLine();

            lock (_sync)
            {
                Directory.CreateDirectory(_logDirectory);
                File.AppendAllText(
                    Path.Combine(_logDirectory, "checkprinterpro-" + now.ToString("yyyyMMdd", CultureInfo.InvariantCulture) + ".log"),
                    line.ToString(),
                    Encoding.UTF8);
            }
        }
        catch (Exception)
        {
            // A failing log (full disk, no permission, a bad path) must not fail the caller.
        }
    }

    /// <summary>
    /// Keeps an entry on one line.
    /// </summary>
    private static string Clean(string? text) =>
        string.IsNullOrEmpty(text)
            ? "-"
            : new string(text!.Select(static c => char.IsControl(c) || c == ' ' ? '_' : c).ToArray());
}
