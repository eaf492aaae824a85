namespace FenraVan.Oppo.Diagnostics;

/// <summary>
/// Receives the library's log messages at each level.
/// </summary>
public interface IOppLogger
{
    void Trace(string message);
    void Debug(string message);
    void Information(string message);
    void Warning(string message);
    void Warning(string message, Exception exception);
    void Error(string message);
    void Error(string message, Exception exception);
}
