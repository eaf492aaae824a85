/*
 * Turns the per-file results into the container body. Every processed file is concatenated into
 * one in-memory blob (Region 6), each prefixed by a 112-byte encode header, and each file's offset
 * and length are recorded for the file index XML. Five payloads (metadata, patch, rawprogram, key
 * map and file index) are then each wrapped in a 40-byte block header that also describes the next
 * region. Each is padded to the AES block size and encrypted with its region type's version key.
 * The returned NtpiHeader describes the first region, so the output reads as a chain that ends at
 * Region 6.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Text;
using FenraVan.NTPi.Crypto;
using FenraVan.NTPi.Helpers;
using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Writer;

internal class NtpiRegionBuilder
{
    private readonly ICryptoProvider _cryptoProvider;

    /// <summary>
    /// Placed in the Key and Iv fields of each file's encode header. The key that actually
    /// encrypted the file is located by the KeyIndex recorded in the file index.
    /// </summary>
    private static readonly byte[] ZeroKey32 = new byte[32];
    private static readonly byte[] ZeroIv32 = new byte[32];
    private static readonly byte[] NtEncodeMagic = Encoding.ASCII.GetBytes("NTENCODE");
    private static readonly byte[] NtpiMagic = Encoding.ASCII.GetBytes("NTPI");
    /// <summary>
    /// Every file record in Region 6 begins with this many header bytes, and they are counted in
    /// the record's Length.
    /// </summary>
    private const int NtEncodeHeaderSize = 112;
    private const int RegionBlockHeaderSize = 40;

    // Minimal XML roots used when no custom payload is supplied for a region.
    private static readonly byte[] MetadataPayload = NtpiXmlGenerator.GenerateMinimalXml("metadata");
    /// <summary>
    /// These defaults are built once and shared by every build. BuildRegions only copies them into
    /// rented buffers and never writes to them.
    /// </summary>
    private static readonly byte[] PatchPayload = NtpiXmlGenerator.GenerateMinimalXml("patch");
    private static readonly byte[] RawProgramPayload = NtpiXmlGenerator.GenerateMinimalXml("rawprogram");

    public NtpiRegionBuilder(ICryptoProvider cryptoProvider)
    {
        _cryptoProvider = cryptoProvider ?? throw new ArgumentNullException(nameof(cryptoProvider));
    }

    /// <summary>
    /// The regions are already encrypted. Region6Data is a MemoryStream buffer that is valid only
    /// up to Region6Length.
    /// </summary>
    public readonly struct BuildResult
    {
        public NtpiHeader Header { get; init; }
        public byte[][] EncryptedRegions { get; init; }
        public byte[] Region6Data { get; init; }
        public int Region6Length { get; init; }
    }

    public BuildResult BuildRegions(
        NtpiFileProcessor.ProcessedFile?[] processedResults,
        int fileCount,
        byte[] keyMap,
        Dictionary<int, NtpiVersionKey> versionKeys,
        ulong major,
        ulong minor,
        ulong patch,
        Dictionary<RegionType, byte[]>? customRegionPayloads,
        IProgress<NtpiPackProgress>? progress)
    {
        List<FileEntry> fileEntries = new List<FileEntry>(fileCount);
        byte[] encodeHeaderBuf = ArrayPool<byte>.Shared.Rent(NtEncodeHeaderSize);

        try
        {
            // An exact total, so the stream below never reallocates. For example, two files with
            // 1024 and 2048 encrypted bytes need 112 + 1024 + 112 + 2048 = 3296 bytes.
            long totalData = 0;
            for (int i = 0; i < fileCount; i++)
            {
                var result = processedResults[i];
                if (result.HasValue)
                {
                    totalData += NtEncodeHeaderSize + result.Value.Encrypted.Length;
                }
            }

            using var dataStream = new MemoryStream(capacity: (int)totalData);

            // Null slots get no record and no file index entry, and offsets stay contiguous. For
            // example, a first file with 1024 encrypted bytes sits at offset 0 with Length 1136,
            // so the next file starts at 1136.
            for (int i = 0; i < fileCount; i++)
            {
                if (processedResults[i].HasValue)
                {
                    var processed = processedResults[i].Value;
                    long start = dataStream.Position;

                    StructHelper.WriteNtEncodeHeader(new NtEncodeHeader
                    {
                        Magic = NtEncodeMagic,
                        PrimaryType = 1,
                        CompressSubtype = 1,
                        EncryptSubtype = 1,
                        Padding = 0,
                        ProcessedSize = processed.ProcessedSize,
                        OriginalSize = (ulong)processed.Encrypted.Length,
                        Key = ZeroKey32,
                        Iv = ZeroIv32,
                        KeySize = 32,
                        IvSize = 16
                    }, encodeHeaderBuf, 0);

                    dataStream.Write(encodeHeaderBuf, 0, NtEncodeHeaderSize);
                    dataStream.Write(processed.Encrypted, 0, processed.Encrypted.Length);

                    // Length covers the header plus the encrypted bytes. Offset is relative to the
                    // start of Region 6, not to the start of the container.
                    long length = dataStream.Position - start;
                    fileEntries.Add(new FileEntry
                    {
                        Name = processed.Name,
                        OriginalLength = processed.DataLength,
                        Length = length,
                        FileSha256Hash = processed.Sha256Hash,
                        KeyIndex = processed.KeyIndex,
                        Offset = start
                    });
                }
            }

            // GetBuffer avoids a copy but returns the stream's whole internal array, hence the
            // separate length.
            byte[] dataBuffer = dataStream.GetBuffer();
            int region6Length = (int)dataStream.Length;

            // Generated after the blob because it needs the offsets and lengths just recorded.
            byte[] fileIndexXml = NtpiXmlGenerator.GenerateFileIndexXml(fileEntries);
            // Only Metadata, Patch and RawProgram can be overridden; KeyMap and FileIndex entries
            // in customRegionPayloads are ignored.
            byte[] metadataData = customRegionPayloads != null && customRegionPayloads.TryGetValue(RegionType.Metadata, out var m) ? m : MetadataPayload;
            byte[] patchData = customRegionPayloads != null && customRegionPayloads.TryGetValue(RegionType.Patch, out var p) ? p : PatchPayload;
            byte[] rawProgramData = customRegionPayloads != null && customRegionPayloads.TryGetValue(RegionType.RawProgram, out var r) ? r : RawProgramPayload;

            // This array order is both the on-disk order and the order of the next-region chain.
            var regionsDef = new (RegionType Type, byte[] Data)[]
            {
                (RegionType.Metadata, metadataData),
                (RegionType.Patch, patchData),
                (RegionType.RawProgram, rawProgramData),
                (RegionType.KeyMap, keyMap),
                (RegionType.FileIndex, fileIndexXml)
            };

            int[] paddedSizes = new int[5];
            byte[][] encryptedRegions = new byte[5][];
            byte[] headerBuf = ArrayPool<byte>.Shared.Rent(RegionBlockHeaderSize);

            try
            {
                // All padded sizes are computed first because each region's header records the
                // size of the region after it. For example, a 100-byte payload plus the 40-byte
                // header is 140 bytes, padded to 144.
                for (int i = 0; i < 5; i++)
                {
                    paddedSizes[i] = NtpiPaddingHelper.CalculatePaddedSize(RegionBlockHeaderSize + regionsDef[i].Data.Length);
                }

                for (int regionIndex = 0; regionIndex < 5; regionIndex++)
                {
                    var (type, data) = regionsDef[regionIndex];
                    // The dictionary indexer throws KeyNotFoundException when the version set has
                    // no entry for this type's value.
                    NtpiVersionKey keys = versionKeys[(int)type];
                    RegionHeader nextHeader;
                    if (regionIndex < 4)
                    {
                        // Middle regions chain to the next XML section.
                        nextHeader = new RegionHeader
                        {
                            RegionType = (ulong)regionsDef[regionIndex + 1].Type,
                            RegionSize = (ulong)paddedSizes[regionIndex + 1]
                        };
                    }
                    else
                    {
                        // FileIndex is the last XML section; nextHeader points at Region 6 (the blob packed after us).
                        nextHeader = new RegionHeader
                        {
                            RegionType = (ulong)RegionType.Region6,
                            RegionSize = (ulong)region6Length
                        };
                    }

                    // RegionSize is the padded size including this header; RealSize is the
                    // unpadded payload length alone.
                    RegionBlockHeader header = new RegionBlockHeader
                    {
                        ThisHeader = new RegionHeader
                        {
                            RegionType = (ulong)type,
                            RegionSize = (ulong)paddedSizes[regionIndex]
                        },
                        NextHeader = nextHeader,
                        RealSize = (ulong)data.Length
                    };

                    StructHelper.WriteRegionBlockHeader(header, headerBuf, 0);

                    int rawSize = RegionBlockHeaderSize + data.Length;
                    // Rent can return a longer array, so rawSize, not the array length, tells
                    // PadToBlockSize how many bytes are valid.
                    byte[] rawRegion = ArrayPool<byte>.Shared.Rent(rawSize);

                    try
                    {
                        Buffer.BlockCopy(headerBuf, 0, rawRegion, 0, RegionBlockHeaderSize);
                        Buffer.BlockCopy(data, 0, rawRegion, RegionBlockHeaderSize, data.Length);

                        byte[] paddedRegion = NtpiPaddingHelper.PadToBlockSize(rawRegion, rawSize);
                        // Encryption finishes before the finally returns rawRegion to the pool.
                        // This matters because PadToBlockSize can hand back the rented array
                        // itself.
                        encryptedRegions[regionIndex] = _cryptoProvider.Encrypt(paddedRegion, keys.Key, keys.Iv);
                    }
                    finally
                    {
                        ArrayPool<byte>.Shared.Return(rawRegion);
                    }
                }
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(headerBuf);
            }

            // The file header records the first region's type and padded size, and stores the
            // version numbers exactly as given.
            NtpiHeader ntpiHeader = new NtpiHeader
            {
                Magic = NtpiMagic,
                Padding = 0,
                VersionMajor = major,
                VersionMinor = minor,
                VersionPatch = patch,
                FirstRegionHeader = new RegionHeader
                {
                    RegionType = (ulong)RegionType.Metadata,
                    RegionSize = (ulong)paddedSizes[0]
                }
            };

            return new BuildResult
            {
                Header = ntpiHeader,
                EncryptedRegions = encryptedRegions,
                Region6Data = dataBuffer,
                Region6Length = region6Length
            };
        }
        finally
        {
            // Returned on every path, including when encryption throws.
            ArrayPool<byte>.Shared.Return(encodeHeaderBuf);
        }
    }
}
