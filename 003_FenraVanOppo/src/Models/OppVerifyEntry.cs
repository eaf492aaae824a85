namespace FenraVan.Oppo.Models;

/// <summary>
/// Represents the verification result for a single entry.
/// </summary>
public sealed class OppVerifyEntry
{
    /// <summary>
    /// Gets the name of the entry.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Gets whether the entry passed verification.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Gets the error message if verification failed.
    /// </summary>
    public string? ErrorMessage { get; init; }
}
