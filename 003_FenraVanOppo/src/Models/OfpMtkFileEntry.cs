/*
 * Parses one 96-byte little-endian file table record into name, offsets, lengths and Crc; shorter
 * input throws, and bytes past 96 are ignored.
 */
using System.Buffers.Binary;

namespace FenraVan.Oppo.Models;

internal sealed class OfpMtkFileEntry
{
    internal const int Size = 96;

    public string Name { get; init; } = string.Empty;
    public long StartOffset { get; init; }
    public long TotalLength { get; init; }
    public long EncryptedLength { get; init; }
    public string FileName { get; init; } = string.Empty;
    public ulong Crc { get; init; }

    internal static OfpMtkFileEntry Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < Size)
            throw new InvalidOppFormatException("MTK file entry data too short.");

        // Layout: bytes 0–31 name, 32–39 start offset, 40–47 total length, 48–55 encrypted length,
        // 56–87 file name, 88–95 Crc. The three 64-bit lengths are read as signed, so a stored
        // value above long.MaxValue comes out negative.
        string name = OfpHelper.DecodeAscii(data[..32]);
        long startOffset = BinaryPrimitives.ReadInt64LittleEndian(data[32..40]);
        long totalLength = BinaryPrimitives.ReadInt64LittleEndian(data[40..48]);
        long encryptedLength = BinaryPrimitives.ReadInt64LittleEndian(data[48..56]);
        string fileName = OfpHelper.DecodeAscii(data[56..88]);
        ulong crc = BinaryPrimitives.ReadUInt64LittleEndian(data[88..96]);

        return new OfpMtkFileEntry
        {
            Name = name,
            StartOffset = startOffset,
            TotalLength = totalLength,
            EncryptedLength = encryptedLength,
            FileName = fileName,
            Crc = crc
        };
    }
}
