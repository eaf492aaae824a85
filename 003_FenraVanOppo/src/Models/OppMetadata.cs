namespace FenraVan.Oppo.Models;

#pragma warning disable CA2215 // Dispose method should call base class dispose when overridden
#pragma warning disable CA1028 // Dispose should not swallow exceptions
#pragma warning disable CA1061 // Hide new methods on derived types
#pragma warning disable CA1031 // Do not catch general exception types
#pragma warning disable CA1816 // Call GC.SuppressFinalize correctly
#pragma warning disable CA2227 // Collection properties should be read only

/// <summary>
/// Represents metadata information about an OPP firmware archive.
/// </summary>
public sealed class OppMetadata
{
    /// <summary>
    /// The OPP file format type (e.g., OfpQc, OfpMtk, Ops, Ozip).
    /// </summary>
    public OppFormat Format { get; init; }

    /// <summary>
    /// A human-readable description of the detected format (e.g., "OPP Data Pack").
    /// </summary>
    public string FormatName { get; init; } = string.Empty;

    /// <summary>
    /// The major and minor version components of the OPP format, if explicitly available.
    /// </summary>
    public Version? FormatVersion { get; init; }

    /// <summary>
    /// Total file size in bytes.
    /// </summary>
    public long FileSize { get; init; }

    /// <summary>
    /// Number of entries (files) contained in the archive.
    /// </summary>
    public int EntryCount { get; init; }

    /// <summary>
    /// Project / device codename extracted from the firmware (e.g., "OPPO3353").
    /// </summary>
    public string? ProjectName { get; init; }

    /// <summary>
    /// CPU model identifier (e.g., "MT6762" for MediaTek).
    /// </summary>
    public string? CpuModel { get; init; }

    /// <summary>
    /// Flash storage type description (e.g., "NAND_ANDROID", "EMMC_ANDROID").
    /// </summary>
    public string? FlashType { get; init; }

    /// <summary>
    /// Firmware variant name, if present.
    /// </summary>
    public string? FirmwareName { get; init; }

    /// <summary>
    /// Project profile identifier.
    /// </summary>
    public string? ProjectId { get; init; }

    /// <summary>
    /// Indicates whether the archive is wrapped inside a ZIP container (e.g., .ofp.ozip).
    /// </summary>
    public bool IsZipWrapped { get; init; }

    /// <summary>
    /// Encryption key ID used for MTK header decryption, if applicable.
    /// </summary>
    public string? KeyId { get; init; }
}
