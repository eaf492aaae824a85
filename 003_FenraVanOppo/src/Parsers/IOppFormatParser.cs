/*
 * Parser contract for one OppFormat: metadata is parsed first and then passed into entry parsing
 * and extraction, and each step also receives the crypto provider.
 */
using FenraVan.Oppo.Crypto;
using FenraVan.Oppo.Models;

namespace FenraVan.Oppo.Parsers;

public interface IOppFormatParser
{
    OppFormat SupportedFormat { get; }
    OppMetadata ParseMetadata(Stream stream, long fileSize, IOppCryptoProvider cryptoProvider);
    IReadOnlyList<OppEntry> ParseEntries(Stream stream, long fileSize, OppMetadata metadata, IOppCryptoProvider cryptoProvider);
    void ExtractEntry(Stream stream, Stream output, OppEntry entry, OppMetadata metadata, string? keyId, IOppCryptoProvider cryptoProvider);
}
