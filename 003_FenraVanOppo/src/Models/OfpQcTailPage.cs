/*
 * Reads the magic, sector offset and length words at bytes 16, 20 and 24 of a tail page. Parse
 * stores the magic without comparing it; ValidateMagic does that check separately.
 */
using System.Buffers.Binary;

namespace FenraVan.Oppo.Models;

internal sealed class OfpQcTailPage
{
    internal const int Size = 512;
    internal const uint Magic = 0x7CEF; // 31983

    public uint MagicValue { get; init; }
    public uint XmlSectorOffset { get; init; }
    public uint XmlLength { get; init; }
    public int PageSize { get; init; }

    /// <summary>
    /// Only 32 bytes are required although Size is 512. The caller's pageSize is stored unchanged
    /// and is not read from the data.
    /// </summary>
    internal static OfpQcTailPage Parse(ReadOnlySpan<byte> data, int pageSize)
    {
        if (data.Length < 32)
            throw new InvalidOppFormatException("Tail page data too short.");

        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data[16..]);
        uint xmlSectorOffset = BinaryPrimitives.ReadUInt32LittleEndian(data[20..]);
        uint xmlLength = BinaryPrimitives.ReadUInt32LittleEndian(data[24..]);

        return new OfpQcTailPage
        {
            MagicValue = magic,
            XmlSectorOffset = xmlSectorOffset,
            XmlLength = xmlLength,
            PageSize = pageSize
        };
    }

    internal static bool ValidateMagic(ReadOnlySpan<byte> data, int offset = 16)
    {
        // Returns false instead of throwing when four bytes do not fit at offset; at the default
        // offset 16, data needs at least 20 bytes.
        if (offset < 0 || offset + 4 > data.Length)
            return false;
        return BinaryPrimitives.ReadUInt32LittleEndian(data[offset..]) == Magic;
    }
}
