namespace FenraVan.Oppo.Models;

/// <summary>
/// Represents progress information for a firmware verification operation.
/// </summary>
/// <param name="TotalEntries">Total number of entries to verify.</param>
/// <param name="CompletedEntries">Number of entries already verified.</param>
/// <param name="CurrentEntryName">Name of the entry currently being verified.</param>
public sealed record OppVerifyProgress(int TotalEntries, int CompletedEntries, string CurrentEntryName)
{
    /// <summary>
    /// Gets the overall progress as a value between 0.0 and 1.0.
    /// </summary>
    public double Progress => TotalEntries > 0 ? (double)CompletedEntries / TotalEntries : 0;
}
