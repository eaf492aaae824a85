using System.Globalization;
using System.Xml;

namespace FenraVan.NTPi.Models;

/// <summary>
/// One file of the container, as listed in the FileIndex region.
/// </summary>
public class FileEntry
{
    public string Name { get; set; } = string.Empty;
    public long OriginalLength { get; set; }
    public long Length { get; set; }
    public string FileSha256Hash { get; set; } = string.Empty;
    public int KeyIndex { get; set; }
    public long Offset { get; set; }

    /// <summary>
    /// Reads the attributes of a FileIndex <c>file</c> element.
    /// </summary>
    public static FileEntry FromXmlAttributes(XmlReader reader) => new()
    {
        Name = reader.GetAttribute("Name") ?? string.Empty,
        OriginalLength = ReadLong(reader, "OriginalLength"),
        Length = ReadLong(reader, "Length"),
        FileSha256Hash = reader.GetAttribute("FileSha256Hash") ?? string.Empty,
        KeyIndex = (int)ReadLong(reader, "KeyIndex"),
        Offset = ReadLong(reader, "Offset")
    };

    private static long ReadLong(XmlReader reader, string name) =>
        long.TryParse(reader.GetAttribute(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) ? value : 0;
}

/// <summary>
/// What ReadInfo finds: the version, the regions in chain order and the file entries.
/// </summary>
public class NtpiFileInfo
{
    public ulong MajorVersion { get; set; }
    public ulong MinorVersion { get; set; }
    public ulong PatchVersion { get; set; }
    public List<(RegionType Type, long Size)> Regions { get; } = new();
    public List<FileEntry> FileEntries { get; } = new();
}

/// <summary>
/// A container parsed into memory: header, region payloads, entries and extracted file data.
/// </summary>
public class NtpiParsedFile
{
    public NtpiHeader Header { get; set; }
    public Dictionary<RegionType, byte[]> Regions { get; } = new();
    public List<FileEntry> FileEntries { get; } = new();
    public Dictionary<string, byte[]> ExtractedFiles { get; } = new();
}

public class NtpiExtractionProgress
{
    public int TotalFiles { get; init; }
    public int CompletedFiles { get; init; }
    public string CurrentFileName { get; init; } = string.Empty;
}

public class NtpiPackProgress
{
    public int TotalFiles { get; init; }
    public int CompletedFiles { get; init; }
    public string CurrentFileName { get; init; } = string.Empty;
    public NtpiPackPhase Phase { get; init; }
}
