using System.Text;

namespace FenraVan.NTPi.Models;

/// <summary>
/// The 48-byte file header: magic "NTPI", padding, version and the first region's header.
/// </summary>
public struct NtpiHeader
{
    public const int Size = 48;

    public byte[] Magic;
    public uint Padding;
    public ulong VersionMajor;
    public ulong VersionMinor;
    public ulong VersionPatch;
    public RegionHeader FirstRegionHeader;

    public readonly bool IsValid() => GetMagicString() == "NTPI";

    public readonly string GetMagicString() => Magic is null ? string.Empty : Encoding.ASCII.GetString(Magic);
}

/// <summary>
/// The 112-byte header in front of an LZMA payload.
/// </summary>
public struct NtDecompressHeader
{
    public const int Size = 112;

    public byte[] Magic;
    public uint PrimaryType;
    public uint DecompressSubtype;
    public ulong Padding;
    public ulong ProcessedSize;
    public ulong OriginalSize;
    public byte[] Padding2;

    public readonly bool IsValid() => GetMagicString() == "NTDECOMP";

    public readonly string GetMagicString() => Magic is null ? string.Empty : Encoding.ASCII.GetString(Magic);
}

/// <summary>
/// The 112-byte header in front of an encrypted file segment; OriginalSize is the length of the
/// encrypted block that follows it.
/// </summary>
public struct NtEncodeHeader
{
    public const int Size = 112;

    public byte[] Magic;
    public uint PrimaryType;
    public uint CompressSubtype;
    public uint EncryptSubtype;
    public uint Padding;
    public ulong ProcessedSize;
    public ulong OriginalSize;
    public byte[] Key;
    public byte[] Iv;
    public uint KeySize;
    public uint IvSize;
}

/// <summary>
/// The key and IV of one region type.
/// </summary>
public sealed record NtpiVersionKey(byte[] Key, byte[] Iv);

public static class RegionTypeExtensions
{
    public static string GetRegionName(this RegionType regionType) => regionType switch
    {
        RegionType.Metadata => "Metadata",
        RegionType.Patch => "Patch",
        RegionType.RawProgram => "RawProgram",
        RegionType.KeyMap => "KeyMap",
        RegionType.FileIndex => "FileIndex",
        RegionType.Region6 => "Region6",
        _ => $"Unknown({(ulong)regionType})"
    };

    public static string GetDefaultFileName(this RegionType regionType) =>
        regionType == RegionType.KeyMap ? "KeyMap.bin" : regionType.GetRegionName() + ".xml";
}
