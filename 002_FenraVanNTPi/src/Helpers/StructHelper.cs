using System.Buffers.Binary;
using System.Security.Cryptography;
using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Helpers;

/// <summary>
/// Reads and writes the container's little-endian structures at an offset of a buffer.
/// </summary>
public static class StructHelper
{
    /// <summary>
    /// These are the first 8 bytes of an NtEncodeHeader, which IsNtEncodeMagic compares against.
    /// </summary>
    private static readonly byte[] NtEncodeMagic = "NTENCODE"u8.ToArray();

    /// <summary>
    /// The header is 48 bytes: a 4-byte magic, 4 bytes of padding, and major, minor and patch as
    /// 8-byte values at 8, 16 and 24. The 16-byte header of the first region sits at 32. Region
    /// data therefore starts at offset 48.
    /// </summary>
    public static NtpiHeader ReadNtpiHeader(byte[] data, int offset) => new()
    {
        Magic = data.AsSpan(offset, 4).ToArray(),
        Padding = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 4)),
        VersionMajor = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 8)),
        VersionMinor = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 16)),
        VersionPatch = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 24)),
        FirstRegionHeader = ReadRegionHeader(data, offset + 32)
    };

    public static void WriteNtpiHeader(NtpiHeader header, byte[] buffer, int offset)
    {
        // A null or short magic is written as zero-filled bytes, so the 4-byte field never takes
        // stale buffer content.
        WriteFixedBytes(header.Magic, buffer, offset, 4);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 4), header.Padding);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 8), header.VersionMajor);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 16), header.VersionMinor);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 24), header.VersionPatch);
        WriteRegionHeader(header.FirstRegionHeader, buffer, offset + 32);
    }

    /// <summary>
    /// The block header is 40 bytes: this region's header at 0, the next region's at 16, and the
    /// 8-byte real size at 32.
    /// </summary>
    public static RegionBlockHeader ReadRegionBlockHeader(byte[] data, int offset) => new()
    {
        ThisHeader = ReadRegionHeader(data, offset),
        NextHeader = ReadRegionHeader(data, offset + 16),
        RealSize = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 32))
    };

    public static void WriteRegionBlockHeader(RegionBlockHeader header, byte[] buffer, int offset)
    {
        WriteRegionHeader(header.ThisHeader, buffer, offset);
        WriteRegionHeader(header.NextHeader, buffer, offset + 16);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 32), header.RealSize);
    }

    /// <summary>
    /// The header is 112 bytes: an 8-byte magic, two 4-byte types, 8 bytes of padding, processed
    /// and original sizes at 24 and 32, and 72 bytes of padding at 40 (40 + 72 = 112).
    /// </summary>
    public static NtDecompressHeader ReadNtDecompressHeader(byte[] data, int offset) => new()
    {
        Magic = data.AsSpan(offset, 8).ToArray(),
        PrimaryType = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 8)),
        DecompressSubtype = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 12)),
        Padding = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 16)),
        ProcessedSize = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 24)),
        OriginalSize = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 32)),
        Padding2 = data.AsSpan(offset + 40, 72).ToArray()
    };

    public static void WriteNtDecompressHeader(NtDecompressHeader header, byte[] buffer, int offset)
    {
        WriteFixedBytes(header.Magic, buffer, offset, 8);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 8), header.PrimaryType);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 12), header.DecompressSubtype);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 16), header.Padding);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 24), header.ProcessedSize);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 32), header.OriginalSize);
        WriteFixedBytes(header.Padding2, buffer, offset + 40, 72);
    }

    /// <summary>
    /// The header is 112 bytes, with a 32-byte key at 40, a 32-byte IV at 72, and their used
    /// lengths at 104 and 108. Keys and IVs shorter than 32 bytes are zero-padded.
    /// </summary>
    public static void WriteNtEncodeHeader(NtEncodeHeader header, byte[] buffer, int offset)
    {
        WriteFixedBytes(header.Magic, buffer, offset, 8);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 8), header.PrimaryType);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 12), header.CompressSubtype);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 16), header.EncryptSubtype);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 20), header.Padding);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 24), header.ProcessedSize);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 32), header.OriginalSize);
        WriteFixedBytes(header.Key, buffer, offset + 40, 32);
        WriteFixedBytes(header.Iv, buffer, offset + 72, 32);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 104), header.KeySize);
        BinaryPrimitives.WriteUInt32LittleEndian(buffer.AsSpan(offset + 108), header.IvSize);
    }

    /// <summary>
    /// If fewer than 8 bytes remain after offset, AsSpan throws ArgumentOutOfRangeException instead
    /// of returning false.
    /// </summary>
    public static bool IsNtEncodeMagic(byte[] data, int offset) =>
        data.AsSpan(offset, NtEncodeMagic.Length).SequenceEqual(NtEncodeMagic);

    /// <summary>
    /// The length of the encrypted block that follows an NtEncodeHeader.
    /// </summary>
    public static ulong ReadNtEncodeOriginalSize(byte[] data, int offset) =>
        BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 32));

    /// <summary>
    /// The result is 64 lowercase hex characters.
    /// </summary>
    public static string ComputeSha256Hex(byte[] data) => Convert.ToHexStringLower(SHA256.HashData(data));

    /// <summary>
    /// A region header is 16 bytes: the type, then the size, each as a little-endian 64-bit value.
    /// </summary>
    private static RegionHeader ReadRegionHeader(byte[] data, int offset) => new()
    {
        RegionType = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset)),
        RegionSize = BinaryPrimitives.ReadUInt64LittleEndian(data.AsSpan(offset + 8))
    };

    private static void WriteRegionHeader(RegionHeader header, byte[] buffer, int offset)
    {
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset), header.RegionType);
        BinaryPrimitives.WriteUInt64LittleEndian(buffer.AsSpan(offset + 8), header.RegionSize);
    }

    /// <summary>
    /// Copies a fixed-width byte field, zero-filling what the value leaves short.
    /// </summary>
    private static void WriteFixedBytes(byte[]? value, byte[] buffer, int offset, int width)
    {
        var field = buffer.AsSpan(offset, width);
        // The field is cleared first so that a null or short value leaves zeros behind rather than
        // old bytes. For example, a 3-byte value in a 4-byte field ends with 0x00.
        field.Clear();
        // A value longer than width is cut to width. A null value leaves the field all zeros.
        value?.AsSpan(0, Math.Min(value.Length, width)).CopyTo(field);
    }
}
