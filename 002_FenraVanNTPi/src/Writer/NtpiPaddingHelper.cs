using System;
using System.Security.Cryptography;

namespace FenraVan.NTPi.Writer;

/// <summary>
/// Pads pack-time payloads up to the 16-byte AES block boundary.
/// </summary>
/// <remarks>
/// Padding bytes are zero. If an entry happens to already be 16-byte aligned it is left untouched.
/// </remarks>
internal static class NtpiPaddingHelper
{
    private const int AesBlockSize = 16;

    /// <summary>Returns the block-padded size for a given unpadded size. Any non-aligned excess up to 15 bytes is added.</summary>
    public static int CalculatePaddedSize(int dataSize)
    {
        // For example, 41 bytes gives remainder 9 and pads to 48; 48 stays 48.
        int remainder = dataSize % AesBlockSize;
        return remainder == 0 ? dataSize : dataSize + (AesBlockSize - remainder);
    }

    /// <summary>
    /// Pads <paramref name="data"/> up to the next 16-byte AES block boundary with zero bytes
    /// starting at <paramref name="validLength"/>. Returns the same array when its length is exactly the
    /// padded length; otherwise returns a trimmed or enlarged copy.
    /// </summary>
    public static byte[] PadToBlockSize(byte[] data, int validLength)
    {
        int remainder = validLength % AesBlockSize;

        // Trailing bytes past validLength are not cleared here, since an aligned result never
        // includes them.
        if (remainder == 0)
        {
            // Already aligned at validLength; do NOT fill beyond it. Truncate only when the caller passed a larger buffer.
            if (validLength == data.Length)
            {
                return data;
            }

            byte[] trimmed = new byte[validLength];
            Buffer.BlockCopy(data, 0, trimmed, 0, validLength);
            return trimmed;
        }

        int targetLength = validLength + (AesBlockSize - remainder);

        if (data.Length >= targetLength)
        {
            // Rented buffers may hold stale bytes past validLength, so the pad range is zeroed
            // before use.
            Array.Clear(data, validLength, targetLength - validLength);
            if (targetLength == data.Length)
            {
                return data;
            }

            byte[] trimmed = new byte[targetLength];
            Buffer.BlockCopy(data, 0, trimmed, 0, targetLength);
            return trimmed;
        }

        // The new array starts zeroed, so the padding bytes need no explicit clear.
        byte[] resized = new byte[targetLength];
        Buffer.BlockCopy(data, 0, resized, 0, validLength);
        return resized;
    }

    public static byte[] GenerateRandomBytes(int count)
    {
        byte[] buffer = new byte[count];
        RandomNumberGenerator.Fill(buffer);
        return buffer;
    }
}
