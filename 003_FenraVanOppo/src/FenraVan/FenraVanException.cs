namespace FenraVan;

/// <summary>
/// Base exception for all FenraVan operations.
/// </summary>
[Serializable]
public class FenraVanException : Exception
{
    /// <summary>
    /// Carries only a message; wraps no underlying error, so callers catching this type see the
    /// library's own description.
    /// </summary>
    public FenraVanException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the original exception as the inner exception so the root cause survives when rethrown
    /// as a library error.
    /// </summary>
    public FenraVanException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
