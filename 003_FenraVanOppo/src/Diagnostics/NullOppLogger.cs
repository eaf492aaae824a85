namespace FenraVan.Oppo.Diagnostics;

#pragma warning disable CA2215, CA1028, CA1061, CA1031

/// <summary>
/// A logger that discards all log entries.
/// </summary>
public sealed class NullOppLogger : IOppLogger
{
    /// <summary>
    /// Gets the singleton instance of <see cref="NullOppLogger"/>.
    /// </summary>
    public static NullOppLogger Instance { get; } = new();

    /// <summary>
    /// Private so that Instance is the only object. Every method is a no-op, so it can fill any
    /// place that requires a logger without producing output.
    /// </summary>
    private NullOppLogger() { }

    /// <inheritdoc />
    public void Trace(string message) { }

    /// <inheritdoc />
    public void Debug(string message) { }

    /// <inheritdoc />
    public void Information(string message) { }

    /// <inheritdoc />
    public void Warning(string message) { }

    /// <inheritdoc />
    public void Warning(string message, Exception exception) { }

    /// <inheritdoc />
    public void Error(string message) { }

    /// <inheritdoc />
    public void Error(string message, Exception exception) { }
}
