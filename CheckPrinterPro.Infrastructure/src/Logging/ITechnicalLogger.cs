/*
 * Records named technical events and errors with optional properties, and exposes a LastErrorCode
 * string.
 */
namespace CheckPrinterPro.Infrastructure.Logging;

public interface ITechnicalLogger
{
    string LastErrorCode { get; }
    void Information(string eventName, IReadOnlyDictionary<string, object?>? properties = null);
    void Error(string eventName, Exception exception, IReadOnlyDictionary<string, object?>? properties = null);
}
