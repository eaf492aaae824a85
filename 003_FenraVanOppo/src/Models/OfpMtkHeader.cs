/*
 * Parses the 108-byte header block into project, CPU, flash type, file table count and project
 * info; shorter input throws.
 */
using System.Buffers.Binary;

namespace FenraVan.Oppo.Models;

internal sealed class OfpMtkHeader
{
    internal const int Size = 108;

    public string ProjectName { get; init; } = string.Empty;
    public string CpuModel { get; init; } = string.Empty;
    public string FlashType { get; init; } = string.Empty;
    public int FileTableEntryCount { get; init; }
    public string ProjectInfo { get; init; } = string.Empty;

    internal static OfpMtkHeader Parse(ReadOnlySpan<byte> data)
    {
        if (data.Length < Size)
            throw new InvalidOppFormatException("MTK header data too short.");

        // Bytes 46–59 and 106–107 are skipped. The CPU field is 7 bytes and the flash field 5.
        // Each text field loses its trailing NULs.
        string projectName = OfpHelper.DecodeAscii(data[..46]);
        string cpuModel = OfpHelper.DecodeAscii(data[60..67]);
        string flashType = OfpHelper.DecodeAscii(data[67..72]);
        // Unsigned 16-bit little-endian, so FileTableEntryCount is always between 0 and 65535.
        ushort count = BinaryPrimitives.ReadUInt16LittleEndian(data[72..74]);
        string projectInfo = OfpHelper.DecodeAscii(data[74..106]);

        return new OfpMtkHeader
        {
            ProjectName = projectName,
            CpuModel = cpuModel,
            FlashType = flashType,
            FileTableEntryCount = count,
            ProjectInfo = projectInfo
        };
    }
}
