/*
 * Packs either a directory tree or a caller-supplied name-to-bytes map into one .ntpi container.
 * The directory methods read every file fully into memory in ordinal path order, then pass the
 * lists to PackFromEntries. PackFromEntries resolves the version's region keys and generates a
 * random key map. It then lets NtpiFileProcessor compress and encrypt each file in parallel, and
 * lets NtpiRegionBuilder assemble the header, the five encrypted regions and the file blob. The
 * output file is opened only after all of that succeeds, and is written header first, then
 * regions, then blob. The async variants run the same PackFromEntries on the thread pool.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FenraVan.NTPi.Compression;
using FenraVan.NTPi.Crypto;
using FenraVan.NTPi.Exceptions;
using FenraVan.NTPi.Helpers;
using FenraVan.NTPi.Models;
using FenraVan.NTPi.Writer;

namespace FenraVan.NTPi;

/// <summary>
/// Writer that packs a directory into a single <c>.ntpi</c> file.
/// </summary>
/// <remarks>
/// Manifest names use forward slashes.
/// </remarks>
public class NtpiWriter : IDisposable
{
    private readonly ICryptoProvider _cryptoProvider;
    private readonly ILzma2Compressor _compressor;
    private readonly NtpiFileProcessor _fileProcessor;
    private readonly NtpiRegionBuilder _regionBuilder;

    /// <summary>
    /// Volatile so that a Dispose on one thread is seen by ThrowIfDisposed on another. It is
    /// checked only at method entry, so disposing while a pack is running does not stop that pack.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Exactly this many header bytes are written, even though the rented buffer may be longer.
    /// </summary>
    private const int NtpiHeaderSize = 48;
    /// <summary>
    /// One key map entry per key index; the map always holds at least DefaultKeyMapEntries of them.
    /// </summary>
    private const int KeyMapEntrySize = 32;
    private const int DefaultKeyMapEntries = 128;
    /// <summary>
    /// Buffer size shared by the input reads and the output stream.
    /// </summary>
    private const int DefaultBufferSize = 81920;

    /// <summary>
    /// Creates a writer from an <see cref="ICryptoProvider"/> and <see cref="ILzma2Compressor"/>.
    /// </summary>
    public NtpiWriter(ICryptoProvider cryptoProvider, ILzma2Compressor compressor)
    {
        _cryptoProvider = cryptoProvider ?? throw new ArgumentNullException(nameof(cryptoProvider));
        _compressor = compressor ?? throw new ArgumentNullException(nameof(compressor));
        // Both helpers receive the same provider and compressor instances the caller passed in.
        _fileProcessor = new NtpiFileProcessor(cryptoProvider, compressor);
        _regionBuilder = new NtpiRegionBuilder(cryptoProvider);
    }

    /// <summary>
    /// Pack the directory at <paramref name="inputDir"/> into <paramref name="outputFile"/>.
    /// </summary>
    /// <remarks>
    /// The <paramref name="major"/> / <paramref name="minor"/> / <paramref name="patch"/> must correspond to an entry in the
    /// registry; otherwise the writer throws.
    /// </remarks>
    public void Pack(
        string inputDir,
        string outputFile,
        ulong major = 1,
        ulong minor = 3,
        ulong patch = 0,
        IProgress<NtpiPackProgress>? progress = null,
        int maxDegreeOfParallelism = 1,
        Dictionary<RegionType, byte[]>? customRegionPayloads = null)
    {
        // Disposal and argument checks run before any file is read, so a bad call touches nothing
        // on disk.
        ThrowIfDisposed();
        if (inputDir == null)
        {
            throw new ArgumentNullException(nameof(inputDir));
        }
        if (outputFile == null)
        {
            throw new ArgumentNullException(nameof(outputFile));
        }
        if (!Directory.Exists(inputDir))
        {
            throw new DirectoryNotFoundException("Input directory not found: " + inputDir);
        }

        // The listing is recursive, and only files become entries, so empty directories leave no
        // trace in the container.
        string[] filePaths = Directory.GetFiles(inputDir, "*", SearchOption.AllDirectories);
        List<FileEntry> entries = new List<FileEntry>();
        Dictionary<string, byte[]> fileData = new Dictionary<string, byte[]>();

        // Ordinal sorting makes the entry order, and with it the key index each file receives,
        // independent of the order in which the file system enumerates.
        foreach (string absoluteFilePath in filePaths.OrderBy(f => f, StringComparer.Ordinal))
        {
            // Output always uses forward slashes regardless of host OS, so the container is portable.
            string relativePath = GetRelativePath(inputDir, absoluteFilePath).Replace('\\', '/');

            using FileStream fs = new FileStream(
                absoluteFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: DefaultBufferSize,
                FileOptions.SequentialScan);
            // The whole file is loaded into one array sized from the stream length. A single Read
            // may return fewer bytes than requested, so the loop repeats until the array is full
            // or the stream reports its end.
            byte[] data = new byte[fs.Length];
            int totalRead = 0;
            while (totalRead < data.Length)
            {
                int read = fs.Read(data, totalRead, data.Length - totalRead);
                if (read == 0)
                {
                    break;
                }
                totalRead += read;
            }

            // Only the name is set here; the region builder later fills in lengths, hash, key
            // index and offset from the processed results.
            entries.Add(new FileEntry { Name = relativePath });
            fileData[relativePath] = data;
        }

        // The synchronous path runs the whole pipeline on the caller's thread.
        PackFromEntries(entries, fileData, outputFile, major, minor, patch, progress, maxDegreeOfParallelism, customRegionPayloads);
    }

    /// <summary>
    /// Asynchronous pack. Files are read asynchronously; the downstream compress → encrypt → assemble pipeline is
    /// performed on the ThreadPool.
    /// </summary>
    public async Task PackAsync(
        string inputDir,
        string outputFile,
        ulong major = 1,
        ulong minor = 3,
        ulong patch = 0,
        IProgress<NtpiPackProgress>? progress = null,
        int maxDegreeOfParallelism = 1,
        Dictionary<RegionType, byte[]>? customRegionPayloads = null,
        CancellationToken cancellationToken = default)
    {
        // Same validation and directory scan as Pack; only the reads and cancellation differ.
        ThrowIfDisposed();
        if (inputDir == null)
        {
            throw new ArgumentNullException(nameof(inputDir));
        }
        if (outputFile == null)
        {
            throw new ArgumentNullException(nameof(outputFile));
        }
        if (!Directory.Exists(inputDir))
        {
            throw new DirectoryNotFoundException("Input directory not found: " + inputDir);
        }

        string[] filePaths = Directory.GetFiles(inputDir, "*", SearchOption.AllDirectories);
        List<FileEntry> entries = new List<FileEntry>();
        Dictionary<string, byte[]> fileData = new Dictionary<string, byte[]>();

        foreach (string absoluteFilePath in filePaths.OrderBy(f => f, StringComparer.Ordinal))
        {
            // Cancellation is observed between files and inside each read. Once PackFromEntries
            // starts it is no longer observed, because the token is passed only to Task.Run, which
            // uses it just to skip starting the work.
            cancellationToken.ThrowIfCancellationRequested();
            string relativePath = GetRelativePath(inputDir, absoluteFilePath).Replace('\\', '/');

            using var fs = new FileStream(
                absoluteFilePath,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: DefaultBufferSize,
                FileOptions.SequentialScan | FileOptions.Asynchronous);
            byte[] data = new byte[fs.Length];
            int totalRead = 0;
            while (totalRead < data.Length)
            {
                // Reads into the unread tail of the array, starting at totalRead.
                int read = await fs.ReadAsync(data.AsMemory(totalRead), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                totalRead += read;
            }

            entries.Add(new FileEntry { Name = relativePath });
            fileData[relativePath] = data;
        }

        // Compression, encryption and writing are synchronous, so they are moved to the thread
        // pool. ConfigureAwait(false) keeps the continuation off the caller's context.
        await Task.Run(
            () => PackFromEntries(entries, fileData, outputFile, major, minor, patch, progress, maxDegreeOfParallelism, customRegionPayloads),
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Pack a caller-supplied list of entries. Each entry's payload is taken from <paramref name="fileData"/> keyed
    /// by <see cref="FileEntry.Name"/>.
    /// </summary>
    /// <remarks>
    /// Keys are assigned by index in entry order: the first entry with data gets key 0, the next gets key 1, etc.
    /// Entries without data in <paramref name="fileData"/> are skipped.
    /// </remarks>
    public void PackFromEntries(
        IEnumerable<FileEntry> entries,
        Dictionary<string, byte[]> fileData,
        string outputFile,
        ulong major = 1,
        ulong minor = 3,
        ulong patch = 0,
        IProgress<NtpiPackProgress>? progress = null,
        int maxDegreeOfParallelism = 1,
        Dictionary<RegionType, byte[]>? customRegionPayloads = null)
    {
        ThrowIfDisposed();
        if (entries == null)
        {
            throw new ArgumentNullException(nameof(entries));
        }
        if (fileData == null)
        {
            throw new ArgumentNullException(nameof(fileData));
        }
        if (outputFile == null)
        {
            throw new ArgumentNullException(nameof(outputFile));
        }

        // Resolve the per-version key set up front; an unknown version is refused rather than packed with wrong keys.
        Dictionary<int, NtpiVersionKey> versionSet = NtpiVersionRegistry.GetKeysForVersion(major, minor, patch)
            ?? throw new UnsupportedVersionException(major, minor, patch);

        // Pre-flight: make sure all five slots exist in the resolved registry entry.
        for (int slot = 1; slot <= 5; slot++)
        {
            // A version registered with fewer than five keys is refused with the same exception as
            // an unknown version.
            if (!versionSet.ContainsKey(slot))
            {
                throw new UnsupportedVersionException(major, minor, patch);
            }
        }

        // Materialized once, so the count, the index-based key assignment and both phases all see
        // the same sequence even when the caller's enumerable is lazy.
        List<FileEntry> entryList = entries.ToList();
        // Sized for the larger of 128 entries or the entry count. For example, 10 entries give 128
        // × 32 = 4096 bytes and 200 entries give 6400 bytes. The same array feeds the file-key
        // provider here and is later stored as the KeyMap region by the region builder.
        byte[] keyMap = NtpiPaddingHelper.GenerateRandomBytes(Math.Max(DefaultKeyMapEntries, entryList.Count) * KeyMapEntrySize);
        KeyMapKeyProvider keyMapProvider = new KeyMapKeyProvider(keyMap);
        byte[] zeroIv = KeyMapKeyProvider.GetZeroIv();

        int fileCount = entryList.Count;

        // Pre-compute per-entry key indices; entries without data get -1.
        int[] keyIndices = new int[fileCount];
        {
            int nextKeyIndex = 0;
            for (int i = 0; i < fileCount; i++)
            {
                // Example: for entries a, b and c with data only for a and c, the indices are 0,
                // -1 and 1. This keeps the indices dense over the entries that actually carry
                // data.
                if (fileData.ContainsKey(entryList[i].Name))
                {
                    keyIndices[i] = nextKeyIndex;
                    nextKeyIndex++;
                }
                else
                {
                    keyIndices[i] = -1;
                }
            }
        }

        // Phase 1: parallel compress → encrypt per file
        NtpiFileProcessor.ProcessedFile?[] processedResults = _fileProcessor.ProcessFiles(
            entryList,
            fileData,
            keyMapProvider,
            zeroIv,
            keyIndices,
            maxDegreeOfParallelism,
            progress);

        // Phase 2: sequentially assemble (header + encrypted files + metadata builders)
        NtpiRegionBuilder.BuildResult buildResult = _regionBuilder.BuildRegions(
            processedResults,
            fileCount,
            keyMap,
            versionSet,
            major,
            minor,
            patch,
            customRegionPayloads,
            progress);

        // The whole container is already built in memory at this point, so the directory is
        // created and the file opened only after processing has succeeded.
        string? directory = Path.GetDirectoryName(outputFile);
        if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // FileMode.Create truncates any existing file. If any write below throws, the catch
        // removes the partial output.
        try
        {
            using FileStream outputStream = new FileStream(
                outputFile,
                FileMode.Create,
                FileAccess.Write,
                FileShare.None,
                bufferSize: DefaultBufferSize,
                FileOptions.SequentialScan);

            // CompletedFiles equals TotalFiles in all three write-phase reports, since file
            // processing has already finished.
            progress?.Report(new NtpiPackProgress
            {
                TotalFiles = fileCount,
                CompletedFiles = fileCount,
                CurrentFileName = string.Empty,
                Phase = NtpiPackPhase.WritingRegions
            });

            // Rent may return a longer array, so only NtpiHeaderSize bytes are serialized and
            // written.
            byte[] headerBuf = System.Buffers.ArrayPool<byte>.Shared.Rent(NtpiHeaderSize);
            try
            {
                StructHelper.WriteNtpiHeader(buildResult.Header, headerBuf, 0);
                outputStream.Write(headerBuf, 0, NtpiHeaderSize);
            }
            finally
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(headerBuf);
            }

            // Regions are written in builder order (Metadata, Patch, RawProgram, KeyMap,
            // FileIndex), which matches the chain of next-region headers inside them.
            for (int regionIndex = 0; regionIndex < 5; regionIndex++)
            {
                byte[] region = buildResult.EncryptedRegions[regionIndex];
                outputStream.Write(region, 0, region.Length);
            }

            progress?.Report(new NtpiPackProgress
            {
                TotalFiles = fileCount,
                CompletedFiles = fileCount,
                CurrentFileName = string.Empty,
                Phase = NtpiPackPhase.WritingRegion6
            });

            // Region6Data is a MemoryStream's internal buffer, so Region6Length bounds the write
            // to its actual content.
            outputStream.Write(buildResult.Region6Data, 0, buildResult.Region6Length);

            progress?.Report(new NtpiPackProgress
            {
                TotalFiles = fileCount,
                CompletedFiles = fileCount,
                CurrentFileName = string.Empty,
                Phase = NtpiPackPhase.Completed
            });
        }
        catch
        {
            // If the partial file cannot be deleted it is left in place, and the original failure
            // is still reported.
            try
            {
                if (File.Exists(outputFile))
                {
                    File.Delete(outputFile);
                }
            }
            catch
            {
                // Swallow cleanup errors; surface original exception.
            }
            // A bare throw keeps the original exception and its stack trace.
            throw;
        }
    }

    /// <summary>
    /// Async variant of <see cref="PackFromEntries"/>. The pack runs on the ThreadPool so callers awaiting this
    /// method do not tie up their context while per-file compression runs.
    /// </summary>
    public async Task PackFromEntriesAsync(
        IEnumerable<FileEntry> entries,
        Dictionary<string, byte[]> fileData,
        string outputFile,
        ulong major = 1,
        ulong minor = 3,
        ulong patch = 0,
        IProgress<NtpiPackProgress>? progress = null,
        int maxDegreeOfParallelism = 1,
        Dictionary<RegionType, byte[]>? customRegionPayloads = null,
        CancellationToken cancellationToken = default)
    {
        // Disposal and cancellation are checked before any work is scheduled. Because this is an
        // async method, either failure surfaces through the returned task.
        ThrowIfDisposed();
        cancellationToken.ThrowIfCancellationRequested();
        await Task.Run(
            () => PackFromEntries(entries, fileData, outputFile, major, minor, patch, progress, maxDegreeOfParallelism, customRegionPayloads),
            cancellationToken).ConfigureAwait(false);
    }

    private static string GetRelativePath(string relativeTo, string path)
    {
        // For example, on Windows, inputDir C:\in and file C:\in\sub\a.bin give sub\a.bin, which
        // the callers then turn into sub/a.bin.
        return Path.GetRelativePath(relativeTo, path);
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NtpiWriter));
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <remarks>The provider is caller-owned; NtpiWriter does not dispose the <see cref="ICryptoProvider"/>.</remarks>
    protected virtual void Dispose(bool disposing)
    {
        // Repeated calls return early. Nothing is released; the method only sets the flag that
        // blocks further packing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
    }
}
