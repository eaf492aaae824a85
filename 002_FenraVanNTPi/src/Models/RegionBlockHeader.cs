using System.Runtime.InteropServices;

namespace FenraVan.NTPi.Models;

/// <summary>
/// Represents a region's header, for this/next region.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RegionBlockHeader
{
    /// <summary>
    /// This region's header size.
    /// </summary>
    public RegionHeader ThisHeader;

    /// <summary>
    /// This region's next header.
    /// </summary>
    public RegionHeader NextHeader;

    /// <summary>
    /// This region's real size except the header blocks.
    /// </summary>
    public ulong RealSize;
}

/// <summary>
/// Represents a region's base header.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct RegionHeader
{
    /// <summary>
    /// ID of this region. (0x01)-(0x06)
    /// </summary>
    public ulong RegionType;

    /// <summary>
    /// This region's size including the header blocks.
    /// </summary>
    public ulong RegionSize;
}

/// <summary>
/// Known region types within the NTPi file.
/// </summary>
public enum RegionType : ulong
{
    /// <summary>
    /// Region 1: Metadata.
    /// </summary>
    Metadata = 0x01,

    /// <summary>
    /// Region 2: Patch.
    /// </summary>
    Patch = 0x02,

    /// <summary>
    /// Region 3: Raw programs.
    /// </summary>
    RawProgram = 0x03,

    /// <summary>
    /// Region 4: Key map.
    /// </summary>
    KeyMap = 0x04,

    /// <summary>
    /// Region 5: File index.
    /// </summary>
    FileIndex = 0x05,

    /// <summary>
    /// Region 6: Unknown.
    /// </summary>
    Region6 = 0x06
}

/// <summary>
/// Represents the current operational phase of the pack process.
/// </summary>
public enum NtpiPackPhase
{
    /// <summary>
    /// The initial phase, where the source files are enumerated and their contents and metadata are prepared.
    /// </summary>
    ProcessingFiles,

    /// <summary>
    /// The second phase, where actual regions are being written to the disk.
    /// </summary>
    WritingRegions,

    /// <summary>
    /// The final phase, where Region 6 is packed and written to the disk.
    /// </summary>
    WritingRegion6,

    /// <summary>
    /// All writing is done.
    /// </summary>
    Completed
}
