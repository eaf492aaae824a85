namespace FenraVan.Oppo.Models;

/// <summary>
/// Reports progress during firmware extraction.
/// </summary>
/// <param name="TotalEntries">Total number of entries to extract.</param>
/// <param name="CompletedEntries">Number of entries already extracted.</param>
/// <param name="CurrentEntryName">Name of the entry currently being extracted.</param>
public sealed record OppExtractProgress(int TotalEntries, int CompletedEntries, string CurrentEntryName)
{
    /// <summary>Overall progress as a value from 0.0 to 1.0.</summary>
    public double Progress => TotalEntries > 0 ? (double)CompletedEntries / TotalEntries : 0;
}
