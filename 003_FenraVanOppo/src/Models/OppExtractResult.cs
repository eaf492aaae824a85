namespace FenraVan.Oppo.Models;

/// <summary>
/// Represents the result of a firmware extraction operation.
/// </summary>
public sealed class OppExtractResult
{
    /// <summary>
    /// The absolute path to the directory where files were extracted.
    /// </summary>
    public string OutputDirectory { get; init; } = string.Empty;

    /// <summary>
    /// The number of files successfully extracted.
    /// </summary>
    public int ExtractedFileCount { get; init; }

    /// <summary>
    /// The encryption key identifier used during extraction, if applicable.
    /// </summary>
    public string? KeyId { get; init; }
}
