namespace FenraVan.Oppo.Models;

#pragma warning disable CA2227 // Collection properties should be read only

/// <summary>
/// The result of a firmware verification operation.
/// </summary>
public sealed class OppVerifyResult
{
    /// <summary>
    /// Gets whether all entries passed verification.
    /// </summary>
    public bool IsValid { get; init; }

    /// <summary>
    /// Gets the individual verification results for each entry.
    /// </summary>
    public IReadOnlyList<OppVerifyEntry> Entries { get; init; } = Array.Empty<OppVerifyEntry>();
}
