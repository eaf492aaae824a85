/*
 * Parses the first 76 bytes of a 512-byte tail page into version, flags, magic, config sector
 * position, XML length and two ASCII strings. The magic is stored as read and is not compared with
 * Magic here.
 */
using System.Buffers.Binary;

namespace FenraVan.Oppo.Models;

internal sealed class OpsTailPage
{
    internal const int Size = 512;
    internal const uint Magic = 0x7CEF; // 31983

    public uint Version { get; init; }
    public uint Flags { get; init; }
    public uint MagicValue { get; init; }
    public uint ConfigSectorPos { get; init; }
    public uint XmlLength { get; init; }
    public string ProjectId { get; init; } = string.Empty;
    public string FirmwareName { get; init; } = string.Empty;

    internal static OpsTailPage Parse(ReadOnlySpan<byte> data)
    {
        // The firmware name field ends at byte 76, so any shorter span throws.
        if (data.Length < 76)
            throw new InvalidOppFormatException("OPS tail page data too short.");

        // Bytes 8–15 are skipped. Integers are unsigned 32-bit little-endian. The 16-byte project
        // id and the 32-byte firmware name lose trailing NULs.
        uint version = BinaryPrimitives.ReadUInt32LittleEndian(data[0..4]);
        uint flags = BinaryPrimitives.ReadUInt32LittleEndian(data[4..8]);
        uint magic = BinaryPrimitives.ReadUInt32LittleEndian(data[16..20]);
        uint configSectorPos = BinaryPrimitives.ReadUInt32LittleEndian(data[20..24]);
        uint xmlLength = BinaryPrimitives.ReadUInt32LittleEndian(data[24..28]);
        string projectId = OfpHelper.DecodeAscii(data[28..44]);
        string firmwareName = OfpHelper.DecodeAscii(data[44..76]);

        return new OpsTailPage
        {
            Version = version,
            Flags = flags,
            MagicValue = magic,
            ConfigSectorPos = configSectorPos,
            XmlLength = xmlLength,
            ProjectId = projectId,
            FirmwareName = firmwareName
        };
    }
}
