using System;
using System.IO;
using FenraVan.NTPi.Exceptions;
using FenraVan.NTPi.Helpers;
using FenraVan.NTPi.Models;
using SharpCompress.Compressors.LZMA;

namespace FenraVan.NTPi.Compression;

/// <summary>
/// In-Memory LZMA/LZMA1 & LZMA2 Compressor.
/// </summary>
public sealed class Lzma2Compressor : ILzma2Compressor
{
    /// <summary>
    /// Reusable buffer containing 72 zero bytes for <see cref="NtDecompressHeader.Padding2"/>.
    /// </summary>
    private static readonly byte[] ZeroPadding2 = new byte[72];

    /// <summary>
    /// Cached ASCII-encoded "NTDECOMP" magic string to avoid repeated encoding operations.
    /// </summary>
    private static readonly byte[] NtDecompMagic = "NTDECOMP"u8.ToArray();

    private const int HeaderSize = 112;
    private const uint Lzma1Subtype = 2;

    /// <summary>
    /// Decompresses NTPi data found in memory exactly as-is.
    /// </summary>
    /// <param name="data">The compressed data including the NtDecompressHeader.</param>
    /// <returns>The decompressed bytes.</returns>
    public byte[] Decompress(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);

        // A block that is only a header, with no payload after it, is rejected.
        if (data.Length <= HeaderSize)
            throw new ArgumentException(
                $"Data length ({data.Length}) must be greater than the NtDecompressHeader size ({HeaderSize} bytes).",
                nameof(data));

        var header = ReadAndValidateHeader(data);

        // For type 3 (LZMA2), Processed Size is the length of the LZMA stream containing all chunks.
        // For Type 2 (LZMA1), it's the 5 property bytes plus the LZMA stream.
        int payloadSize = (int)header.ProcessedSize;
        // A zero, oversized or truncating ProcessedSize falls back to everything after the header.
        // A value above int.MaxValue casts to a negative number and takes the same fallback.
        if (payloadSize <= 0 || payloadSize > data.Length - HeaderSize)
            payloadSize = data.Length - HeaderSize; // Fallback to rest of data

        byte[] decompressed;

        long expectedSize = (long)header.OriginalSize;
        // Zero or a size above int.MaxValue means no usable declared size, so the unbounded path
        // below is taken.
        if (expectedSize > 0 && expectedSize <= int.MaxValue)
        {
            // Known decompressed size: the buffer grows with the actual output, starting from the
            // smaller of the declared size and the payload size, and may not exceed the declared size.
            using (var memoryStream = new MemoryStream((int)Math.Min(expectedSize, payloadSize)))
            {
                try
                {
                    // Any subtype other than 2 is decoded as LZMA2, so an unknown subtype is not
                    // rejected here.
                    if (header.DecompressSubtype == Lzma1Subtype)
                        DecompressLzma1(data, payloadSize, header.OriginalSize, memoryStream);
                    else
                        DecompressLzma2(data, payloadSize, memoryStream);
                }
                catch (Exception ex) when (ex is not ArgumentNullException and not ArgumentException and not Lzma2CompressionException)
                {
                    // Argument errors and this library's own exception pass through unchanged;
                    // decoder failures are wrapped so callers see one exception type.
                    throw new Lzma2CompressionException("Failed to decompress LZMA2 data. The compressed data may be corrupted.", ex);
                }

                // The decoded output must never exceed the declared OriginalSize; a larger result
                // is treated as corrupt input.
                if (memoryStream.Length > expectedSize)
                    throw new Lzma2CompressionException("Failed to decompress LZMA2 data. The compressed data may be corrupted.");

                decompressed = memoryStream.ToArray();
            }
        }
        else
        {
            // Fallback path for large data or unknown size.
            using var outputStream = new MemoryStream();
            try
            {
                if (header.DecompressSubtype == Lzma1Subtype)
                    DecompressLzma1(data, payloadSize, header.OriginalSize, outputStream);
                else
                    DecompressLzma2(data, payloadSize, outputStream);
            }
            catch (Exception ex) when (ex is not ArgumentNullException and not ArgumentException and not Lzma2CompressionException)
            {
                throw new Lzma2CompressionException("Failed to decompress LZMA2 data. The compressed data may be corrupted.", ex);
            }
            decompressed = outputStream.ToArray();
        }

        return decompressed;
    }

    /// <summary>
    /// Decompresses LZMA2 (Type 3) data.
    /// </summary>
    /// <param name="data">The full compressed data including the header.</param>
    /// <param name="payloadSize">The size of the LZMA2 stream (ProcessedSize).</param>
    /// <param name="outputStream">The target memory stream.</param>
    private static void DecompressLzma2(byte[] data, int payloadSize, MemoryStream outputStream)
    {
        // The payload starts right after the 112-byte header and spans payloadSize bytes; this
        // view shares the input array rather than copying it.
        using var compressedMs = new MemoryStream(data, HeaderSize, payloadSize);
        // A single-byte properties array selects SharpCompress's LZMA2 decoder.
        using var lzmaStream = LzmaStream.Create(new byte[1], compressedMs, leaveOpen: false);
        lzmaStream.CopyTo(outputStream);
    }

    /// <summary>
    /// Decompresses LZMA1 (Type 2) data.
    /// </summary>
    /// <param name="data">The full compressed data including the header.</param>
    /// <param name="payloadSize">The size of the LZMA1 payload including its 5 property bytes.</param>
    /// <param name="originalSize">The expected uncompressed size.</param>
    /// <param name="outputStream">The target memory stream.</param>
    /// <exception cref="Lzma2CompressionException">Thrown when data is too short or corrupt.</exception>
    private static void DecompressLzma1(byte[] data, int payloadSize, ulong originalSize, MemoryStream outputStream)
    {
        // Type 2 (LZMA1) requires exactly 5 bytes of LZMA properties to function.
        if (payloadSize <= 5)
            throw new Lzma2CompressionException("LZMA1 data is too short to contain valid properties.");

        // Type 2 payloads begin with the 5 LZMA property bytes. The compressed stream follows them
        // and is therefore payloadSize - 5 bytes long.
        var properties = new byte[5];
        Array.Copy(data, HeaderSize, properties, 0, 5);

        int lzmaDataSize = payloadSize - 5;
        using var compressedMs = new MemoryStream(data, HeaderSize + 5, lzmaDataSize);
        // The decoder is given both the compressed length and the expected output length because
        // the stream carries no end marker.
        using var lzmaStream = LzmaStream.Create(properties, compressedMs, lzmaDataSize, (long)originalSize, leaveOpen: false);
        lzmaStream.CopyTo(outputStream);
    }

    /// <summary>
    /// compress a block of data with LZMAV4 (LZMA1) and standard 112-byte NtDecompressHeader.
    /// </summary>
    /// <param name="data">The raw data to compress.</param>
    /// <param name="originalSize">The original size of the data.</param>
    /// <returns>The compressed data with the NtDecompressHeader.</returns>
    public byte[] Compress(byte[] data, ulong originalSize)
    {
        if (data == null)
            throw new ArgumentNullException(nameof(data));
        if (data.Length == 0)
            throw new ArgumentException("Data cannot be empty.", nameof(data));
        // Data of a different length than originalSize is rejected, so OriginalSize in the written
        // header always equals the input length.
        if (data.Length != (long)originalSize)
            throw new ArgumentException($"Data length ({data.Length}) does not match originalSize ({originalSize}).", nameof(data));

        byte[] lzmaProperties;
        int compressedDataLength;
        byte[] compressedBuffer;

        try
        {
            // The initial capacity is only a guess of half the input, with a floor of 256 bytes.
            // For example, 10,000 bytes of input start with a 5,000-byte buffer.
            using var outputMs = new MemoryStream(Math.Max(256, (int)(originalSize / 2)));
            // The encoder is disposed before the length is read, so the data it flushes on
            // disposal is included in outputMs.
            using (var encoderStream = LzmaStream.Create(LzmaEncoderProperties.Default, false, outputMs))
            {
                encoderStream.Write(data, 0, data.Length);
                lzmaProperties = encoderStream.Properties;
            }

            // GetBuffer below returns the whole backing array, which can be larger than the data,
            // so only this many bytes are copied from it.
            compressedDataLength = (int)outputMs.Length;

            // Directly extract the underlying buffer of MemoryStream to avoid .ToArray() copies!
            compressedBuffer = outputMs.GetBuffer();
        }
        catch (Exception ex) when (ex is not ArgumentNullException and not ArgumentException)
        {
            throw new Lzma2CompressionException("Failed to compress data using LZMA.", ex);
        }

        // ProcessedSize counts the 5 property bytes plus the stream. For example, 1,000 compressed
        // bytes give 1,005 and a 1,117-byte result.
        int processedSize = 5 + compressedDataLength;
        var result = new byte[HeaderSize + processedSize];

        // Compress always emits type 1, subtype 2 (LZMA1), so its output is read back through the
        // DecompressLzma1 path.
        var header = new NtDecompressHeader
        {
            Magic = NtDecompMagic,
            PrimaryType = 1,
            DecompressSubtype = Lzma1Subtype,
            Padding = 0,
            ProcessedSize = (ulong)processedSize,
            OriginalSize = originalSize,
            Padding2 = ZeroPadding2
        };

        StructHelper.WriteNtDecompressHeader(header, result, 0);

        // At most 5 property bytes are written; the slot is always 5 bytes wide, so the stream
        // always starts at HeaderSize + 5.
        int propLength = Math.Min(lzmaProperties.Length, 5);
        Buffer.BlockCopy(lzmaProperties, 0, result, HeaderSize, propLength);
        Buffer.BlockCopy(compressedBuffer, 0, result, HeaderSize + 5, compressedDataLength);

        return result;
    }

    /// <summary>
    /// Reads and validates an NtDecompressHeader from the data, throwing if invalid.
    /// </summary>
    private static NtDecompressHeader ReadAndValidateHeader(byte[] data)
    {
        var header = StructHelper.ReadNtDecompressHeader(data, 0);
        if (!header.IsValid())
            throw new ArgumentException(
                $"Invalid NtDecompressHeader Magic: expected 'NTDECOMP', got '{header.GetMagicString()}'.",
                nameof(data));
        return header;
    }
}
