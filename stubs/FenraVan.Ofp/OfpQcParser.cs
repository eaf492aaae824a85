// Stand-in for the maker's FenraVan.Ofp package, which can't be had here: a plain parser for
// OppFormat.OfpQc that reads an unencrypted ZIP container. It does no OFP decryption.
using System.IO.Compression;
using FenraVan.Oppo.Crypto;
using FenraVan.Oppo.Models;
using FenraVan.Oppo.Parsers;

namespace FenraVan.Ofp;

/// <summary>
/// Reads a package that starts with "PK" as a plain ZIP: each file of the ZIP is an entry.
/// </summary>
public sealed class OfpQcParser : IOppFormatParser
{
    public OppFormat SupportedFormat => OppFormat.OfpQc;

    public OppMetadata ParseMetadata(Stream stream, long fileSize, IOppCryptoProvider cryptoProvider)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        return new OppMetadata
        {
            Format = OppFormat.OfpQc,
            FormatName = "OFP (Qualcomm), ZIP container",
            FileSize = fileSize,
            EntryCount = Files(zip).Count(),
            IsZipWrapped = true
        };
    }

    public IReadOnlyList<OppEntry> ParseEntries(Stream stream, long fileSize, OppMetadata metadata, IOppCryptoProvider cryptoProvider)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        return Files(zip).Select(e => new OppEntry { Name = e.FullName, Size = e.Length, FileName = e.Name }).ToList();
    }

    public void ExtractEntry(Stream stream, Stream output, OppEntry entry, OppMetadata metadata, string? keyId, IOppCryptoProvider cryptoProvider)
    {
        using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var file = zip.GetEntry(entry.Name) ?? throw new FileNotFoundException($"'{entry.Name}' is not in the package.");
        using var input = file.Open();
        input.CopyTo(output);
    }

    private static IEnumerable<ZipArchiveEntry> Files(ZipArchive zip) => zip.Entries.Where(e => !e.FullName.EndsWith('/'));
}
