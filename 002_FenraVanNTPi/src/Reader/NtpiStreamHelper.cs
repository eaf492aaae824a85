using System.Buffers;
using FenraVan.NTPi.Exceptions;

namespace FenraVan.NTPi.Reader;

/// <summary>
/// Internal helper class for reading data from streams.
/// </summary>
internal static class NtpiStreamHelper
{
    /// <summary>
    /// Reads all bytes from the stream into a pooled array.
    /// </summary>
    public static (byte[] pooled, int length) ReadStreamToPool(Stream stream)
    {
        // This needs a seekable stream, since Length and Position are read.
        long remainingBytesL = stream.Length - stream.Position;
        if (remainingBytesL > int.MaxValue)
        {
            throw new InvalidFormatException("File is too large to process.");
        }

        int maxCapacity = (int)remainingBytesL;

        // The rented array may be longer than the data. Callers must use the returned length and
        // hand the array back through ReturnPooledBuffer.
        var rented = ArrayPool<byte>.Shared.Rent(maxCapacity);
        int totalRead = 0;
        int bytesRemaining = maxCapacity;

        while (bytesRemaining > 0)
        {
            int read = stream.Read(rented, totalRead, bytesRemaining);
            // If the stream ends before its reported length, the method stops and returns what was
            // read, so length can be smaller than expected.
            if (read == 0)
            {
                break;
            }
            totalRead += read;
            bytesRemaining -= read;
        }

        // Zero remaining bytes yield length 0 and skip the loop.
        return (rented, totalRead);
    }

    /// <summary>
    /// Reads all bytes from the stream into a pooled array asynchronously.
    /// </summary>
    public static async Task<(byte[] pooled, int length)> ReadStreamToPoolAsync(Stream stream, CancellationToken cancellationToken)
    {
        long remainingBytesL = stream.Length - stream.Position;
        if (remainingBytesL > int.MaxValue)
        {
            throw new InvalidFormatException("File is too large to process.");
        }

        int maxCapacity = (int)remainingBytesL;

        var rented = ArrayPool<byte>.Shared.Rent(maxCapacity);
        int totalRead = 0;
        int bytesRemaining = maxCapacity;

        while (bytesRemaining > 0)
        {
            int read = await stream.ReadAsync(rented, totalRead, bytesRemaining, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            totalRead += read;
            bytesRemaining -= read;
        }

        return (rented, totalRead);
    }

    /// <summary>
    /// Returns a buffer rented from the pool to the ArrayPool.
    /// </summary>
    public static void ReturnPooledBuffer(byte[] buffer)
    {
        ArrayPool<byte>.Shared.Return(buffer);
    }

    /// <summary>
    /// Reads exactly <paramref name="count"/> bytes from the stream into the buffer at <paramref name="offset"/>.
    /// Throws <see cref="InvalidFormatException"/> if the stream ends before all bytes are read.
    /// </summary>
    public static void ReadExact(Stream stream, byte[] buffer, int offset, int count)
    {
        int totalRead = 0;
        // Read may return fewer bytes than requested, so the loop continues until count bytes
        // arrive. A zero-byte read means the stream has ended.
        while (totalRead < count)
        {
            int read = stream.Read(buffer, offset + totalRead, count - totalRead);
            if (read == 0)
            {
                throw new InvalidFormatException($"Unexpected end of stream: expected {count} bytes, got {totalRead}.");
            }
            totalRead += read;
        }
    }

    /// <summary>
    /// Reads exactly <paramref name="count"/> bytes from the stream into the buffer at <paramref name="offset"/> asynchronously.
    /// Throws <see cref="InvalidFormatException"/> if the stream ends before all bytes are read.
    /// </summary>
    public static async Task ReadExactAsync(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
    {
        int totalRead = 0;
        while (totalRead < count)
        {
            int read = await stream.ReadAsync(buffer, offset + totalRead, count - totalRead, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                throw new InvalidFormatException($"Unexpected end of stream: expected {count} bytes, got {totalRead}.");
            }
            totalRead += read;
        }
    }

    /// <summary>
    /// Writes a byte buffer to a file asynchronously using async file streams.
    /// </summary>
    public static async Task WriteFileAsync(string path, byte[] data, CancellationToken cancellationToken)
    {
        // FileMode.Create truncates an existing file, and FileShare.None blocks other opens until
        // the write finishes.
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, FileOptions.Asynchronous);
        await stream.WriteAsync(data, 0, data.Length, cancellationToken).ConfigureAwait(false);
    }
}
