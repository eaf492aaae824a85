namespace FenraVan.Oppo.Models;

#pragma warning disable CA2227 // Collection properties should be read only
#pragma warning disable CA1720 // Identifier contains type name

/// <summary>
/// Represents an entry (file) within an OPP firmware archive.
/// </summary>
public sealed class OppEntry
{
    /// <summary>
    /// The file name or partition name of the entry (e.g., "boot.img", "super.img.sparse").
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Byte offset of this entry's data relative to the file start (QC: non-header offset; MTK: absolute)
    /// or the archive stream start (OPS entry.start_offset).
    /// </summary>
    internal long Offset { get; init; }

    /// <summary>
    /// Uncompressed size of the entry data in bytes.
    /// </summary>
    public long Size { get; init; }

    /// <summary>
    /// Encrypted payload length in bytes, if the entry carries an IV header. Zero means unencrypted or unknown.
    /// </summary>
    public long EncryptedSize { get; init; }

    /// <summary>
    /// Whether the entry data is encrypted.
    /// </summary>
    public bool IsEncrypted => EncryptedSize > 0;

    /// <summary>
    /// Whether the entry data is compressed (e.g., sparse image format).
    /// </summary>
    public bool IsCompressed { get; init; }

    /// <summary>
    /// The partition type identifier, if present.
    /// </summary>
    public string? PartitionType { get; init; }

    /// <summary>
    /// SHA256 hash of the entry data, if available.
    /// </summary>
    public string? Sha256 { get; init; }

    /// <summary>
    /// MD5 hash of the entry data, if available.
    /// </summary>
    public string? Md5 { get; init; }

    /// <summary>
    /// Stored OPS <c>entry.sector_offset</c>.
    /// </summary>
    internal long SectorOffset { get; init; }

    /// <summary>
    /// Stored OPS <c>entry.sector_size</c>.
    /// </summary>
    internal long SectorSize { get; init; }

    /// <summary>
    /// Original file name before any format-specific renaming.
    /// </summary>
    public string? FileName { get; init; }

    /// <summary>
    /// Whether the entry data is in Android sparse image format.
    /// </summary>
    public bool IsSparse { get; init; }
}
