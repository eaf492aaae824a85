/*
 * Identifies an archive format by probing a seekable stream in a fixed order: a 12-byte leading
 * signature, a 2-byte leading signature, an Ops tail check, the tail magic 512 or 4096 bytes from
 * the end, a search for MTK in the last 108 bytes, and finally registered custom detectors. The
 * first match wins, so earlier probes take precedence. The stream position is restored whatever
 * the outcome.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using FenraVan.Oppo.Helpers;
using FenraVan.Oppo.Models;

namespace FenraVan.Oppo.Parsers;

internal static class FormatDetector
{
    /// <summary>
    /// A shared static list. Its detectors run in registration order, only after every built-in
    /// probe has failed.
    /// </summary>
    private static readonly List<Func<Stream, OppFormat?>> _customDetectors = new();

    public static void RegisterDetector(Func<Stream, OppFormat?> detector)
    {
        _customDetectors.Add(detector);
    }

    public static void ClearDetectors()
    {
        _customDetectors.Clear();
    }

    private static ReadOnlySpan<byte> OzipMagic => new byte[]
    {
        0x4F, 0x50, 0x50, 0x4F, 0x45, 0x4E, 0x43, 0x52, 0x59, 0x50, 0x54, 0x21
    };

    internal static OppFormat DetectFormat(string filePath)
    {
        Guard.ThrowIfNullOrWhiteSpace(filePath);

        using var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, bufferSize: 80 * 1024, options: FileOptions.SequentialScan);
        return DetectFormatFromStream(stream);
    }

    internal static OppFormat DetectFormatFromStream(Stream stream)
    {
        Guard.ThrowIfNull(stream);

        // Every probe seeks, so a stream that cannot read or seek returns Unknown instead of
        // throwing.
        if (!stream.CanRead || !stream.CanSeek)
            return OppFormat.Unknown;

        // Saved so the finally block can restore it, even when a probe or a custom detector
        // throws.
        long originalPos = stream.Position;
        try
        {
            long fileSize = stream.Length;
            if (fileSize >= 12)
            {
                stream.Position = 0;
                byte[] buf12 = new byte[12];
                // A short read skips this probe rather than failing.
                if (stream.Read(buf12, 0, 12) == 12)
                {
                    if (buf12.AsSpan().SequenceEqual(OzipMagic))
                        return OppFormat.Ozip;
                }
            }

            if (fileSize >= 2)
            {
                stream.Position = 0;
                byte[] buf2 = new byte[2];
                if (stream.Read(buf2, 0, 2) == 2 && buf2[0] == 0x50 && buf2[1] == 0x4B)
                    return OppFormat.OfpQc;
            }

            if (fileSize >= OfpQcTailPage.Size)
            {
                stream.Position = fileSize - OfpQcTailPage.Size;
                byte[] tail = new byte[OfpQcTailPage.Size];
                if (stream.Read(tail, 0, OfpQcTailPage.Size) == OfpQcTailPage.Size)
                {
                    var tailSpan = new ReadOnlySpan<byte>(tail);
                    // Ops needs the tail magic plus a first word of 2 and a second word of 1. It
                    // is checked before the tail loop, which would otherwise classify the same
                    // file as OfpQc.
                    uint pageSize = BinaryPrimitives.ReadUInt32LittleEndian(tailSpan.Slice(0, 4));
                    uint xmlHex = BinaryPrimitives.ReadUInt32LittleEndian(tailSpan.Slice(4, 4));
                    if (OfpQcTailPage.ValidateMagic(tailSpan) && pageSize == 2 && xmlHex == 1)
                        return OppFormat.Ops;
                }
            }

            // Checks the magic at offset 16 of the last 512 bytes, then of the last 4096 bytes.
            foreach (int tailSize in new[] { 512, 4096 })
            {
                if (fileSize >= tailSize)
                {
                    stream.Position = fileSize - tailSize;
                    byte[] tailData = new byte[tailSize];
                    if (stream.Read(tailData, 0, tailSize) == tailSize)
                    {
                        if (OfpQcTailPage.ValidateMagic(new ReadOnlySpan<byte>(tailData)))
                            return OppFormat.OfpQc;
                    }
                }
            }

            if (fileSize >= OfpMtkHeader.Size)
            {
                // Three consecutive bytes M, T, K anywhere in the last 108 bytes are enough; the
                // header itself is not parsed.
                stream.Position = fileSize - OfpMtkHeader.Size;
                byte[] hdr = new byte[OfpMtkHeader.Size];
                if (stream.Read(hdr, 0, OfpMtkHeader.Size) == OfpMtkHeader.Size)
                {
                    if (ContainsMtkSignature(hdr.AsSpan()))
                        return OppFormat.OfpMtk;
                }
            }

            // A detector gets the stream at whatever position the last probe left. A null or
            // Unknown result passes on to the next detector.
            foreach (var detector in _customDetectors)
            {
                var result = detector(stream);
                if (result != null && result.Value != OppFormat.Unknown)
                    return result.Value;
            }

            return OppFormat.Unknown;
        }
        finally
        {
            stream.Position = originalPos;
        }
    }

    private static bool ContainsMtkSignature(ReadOnlySpan<byte> data)
    {
        for (int i = 0; i <= data.Length - 3; i++)
        {
            if (data[i] == 'M' && data[i + 1] == 'T' && data[i + 2] == 'K')
                return true;
        }
        return false;
    }

    /// <summary>
    /// Skips NUL bytes, rejects any other byte outside 0x20–0x7E, and needs at least one printable
    /// byte, so an empty or all-NUL span returns false.
    /// </summary>
    internal static bool IsPrintableAscii(ReadOnlySpan<byte> data)
    {
        bool hasPrintable = false;
        for (int i = 0; i < data.Length; i++)
        {
            byte b = data[i];
            if (b == 0)
                continue;
            if (b < 0x20 || b > 0x7E)
                return false;
            hasPrintable = true;
        }
        return hasPrintable;
    }
}
