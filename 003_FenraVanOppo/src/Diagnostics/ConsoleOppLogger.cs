namespace FenraVan.Oppo.Diagnostics;

#pragma warning disable CA2215
#pragma warning disable CA1028
#pragma warning disable CA1061
#pragma warning disable CA1031

/// <summary>
/// A simple logger that writes to the console with log levels.
/// </summary>
public sealed class ConsoleOppLogger : IOppLogger
{
    /// <inheritdoc />
    public void Trace(string message) => Console.WriteLine($"[TRC] {message}");

    /// <inheritdoc />
    public void Debug(string message) => Console.WriteLine($"[DBG] {message}");

    /// <inheritdoc />
    public void Information(string message) => Console.WriteLine($"[INF] {message}");

    /// <inheritdoc />
    public void Warning(string message) => Console.WriteLine($"[WRN] {message}");

    /// <inheritdoc />
    public void Warning(string message, Exception exception) => Console.WriteLine($"[WRN] {message}{Environment.NewLine}{exception}");

    /// <inheritdoc />
    public void Error(string message) => Console.Error.WriteLine($"[ERR] {message}");

    /// <inheritdoc />
    public void Error(string message, Exception exception) => Console.Error.WriteLine($"[ERR] {message}{Environment.NewLine}{exception}");
}
