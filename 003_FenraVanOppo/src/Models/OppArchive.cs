namespace FenraVan.Oppo.Models;

#pragma warning disable CA2227 // Collection properties should be read only
#pragma warning disable CA1720 // Identifier contains type name

/// <summary>
/// Represents an opened OPP archive in any supported format.
/// </summary>
public sealed class OppArchive
{
    /// <summary>
    /// Archive metadata including format information and device details.
    /// </summary>
    public OppMetadata Metadata { get; init; } = new();

    /// <summary>
    /// Collection of entries (files) contained in this archive.
    /// </summary>
    public IReadOnlyList<OppEntry> Entries { get; init; } = Array.Empty<OppEntry>();
}
