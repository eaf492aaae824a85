/*
 * Rebuilds one file's bytes from the Region6 data by walking its run of NtEncode-framed segments.
 * Each segment is decrypted with its own key from the key map and a zero IV, then decompressed and
 * appended in order. The injected crypto provider and compressor do the per-segment work, and the
 * file entry supplies the start offset, total span, key index and name. VerifyFileHash can then
 * check the joined result against the manifest's SHA-256 hex.
 */
using System.Buffers;
using FenraVan.NTPi.Compression;
using FenraVan.NTPi.Crypto;
using FenraVan.NTPi.Exceptions;
using FenraVan.NTPi.Helpers;
using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Reader;

/// <summary>
/// Handles extraction and integrity verification of individual files within the NTPi container.
/// </summary>
internal class NtpiFileExtractor
{
    private readonly ICryptoProvider _cryptoProvider;
    private readonly ILzma2Compressor _compressor;

    public NtpiFileExtractor(ICryptoProvider cryptoProvider, ILzma2Compressor compressor)
    {
        _cryptoProvider = cryptoProvider ?? throw new ArgumentNullException(nameof(cryptoProvider));
        _compressor = compressor ?? throw new ArgumentNullException(nameof(compressor));
    }

    /// <summary>
    /// Extract a file from Region6 using its FileEntry.
    /// </summary>
    public byte[] ExtractFileFromRegion6(byte[] region6Data, int region6Offset, KeyMapKeyProvider keyMapProvider, FileEntry entry)
    {
        // The result buffer is sized up front to the larger of the original and stored lengths, so
        // most files need no regrowth. A pooled array may be longer than requested, so
        // resultLength, not the array length, marks the end of real data.
        int estimatedSize = Math.Max((int)entry.OriginalLength, (int)entry.Length);
        var resultRental = ArrayPool<byte>.Shared.Rent(estimatedSize);
        int resultLength = 0;

        try
        {
            // Segment 0 is at Region6.Offset + FileEntry.Offset
            long segmentOffset = region6Offset + entry.Offset;

            // Segment limit is bounded by FileEntry.Length (compressed length of all segments)
            long segmentLimit = region6Offset + entry.Offset + entry.Length;

            int segmentIndex = 0;
            // Every segment uses the same zero IV and only the key changes. segmentKey is a single
            // 32-byte buffer that GetKey refills for each segment index.
            byte[] zeroIv = KeyMapKeyProvider.GetZeroIv();
            byte[] segmentKey = new byte[32];

            // Segments are read back to back until the running offset reaches the entry's start
            // plus its Length. Each step moves past one header plus the block length read from
            // that header.
            while (segmentOffset < segmentLimit)
            {
                // Bounds check for the segment NtEncodeHeader
                if (segmentOffset + NtEncodeHeader.Size > region6Data.Length)
                {
                    throw new InvalidFormatException($"NtEncodeHeader for file '{entry.Name}' at offset {segmentOffset} exceeds Region6 boundaries.");
                }

                // Check if it's an NtEncode magic
                if (!StructHelper.IsNtEncodeMagic(region6Data, (int)segmentOffset))
                {
                    throw new InvalidFormatException($"Invalid NTENCODE header at offset {segmentOffset} in Region6 for file '{entry.Name}'.");
                }

                // Get key from KeyMap
                keyMapProvider.GetKey(entry.KeyIndex, segmentIndex, segmentKey);

                long origSize = (long)StructHelper.ReadNtEncodeOriginalSize(region6Data, (int)segmentOffset);
                if (segmentOffset + NtEncodeHeader.Size + origSize > region6Data.Length)
                {
                    throw new InvalidFormatException($"Encrypted data for file '{entry.Name}' at offset {segmentOffset} exceeds Region6 boundaries.");
                }

                // Rent encrypted block
                int segEncLength = (int)origSize;
                var segEncRental = ArrayPool<byte>.Shared.Rent(segEncLength);
                byte[]? encryptedDataBuffer = null;
                try
                {
                    Buffer.BlockCopy(region6Data, (int)segmentOffset + NtEncodeHeader.Size, segEncRental, 0, segEncLength);
                    // Rented arrays can be longer than asked for, so an exact-length copy is made
                    // unless the pool returned a perfect fit. This way the decryptor never sees
                    // trailing pool bytes.
                    encryptedDataBuffer = segEncLength == segEncRental.Length ? segEncRental : segEncRental.AsSpan(0, segEncLength).ToArray();

                    var decryptedData = _cryptoProvider.Decrypt(encryptedDataBuffer, segmentKey, zeroIv);
                    var segmentDecompressed = _compressor.Decompress(decryptedData);

                    // Ensure capacity and append
                    if (resultLength + segmentDecompressed.Length > resultRental.Length)
                    {
                        // The buffer grows to double its size or straight to the needed size,
                        // whichever is larger. For example, a 1024-byte buffer holding 900 bytes
                        // plus a 300-byte segment gives a new rental of max(2048, 1200) = 2048.
                        int newSize = Math.Max(resultRental.Length * 2, resultLength + segmentDecompressed.Length);
                        var newRental = ArrayPool<byte>.Shared.Rent(newSize);
                        Buffer.BlockCopy(resultRental, 0, newRental, 0, resultLength);
                        ArrayPool<byte>.Shared.Return(resultRental);
                        resultRental = newRental;
                    }
                    Buffer.BlockCopy(segmentDecompressed, 0, resultRental, resultLength, segmentDecompressed.Length);
                    resultLength += segmentDecompressed.Length;
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(segEncRental);
                }

                // Advance to next segment (NtEncodeHeader + encrypted data block)
                segmentOffset += NtEncodeHeader.Size + origSize;
                segmentIndex++;
            }

            // Return exact concatenated array
            byte[] result = new byte[resultLength];
            Buffer.BlockCopy(resultRental, 0, result, 0, resultLength);
            return result;
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(resultRental);
        }
    }

    /// <summary>
    /// Verifies the SHA256 integrity of the decompressed file data against the manifest.
    /// </summary>
    public static void VerifyFileHash(FileEntry entry, byte[] data)
    {
        // An entry with no recorded hash is accepted without any check.
        if (string.IsNullOrEmpty(entry.FileSha256Hash))
        {
            return;
        }

        var hash = StructHelper.ComputeSha256Hex(data);
        // Hex case is ignored, so an upper- or lower-case digest in the manifest both match.
        if (!string.Equals(hash, entry.FileSha256Hash, StringComparison.OrdinalIgnoreCase))
        {
            throw new IntegrityVerificationException(entry.Name, entry.FileSha256Hash, hash);
        }
    }
}
