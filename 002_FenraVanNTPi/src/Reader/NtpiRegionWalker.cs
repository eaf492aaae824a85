/*
 * Follows the linked chain of regions that begins right after the fixed-size NTPI header. For each
 * region it decrypts the whole block with a key looked up by region type, then reads a 40-byte
 * block header that gives the payload length and the header of the next region. Each payload goes
 * to a callback. Region6 is left encrypted: only its position is reported, and the walk ends
 * there. The in-memory, blocking-stream and async-stream walks share this logic. The stream walks
 * read sequentially, so the stream must sit just past the header, as it does after
 * ReadHeaderFromStream. Static helpers for reading the header and parsing the file-index XML sit
 * alongside.
 */
using System.Buffers;
using FenraVan.NTPi.Crypto;
using FenraVan.NTPi.Exceptions;
using FenraVan.NTPi.Helpers;
using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Reader;

/// <summary>
/// Walks the region chain inside an NTPI file to parse and extract or track regions.
/// </summary>
internal class NtpiRegionWalker
{
    private readonly ICryptoProvider _cryptoProvider;

    public NtpiRegionWalker(ICryptoProvider cryptoProvider)
    {
        _cryptoProvider = cryptoProvider ?? throw new ArgumentNullException(nameof(cryptoProvider));
    }

    /// <summary>
    /// Walks the region chain in-memory starting from the header's first region.
    /// </summary>
    public void WalkRegionChain(byte[] fileData, int fileLength, NtpiHeader header, IKeyProvider keyProvider, Action<RegionType, long, byte[], int> onRegion)
    {
        // The first region begins where the fixed header ends, and the header's embedded first
        // region header describes it.
        long regionOffset = NtpiHeader.Size;
        RegionHeader currentRegionHeader = header.FirstRegionHeader;

        // A zero region size ends the chain. The loop also stops early when Region6 is reached or
        // when a block header's next size is zero.
        while (currentRegionHeader.RegionSize > 0)
        {
            if (regionOffset + (long)currentRegionHeader.RegionSize > fileLength)
            {
                throw new InvalidFormatException($"Region data exceeds file boundaries: " +
                    $"offset {regionOffset} + size {currentRegionHeader.RegionSize} > file length {fileLength}.");
            }

            var regionType = (RegionType)currentRegionHeader.RegionType;
            var regionSize = (long)currentRegionHeader.RegionSize;

            if (regionType == RegionType.Region6)
            {
                // Region6 is passed undecrypted, as the whole file buffer plus its start offset.
                // Decrypted regions are passed as a standalone array with offset 0, so the
                // callback must honor the offset argument.
                onRegion(regionType, regionSize, fileData, (int)regionOffset);
                break;
            }

            // Get decryption key for this region
            var keyInfo = keyProvider.GetKey(regionType)
                ?? throw new InvalidFormatException($"No decryption key found for region type {regionType} ({regionType.GetRegionName()}).");

            // Decrypt the full region using pooled buffers
            int regionSizeInt = (int)regionSize;
            var regionDataRent = ArrayPool<byte>.Shared.Rent(regionSizeInt);
            try
            {
                Buffer.BlockCopy(fileData, (int)regionOffset, regionDataRent, 0, regionSizeInt);

                // Pooled arrays may exceed the requested length, so the decryptor gets an
                // exact-size copy unless the rental is already a perfect fit.
                byte[] encryptedData = regionSizeInt == regionDataRent.Length
                    ? regionDataRent
                    : regionDataRent.AsSpan(0, regionSizeInt).ToArray();

                var decryptedRegion = _cryptoProvider.Decrypt(encryptedData, keyInfo.Key, keyInfo.Iv);

                // Parse the RegionBlockHeader
                var regionBlockHeader = StructHelper.ReadRegionBlockHeader(decryptedRegion, 0);
                // A decrypted region is a 40-byte block header followed by RealSize payload bytes.
                // For example, a 4096-byte region with RealSize 3000 must decrypt to at least 3040
                // bytes and yields bytes 40 through 3039.
                long realSize = (long)regionBlockHeader.RealSize;
                int regionBlockHeaderSize = 40;

                if (decryptedRegion.Length < regionBlockHeaderSize + realSize)
                {
                    throw new InvalidFormatException($"Decrypted region data is too small for region {regionType}: " +
                        $"expected {regionBlockHeaderSize + realSize} bytes, got {decryptedRegion.Length} bytes.");
                }

                // Extract the actual data (after RegionBlockHeader, limited by RealSize)
                // Safely copy to an exact-size array to avoid subsequent ArrayPool buffer reuse.
                byte[] regionData = decryptedRegion.AsSpan(regionBlockHeaderSize, (int)realSize).ToArray();
                // The size given to the callback is the encrypted region size from the chain, not
                // RealSize; the payload array's length carries RealSize.
                onRegion(regionType, regionSize, regionData, 0);

                // When the block header names no next region, the walk ends here even if more file
                // bytes follow.
                if (regionBlockHeader.NextHeader.RegionSize == 0)
                {
                    break;
                }

                // The next region starts right after this one's encrypted bytes, so the offset
                // advances by the full RegionSize, 4096 in the example above.
                regionOffset += regionSize;
                currentRegionHeader = regionBlockHeader.NextHeader;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(regionDataRent);
            }
        }
    }

    /// <summary>
    /// Walks the region chain reading region data incrementally from a stream.
    /// Memory-efficient: only one decrypted region is buffered at a time.
    /// </summary>
    public void WalkRegionChainStreaming(Stream stream, NtpiHeader header, IKeyProvider keyProvider,
        Action<RegionType, long, byte[]> onRegion,
        Action<long, long> onRegion6Offset)
    {
        // Offsets are only counted here and never used to seek. Reads always continue from the
        // stream's current position, so currentOffset matches the file only if the stream starts
        // right after the header.
        long currentOffset = NtpiHeader.Size;
        RegionHeader currentRegionHeader = header.FirstRegionHeader;

        while (currentRegionHeader.RegionSize > 0)
        {
            var regionType = (RegionType)currentRegionHeader.RegionType;
            var regionSize = (long)currentRegionHeader.RegionSize;

            if (regionType == RegionType.Region6)
            {
                // Region6 is not read, so after this callback the stream is positioned at its
                // first byte and a caller can continue reading from there.
                onRegion6Offset(currentOffset, regionSize);
                break;
            }

            var keyInfo = keyProvider.GetKey(regionType)
                ?? throw new InvalidFormatException($"No decryption key found for region type {regionType} ({regionType.GetRegionName()}).");

            // The size check runs before renting, so a declared size too large for an int, or for
            // the rest of a seekable stream, fails as a format error before any buffer is taken.
            EnsureRegionFitsStream(stream, currentOffset, regionSize);

            int regionSizeInt = (int)regionSize;
            var regionDataRent = ArrayPool<byte>.Shared.Rent(regionSizeInt);
            try
            {
                // Read entire region from stream using pooled buffer
                NtpiStreamHelper.ReadExact(stream, regionDataRent, 0, regionSizeInt);

                byte[] encryptedData = regionSizeInt == regionDataRent.Length
                    ? regionDataRent
                    : regionDataRent.AsSpan(0, regionSizeInt).ToArray();

                var decryptedRegion = _cryptoProvider.Decrypt(encryptedData, keyInfo.Key, keyInfo.Iv);
                var regionBlockHeader = StructHelper.ReadRegionBlockHeader(decryptedRegion, 0);

                long realSize = (long)regionBlockHeader.RealSize;
                int regionBlockHeaderSize = 40;

                if (decryptedRegion.Length < regionBlockHeaderSize + realSize)
                {
                    throw new InvalidFormatException($"Decrypted region data is too small for region {regionType}: " +
                        $"expected {regionBlockHeaderSize + realSize} bytes, got {decryptedRegion.Length} bytes.");
                }

                // Safely copy to an exact-size array to avoid subsequent block-level overwrites
                byte[] regionData = decryptedRegion.AsSpan(regionBlockHeaderSize, (int)realSize).ToArray();
                // Each payload is its own exact-size array, so the callback can keep it after the
                // pooled read buffer is returned.
                onRegion(regionType, regionSize, regionData);

                if (regionBlockHeader.NextHeader.RegionSize == 0)
                {
                    break;
                }

                currentOffset += regionSize;
                currentRegionHeader = regionBlockHeader.NextHeader;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(regionDataRent);
            }
        }
    }

    /// <summary>
    /// Async version of region chain walk over a stream.
    /// </summary>
    public async Task WalkRegionChainStreamingAsync(Stream stream, NtpiHeader header, IKeyProvider keyProvider,
        Action<RegionType, long, byte[]> onRegion,
        Action<long, long> onRegion6Offset,
        CancellationToken cancellationToken)
    {
        long currentOffset = NtpiHeader.Size;
        RegionHeader currentRegionHeader = header.FirstRegionHeader;

        while (currentRegionHeader.RegionSize > 0)
        {
            var regionType = (RegionType)currentRegionHeader.RegionType;
            var regionSize = (long)currentRegionHeader.RegionSize;

            if (regionType == RegionType.Region6)
            {
                // The async walk matches the blocking walk step for step, except that region reads
                // are awaited and take the cancellation token.
                onRegion6Offset(currentOffset, regionSize);
                break;
            }

            var keyInfo = keyProvider.GetKey(regionType)
                ?? throw new InvalidFormatException($"No decryption key found for region type {regionType} ({regionType.GetRegionName()}).");

            EnsureRegionFitsStream(stream, currentOffset, regionSize);

            int regionSizeInt = (int)regionSize;
            var regionDataRent = ArrayPool<byte>.Shared.Rent(regionSizeInt);
            try
            {
                // Read entire region from stream using pooled buffer
                await NtpiStreamHelper.ReadExactAsync(stream, regionDataRent, 0, regionSizeInt, cancellationToken).ConfigureAwait(false);

                byte[] encryptedData = regionSizeInt == regionDataRent.Length
                    ? regionDataRent
                    : regionDataRent.AsSpan(0, regionSizeInt).ToArray();

                var decryptedRegion = _cryptoProvider.Decrypt(encryptedData, keyInfo.Key, keyInfo.Iv);
                var regionBlockHeader = StructHelper.ReadRegionBlockHeader(decryptedRegion, 0);

                long realSize = (long)regionBlockHeader.RealSize;
                int regionBlockHeaderSize = 40;

                if (decryptedRegion.Length < regionBlockHeaderSize + realSize)
                {
                    throw new InvalidFormatException($"Decrypted region data is too small for region {regionType}: " +
                        $"expected {regionBlockHeaderSize + realSize} bytes, got {decryptedRegion.Length} bytes.");
                }

                byte[] regionData = decryptedRegion.AsSpan(regionBlockHeaderSize, (int)realSize).ToArray();
                onRegion(regionType, regionSize, regionData);

                if (regionBlockHeader.NextHeader.RegionSize == 0)
                {
                    break;
                }

                currentOffset += regionSize;
                currentRegionHeader = regionBlockHeader.NextHeader;
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(regionDataRent);
            }
        }
    }

    private static void EnsureRegionFitsStream(Stream stream, long regionOffset, long regionSize)
    {
        // The int.MaxValue limit protects the later int cast and rental. For a seekable stream the
        // size is also compared with the bytes left: at length 1000 and position 600, any region
        // over 400 bytes is rejected.
        if (regionSize > int.MaxValue ||
            (stream.CanSeek && regionSize > stream.Length - stream.Position))
        {
            throw new InvalidFormatException($"Region data exceeds stream boundaries: " +
                $"offset {regionOffset} + size {regionSize}.");
        }
    }

    /// <summary>
    /// Validates the NTPI header magic and size boundaries in an in-memory buffer.
    /// </summary>
    public static NtpiHeader ValidateAndReadHeader(byte[] fileData)
    {
        // The length is checked first, so the header read at offset 0 always has NtpiHeader.Size
        // bytes available.
        if (fileData.Length < NtpiHeader.Size)
        {
            throw new InvalidFormatException($"File too small to contain NTPI header: {fileData.Length} bytes, expected at least {NtpiHeader.Size} bytes.");
        }

        var header = StructHelper.ReadNtpiHeader(fileData, 0);
        // The magic is tested only after parsing, and the message shows the bytes actually found,
        // via GetMagicString.
        if (!header.IsValid())
        {
            throw new InvalidFormatException($"Invalid NTPI magic: expected 'NTPI', got '{header.GetMagicString()}'.");
        }

        return header;
    }

    /// <summary>
    /// Reads the NTPI header directly from a stream without buffering the entire file.
    /// </summary>
    public static NtpiHeader ReadHeaderFromStream(Stream stream)
    {
        // The header is parsed from the rented buffer before the buffer goes back to the pool in
        // finally; the magic is not checked in this method.
        var headerBuffer = ArrayPool<byte>.Shared.Rent(NtpiHeader.Size);
        try
        {
            NtpiStreamHelper.ReadExact(stream, headerBuffer, 0, NtpiHeader.Size);
            return StructHelper.ReadNtpiHeader(headerBuffer, 0);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(headerBuffer);
        }
    }

    /// <summary>
    /// Reads the NTPI header asynchronously from a stream.
    /// </summary>
    public static async Task<NtpiHeader> ReadHeaderFromStreamAsync(Stream stream, CancellationToken cancellationToken)
    {
        var headerBuffer = ArrayPool<byte>.Shared.Rent(NtpiHeader.Size);
        try
        {
            // Same exact-size read as the blocking version, with cancellation passed to the
            // stream.
            await NtpiStreamHelper.ReadExactAsync(stream, headerBuffer, 0, NtpiHeader.Size, cancellationToken).ConfigureAwait(false);
            return StructHelper.ReadNtpiHeader(headerBuffer, 0);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(headerBuffer);
        }
    }

    /// <summary>
    /// Parses file metadata XML into a list of FileEntry.
    /// </summary>
    public static List<FileEntry> ParseFileEntries(byte[] fileIndexData)
    {
        try
        {
            var entries = new List<FileEntry>();
            using var ms = new MemoryStream(fileIndexData, writable: false);
            // DTD processing is prohibited, so input carrying a DOCTYPE raises XmlException, which
            // is turned into a format error below. Whitespace, comments and processing
            // instructions are skipped by the reader.
            var readerSettings = new System.Xml.XmlReaderSettings
            {
                IgnoreWhitespace = true,
                IgnoreComments = true,
                IgnoreProcessingInstructions = true,
                DtdProcessing = System.Xml.DtdProcessing.Prohibit
            };
            using var reader = System.Xml.XmlReader.Create(ms, readerSettings);
            while (reader.Read())
            {
                // Every element named "file" at any depth becomes one entry, in document order.
                // Other elements are passed over, but their children are still visited.
                if (reader.NodeType == System.Xml.XmlNodeType.Element && reader.Name == "file")
                {
                    entries.Add(FileEntry.FromXmlAttributes(reader));
                }
            }
            return entries;
        }
        catch (System.Xml.XmlException ex)
        {
            // Malformed XML is rewrapped as the reader's format exception, with the original kept
            // as the inner exception.
            throw new InvalidFormatException($"Failed to parse FileIndex XML.", ex);
        }
    }
}
