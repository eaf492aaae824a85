namespace FenraVan.NTPi.Compression;

/// <summary>
/// Compress, decompress, and verify LZMA data. Supports LZMA (Type 2) and LZMA2 (Type 3) algorithms.
/// </summary>
public interface ILzma2Compressor
{
    /// <summary>
    /// Decompresses NTPi data found in memory exactly as-is.
    /// </summary>
    /// <param name="data">The compressed data as byte[] to be decompressed, INCLUDING the NtDecompressHeader.</param>
    /// <returns>The decompressed bytes.</returns>
    byte[] Decompress(byte[] data);

    /// <summary>
    /// LZMA compresses a block of data.
    /// </summary>
    /// <param name="data">The raw data to compress.</param>
    /// <param name="originalSize">The original size of the data.</param>
    /// <returns>The compressed byte[] of the given data WITH NtDecompressHeader.</returns>
    byte[] Compress(byte[] data, ulong originalSize);
}
