namespace FenraVan.Oppo.Models;

/// <summary>
/// Options for extracting firmware entries from an OPP archive.
/// </summary>
public sealed class OppExtractOptions
{
    /// <summary>
    /// Whether to overwrite existing files in the output directory. Default is <see langword="false"/>.
    /// </summary>
    public bool Overwrite { get; init; }

    /// <summary>
    /// The encryption key identifier to use for decrypting entries.
    /// Only applicable for MTK format where decryption key depends on chip model.
    /// </summary>
    public string? KeyId { get; init; }
}
