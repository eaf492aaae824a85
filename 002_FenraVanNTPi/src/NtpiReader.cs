namespace FenraVan.NTPi;

using Crypto;
using Compression;
using Exceptions;
using Models;
using Reader;

/// <summary>
/// High-level NTPI file reader that ties together the homogenized chain-walker,
/// file extractor, and format utilities to provide a complete NTPI parsing experience.
/// <para>
/// This is the recommended entry point for reading NTPI firmware files. It encapsulates
/// the chain-walk, decryption, and decompression pipelines so callers don't need to
/// wire up individual components.
/// </para>
/// <para>
/// Thread-safety: All methods are thread-safe as long as the underlying
/// <see cref="ICryptoProvider"/> and <see cref="ILzma2Compressor"/> are immutable.
/// </para>
/// </summary>
public class NtpiReader : IDisposable
{
    private readonly NtpiRegionWalker _regionWalker;
    private readonly NtpiFileExtractor _fileExtractor;
    /// <summary>
    /// volatile makes a Dispose on one thread visible to ThrowIfDisposed on another. It does not
    /// stop a call that has already passed the check.
    /// </summary>
    private volatile bool _disposed;

    /// <summary>
    /// Buffer size used when opening NTPI file streams.
    /// </summary>
    private const int DefaultBufferSize = 81920;

    /// <summary>
    /// Creates a new NTPI reader with the specified crypto and compression providers.
    /// </summary>
    /// <param name="cryptoProvider">Provider for hashing and decryption.</param>
    /// <param name="compressor">LZMA2 compressor/decompressor for file extraction.</param>
    /// <exception cref="ArgumentNullException">Either parameter is null.</exception>
    public NtpiReader(ICryptoProvider cryptoProvider, ILzma2Compressor compressor)
    {
        if (cryptoProvider is null)
            throw new ArgumentNullException(nameof(cryptoProvider));

        if (compressor is null)
            throw new ArgumentNullException(nameof(compressor));

        _regionWalker = new NtpiRegionWalker(cryptoProvider);
        _fileExtractor = new NtpiFileExtractor(cryptoProvider, compressor);
    }

    /// <summary>
    /// Reads information about the NTPI file without extracting files to disk.
    /// <para>
    /// Walks the region chain and returns version info and file entries.
    /// Uses buffered streaming I/O for memory-efficient processing of large firmware files.
    /// </para>
    /// </summary>
    /// <param name="filePath">Path to the NTPI file.</param>
    /// <returns>File information with version and file entry details.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="filePath"/> is null.</exception>
    /// <exception cref="FileNotFoundException">The specified file does not exist.</exception>
    /// <exception cref="InvalidFormatException">Invalid NTPI file format.</exception>
    /// <exception cref="KeyNotFoundException">Missing required key in version provider.</exception>
    public NtpiFileInfo ReadInfo(string filePath)
    {
        ThrowIfDisposed();

        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("NTPI file not found.", filePath);

        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            DefaultBufferSize, FileOptions.SequentialScan);

        return ReadInfoCore(fileStream);
    }

    /// <summary>
    /// Asynchronously reads information about the NTPI file without extracting files to disk.
    /// <para>
    /// Thread-safe: may be called concurrently from multiple threads as long as the
    /// underlying <see cref="ICryptoProvider"/> and <see cref="ILzma2Compressor"/> are immutable.
    /// </para>
    /// </summary>
    /// <param name="filePath">Path to the NTPI file.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    /// <returns>File information with version and file entry details.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="filePath"/> is null.</exception>
    /// <exception cref="FileNotFoundException">The specified file does not exist.</exception>
    /// <exception cref="InvalidFormatException">Invalid NTPI file format.</exception>
    /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
    public async Task<NtpiFileInfo> ReadInfoAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("NTPI file not found.", filePath);

        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The stream is disposed asynchronously, and after the method returns, whether it finishes
        // or throws.
        await using var _ = stream.ConfigureAwait(false);

        return await ReadInfoCoreAsync(stream, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Extracts all files from the NTPI file to the specified directory.
    /// <para>
    /// Non-FileIndex regions (KeyMap, ConData, XMLData, PkgData, FWEvent, MiscData)
    /// are written directly to disk. FileIndex XML is parsed for entry metadata.
    /// File data from KDATA/Region6 is decrypted, decompressed, and hash-verified.
    /// Uses buffered streaming I/O for memory-efficient processing of large firmware files.
    /// </para>
    /// </summary>
    /// <param name="filePath">Path to the NTPI file.</param>
    /// <param name="outputDir">Directory where extracted files will be written.</param>
    /// <param name="progress">Optional progress reporter for extraction progress.</param>
    /// <param name="maxDegreeOfParallelism">
    /// Maximum number of concurrent decompression operations.
    /// 1 = sequential decompression (default), >1 = parallel decompression.
    /// </param>
    /// <param name="fileFilter">Optional predicate to select which files to extract. If null, all files are extracted.</param>
    /// <exception cref="ArgumentNullException"><paramref name="filePath"/> or <paramref name="outputDir"/> is null.</exception>
    /// <exception cref="FileNotFoundException">The specified file does not exist.</exception>
    /// <exception cref="InvalidFormatException">Invalid NTPI file format.</exception>
    /// <exception cref="KeyNotFoundException">Missing required key or key map entry.</exception>
    public void Unpack(string filePath, string outputDir, IProgress<NtpiExtractionProgress>? progress = null,
        int maxDegreeOfParallelism = 1, Func<string, bool>? fileFilter = null)
    {
        ThrowIfDisposed();

        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        if (outputDir is null)
            throw new ArgumentNullException(nameof(outputDir));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("NTPI file not found.", filePath);

        // The directory is created before the file is opened, so a bad file can still leave an
        // empty output directory behind.
        if (!Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            DefaultBufferSize, FileOptions.SequentialScan);

        UnpackCore(fileStream, outputDir, progress, maxDegreeOfParallelism, fileFilter);
    }

    /// <summary>
    /// Asynchronously extracts all files from the NTPI file to the specified directory.
    /// <para>
    /// Non-FileIndex regions (KeyMap, ConData, XMLData, PkgData, FWEvent, MiscData)
    /// are written directly to disk. FileIndex XML is parsed for entry metadata.
    /// File data from KDATA/Region6 is decrypted, decompressed, and hash-verified.
    /// Uses buffered streaming I/O for memory-efficient processing of large firmware files.
    /// </para>
    /// <para>
    /// Thread-safe: may be called concurrently from multiple threads as long as the
    /// underlying <see cref="ICryptoProvider"/> and <see cref="ILzma2Compressor"/> are immutable.
    /// </para>
    /// </summary>
    /// <param name="filePath">Path to the NTPI file.</param>
    /// <param name="outputDir">Directory where extracted files will be written.</param>
    /// <param name="progress">Optional progress reporter for extraction progress.</param>
    /// <param name="maxDegreeOfParallelism">
    /// Maximum number of concurrent decompression operations.
    /// 1 = sequential decompression (default), >1 = parallel decompression.
    /// </param>
    /// <param name="fileFilter">Optional predicate to select which files to extract. If null, all files are extracted.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    /// <exception cref="ArgumentNullException"><paramref name="filePath"/> or <paramref name="outputDir"/> is null.</exception>
    /// <exception cref="FileNotFoundException">The specified file does not exist.</exception>
    /// <exception cref="InvalidFormatException">Invalid NTPI file format.</exception>
    /// <exception cref="KeyNotFoundException">Missing required key or key map entry.</exception>
    /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
    public async Task UnpackAsync(string filePath, string outputDir, IProgress<NtpiExtractionProgress>? progress = null,
        int maxDegreeOfParallelism = 1, Func<string, bool>? fileFilter = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        if (outputDir is null)
            throw new ArgumentNullException(nameof(outputDir));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("NTPI file not found.", filePath);

        if (!Directory.Exists(outputDir))
            Directory.CreateDirectory(outputDir);

        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var _ = stream.ConfigureAwait(false);

        await UnpackCoreAsync(stream, outputDir, progress, maxDegreeOfParallelism, fileFilter, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Fully parses an NTPI file into memory.
    /// <para>
    /// Returns an <see cref="NtpiParsedFile"/> containing the header, all regions as byte arrays,
    /// file entries, and fully decrypted/decompressed file data.
    /// </para>
    /// </summary>
    /// <param name="filePath">Path to the NTPI file.</param>
    /// <returns>Fully parsed NTPI file.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="filePath"/> is null.</exception>
    /// <exception cref="FileNotFoundException">The specified file does not exist.</exception>
    /// <exception cref="InvalidFormatException">Invalid NTPI file format.</exception>
    /// <exception cref="KeyNotFoundException">Missing required key or key map entry.</exception>
    public NtpiParsedFile Parse(string filePath)
    {
        ThrowIfDisposed();

        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("NTPI file not found.", filePath);

        using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            DefaultBufferSize, FileOptions.SequentialScan);

        // The pooled array can be longer than the file, so fileLength is passed along as the count
        // of valid bytes. The array must not be used after it is returned in finally.
        var (fileData, fileLength) = NtpiStreamHelper.ReadStreamToPool(fileStream);
        try
        {
            return ParseCore(fileData, fileLength);
        }
        finally
        {
            NtpiStreamHelper.ReturnPooledBuffer(fileData);
        }
    }

    /// <summary>
    /// Asynchronously parses an NTPI file fully into memory.
    /// <para>
    /// Returns an <see cref="NtpiParsedFile"/> containing the header, all regions as byte arrays,
    /// file entries, and fully decrypted/decompressed file data.
    /// </para>
    /// <para>
    /// Thread-safe: may be called concurrently from multiple threads as long as the
    /// underlying <see cref="ICryptoProvider"/> and <see cref="ILzma2Compressor"/> are immutable.
    /// </para>
    /// </summary>
    /// <param name="filePath">Path to the NTPI file.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    /// <returns>Fully parsed NTPI file.</returns>
    /// <exception cref="ArgumentNullException"><paramref name="filePath"/> is null.</exception>
    /// <exception cref="FileNotFoundException">The specified file does not exist.</exception>
    /// <exception cref="InvalidFormatException">Invalid NTPI file format.</exception>
    /// <exception cref="KeyNotFoundException">Missing required key or key map entry.</exception>
    /// <exception cref="OperationCanceledException">The operation was canceled.</exception>
    public async Task<NtpiParsedFile> ParseAsync(string filePath, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();

        if (filePath is null)
            throw new ArgumentNullException(nameof(filePath));

        if (!File.Exists(filePath))
            throw new FileNotFoundException("NTPI file not found.", filePath);

        var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read,
            DefaultBufferSize, FileOptions.SequentialScan | FileOptions.Asynchronous);
        await using var _ = stream.ConfigureAwait(false);

        // The pooled array can be longer than the file, so fileLength marks the valid bytes.
        // ParseCore copies out everything it keeps before the buffer is returned.
        var (fileData, fileLength) = await NtpiStreamHelper.ReadStreamToPoolAsync(stream, cancellationToken)
            .ConfigureAwait(false);
        try
        {
            return ParseCore(fileData, fileLength);
        }
        finally
        {
            NtpiStreamHelper.ReturnPooledBuffer(fileData);
        }
    }

    /// <summary>
    /// Releases all resources used by this <see cref="NtpiReader"/>.
    /// </summary>
    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Protected dispose pattern implementation.
    /// </summary>
    /// <param name="disposing">True if disposing managed resources; false if finalizing.</param>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        // No resources are held, so disposing only flips the flag. Calling it again does nothing.
        _disposed = true;
    }

    // ──────────────────────────────────────────────
    //  Sync core methods
    // ──────────────────────────────────────────────

    private NtpiFileInfo ReadInfoCore(byte[] fileData, int fileLength)
    {
        var header = NtpiRegionWalker.ValidateAndReadHeader(fileData);
        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        var result = new NtpiFileInfo
        {
            MajorVersion = header.VersionMajor,
            MinorVersion = header.VersionMinor,
            PatchVersion = header.VersionPatch
        };

        _regionWalker.WalkRegionChain(
            fileData, fileLength, header, keyProvider,
            (type, size, payload, offset) =>
            {
                result.Regions.Add((type, size));

                // Each FileIndex payload adds to the entries. Two FileIndex regions would list
                // their entries together.
                if (type == RegionType.FileIndex && payload is not null)
                {
                    var entries = NtpiRegionWalker.ParseFileEntries(payload);
                    result.FileEntries.AddRange(entries);
                }
            });

        return result;
    }

    /// <summary>
    /// Core sync read-info implementation using stream-based processing.
    /// <para>
    /// Reads the header via stream, validates magic, and walks the region chain.
    /// Region6 is recorded by its size only.
    /// </para>
    /// </summary>
    /// <param name="stream">The NTPI file stream (seekable).</param>
    /// <returns><see cref="NtpiFileInfo"/> with header values and region list.</returns>
    private NtpiFileInfo ReadInfoCore(Stream stream)
    {
        var header = NtpiRegionWalker.ReadHeaderFromStream(stream);

        // The stream path checks the magic itself. The array overloads use ValidateAndReadHeader
        // instead.
        if (!header.IsValid())
            throw new InvalidFormatException($"Invalid NTPI magic: expected 'NTPI', got '{header.GetMagicString()}'.");

        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        var result = new NtpiFileInfo
        {
            MajorVersion = header.VersionMajor,
            MinorVersion = header.VersionMinor,
            PatchVersion = header.VersionPatch
        };

        _regionWalker.WalkRegionChainStreaming(
            stream, header, keyProvider,
            (type, size, payload) =>
            {
                result.Regions.Add((type, size));

                if (type == RegionType.FileIndex && payload is not null)
                {
                    var entries = NtpiRegionWalker.ParseFileEntries(payload);
                    result.FileEntries.AddRange(entries);
                }
            },
            (offset, size) =>
            {
                // On the streaming path Region6 has no payload, so only its size is listed.
                result.Regions.Add((RegionType.Region6, size));
            });

        return result;
    }

    /// <summary>
    /// Core sync unpack implementation over an NTPI file held fully in memory.
    /// <para>
    /// Writes every region except Region6 to disk, then extracts the files stored in Region6.
    /// </para>
    /// </summary>
    /// <param name="fileData">The NTPI file contents.</param>
    /// <param name="fileLength">Number of valid bytes in <paramref name="fileData"/>.</param>
    /// <param name="outputDir">Directory where extracted files will be written.</param>
    /// <param name="progress">Optional progress reporter for extraction progress.</param>
    /// <param name="maxDegreeOfParallelism">Maximum concurrent decryption+decompression workers.
    /// 1 = sequential (default), >1 = parallel.</param>
    /// <param name="fileFilter">Optional predicate to select which files to extract. If null, all files are extracted.</param>
    private void UnpackCore(byte[] fileData, int fileLength, string outputDir, IProgress<NtpiExtractionProgress>? progress,
        int maxDegreeOfParallelism, Func<string, bool>? fileFilter)
    {
        var header = NtpiRegionWalker.ValidateAndReadHeader(fileData);
        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        long region6Offset = -1;
        long region6Size = 0;
        byte[]? keyMapData = null;

        _regionWalker.WalkRegionChain(
            fileData, fileLength, header, keyProvider,
            (type, size, payload, offset) =>
            {
                // Region6 is not written as a region file. Only its position is kept, for
                // extraction after the walk.
                if (type == RegionType.Region6)
                {
                    region6Offset = offset;
                    region6Size = size;
                    return;
                }

                if (payload is not null)
                {
                    var fileName = type.GetDefaultFileName();
                    var filePath = Path.Combine(outputDir, fileName);
                    // Every region with a payload, FileIndex included, is written under its
                    // default name. An existing file of that name is overwritten.
                    File.WriteAllBytes(filePath, payload);

                    // This keeps the in-memory KeyMap, so it does not have to be read back from
                    // disk.
                    if (type == RegionType.KeyMap)
                        keyMapData = payload;
                }
            });

        ExtractFilesFromRegion6(fileData, region6Offset, region6Size, keyMapData, outputDir, progress,
            maxDegreeOfParallelism, fileFilter);
    }

    /// <summary>
    /// Core sync parse implementation over an NTPI file held fully in memory.
    /// <para>
    /// Walks the region chain, collects all region payloads, parses the FileIndex XML
    /// into file entries, then decrypts, decompresses and hash-verifies every file
    /// stored in Region6.
    /// </para>
    /// </summary>
    /// <param name="fileData">The NTPI file contents.</param>
    /// <param name="fileLength">Number of valid bytes in <paramref name="fileData"/>.</param>
    /// <returns>Fully parsed NTPI file structure with header, regions, file entries, and extracted file data.</returns>
    /// <exception cref="InvalidFormatException">The NTPI magic is invalid, required regions are missing,
    /// or the decompressed size does not match the file index.</exception>
    /// <exception cref="KeyNotFoundException">The KeyMap is missing an entry for a file's encryption key.</exception>
    private NtpiParsedFile ParseCore(byte[] fileData, int fileLength)
    {
        var header = NtpiRegionWalker.ValidateAndReadHeader(fileData);
        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        var result = new NtpiParsedFile { Header = header };

        byte[]? region6Data = null;
        byte[]? keyMapData = null;
        List<FileEntry>? fileEntries = null;

        _regionWalker.WalkRegionChain(
            fileData, fileLength, header, keyProvider,
            (type, _, payload, offset) =>
            {
                if (type == RegionType.Region6)
                {
                    // Region6 is taken to run to the end of the valid data, not just its reported
                    // size. For example, fileLength 1000 and offset 600 copy 400 bytes. Extraction
                    // then addresses it from index 0.
                    var dataLength = fileLength - offset;
                    region6Data = new byte[dataLength];
                    Buffer.BlockCopy(fileData, offset, region6Data, 0, dataLength);
                    result.Regions[type] = region6Data;
                    return;
                }

                if (payload is not null)
                {
                    result.Regions[type] = payload;
                }

                // Parse FileIndex into FileEntry list
                if (type == RegionType.FileIndex && payload is not null)
                {
                    fileEntries = NtpiRegionWalker.ParseFileEntries(payload);
                }

                // Capture KeyMap data
                if (type == RegionType.KeyMap && payload is not null)
                {
                    keyMapData = payload;
                }
            });

        // Populate file entries from FileIndex
        if (fileEntries is not null)
            result.FileEntries.AddRange(fileEntries);

        // Extract file data from KDATA/Region6 sequentially
        if (region6Data is not null && keyMapData is not null && fileEntries is not null)
        {
            var keyMapProvider = new KeyMapKeyProvider(keyMapData);

            // The work runs sequentially with no filter. A duplicate entry name overwrites the
            // earlier data in ExtractedFiles.
            foreach (var entry in fileEntries)
            {
                // Region6 was copied to its own array starting at 0, so the offset here is 0.
                var decrypted = _fileExtractor.ExtractFileFromRegion6(
                    region6Data, 0, keyMapProvider, entry);

                if (decrypted.Length != entry.OriginalLength)
                {
                    throw new InvalidFormatException(
                        $"Size mismatch for '{entry.Name}': expected {entry.OriginalLength} bytes, got {decrypted.Length} bytes.");
                }
                NtpiFileExtractor.VerifyFileHash(entry, decrypted);
                result.ExtractedFiles[entry.Name] = decrypted;
            }
        }

        return result;
    }

    /// <summary>
    /// Shared helper that extracts all files from a Region6/KDATA byte array to a directory.
    /// Used by <see cref="UnpackCore(byte[], int, string, IProgress{NtpiExtractionProgress}, int, Func{string, bool})"/>.
    /// </summary>
    private void ExtractFilesFromRegion6(byte[] fileData, long region6Offset, long region6Size,
        byte[]? keyMapData, string outputDir, IProgress<NtpiExtractionProgress>? progress,
        int maxDegreeOfParallelism, Func<string, bool>? fileFilter)
    {
        // -1 means no Region6 was seen, so only the region files are written and no progress is
        // reported.
        if (region6Offset < 0)
            return;

        // FileIndex is read back from what UnpackCore wrote to outputDir during the walk, so that
        // write must happen before this call.
        var fileIndexPath = Path.Combine(outputDir, RegionTypeExtensions.GetDefaultFileName(RegionType.FileIndex));
        if (!File.Exists(fileIndexPath))
            return;

        List<FileEntry> fileEntries;
        try
        {
            var fileIndexXml = File.ReadAllBytes(fileIndexPath);
            fileEntries = NtpiRegionWalker.ParseFileEntries(fileIndexXml);
        }
        catch (System.Xml.XmlException xmlEx)
        {
            throw new InvalidFormatException("Failed to parse FileIndex XML.", xmlEx);
        }

        // An empty index, or a filter that matches nothing, ends the method without any progress
        // report.
        if (fileEntries.Count == 0)
            return;

        // Apply file filter if specified
        if (fileFilter is not null)
        {
            // The filter is applied before the counts are taken, so TotalFiles counts only the
            // selected entries.
            fileEntries = fileEntries.Where(e => fileFilter(e.Name)).ToList();
            if (fileEntries.Count == 0)
                return;
        }

        if (keyMapData is null)
        {
            // When the walk gave no KeyMap payload, a KeyMap file already in outputDir is used
            // instead. Without either, unpacking stops quietly after writing the regions.
            var keyMapPath = Path.Combine(outputDir, RegionTypeExtensions.GetDefaultFileName(RegionType.KeyMap));
            if (File.Exists(keyMapPath))
            {
                keyMapData = File.ReadAllBytes(keyMapPath);
            }
        }

        if (keyMapData is null)
            return;

        var keyMapProvider = new KeyMapKeyProvider(keyMapData);

        // Extracted files go into their own subfolder, which keeps them apart from the region
        // files written to outputDir.
        var filesDir = Path.Combine(outputDir, "extracted_files");
        Directory.CreateDirectory(filesDir);

        var totalFiles = fileEntries.Count;
        // The whole file is in memory here, so Region6 is found by its file offset inside fileData
        // rather than being copied out. The cast to int is exact, because fileData is a single
        // array.
        var completedFiles = ExtractFilesToDirectory(
            fileData, (int)region6Offset, keyMapProvider, fileEntries,
            filesDir, progress, maxDegreeOfParallelism, totalFiles);

        progress?.Report(new NtpiExtractionProgress
        {
            TotalFiles = totalFiles,
            CompletedFiles = completedFiles,
            CurrentFileName = string.Empty
        });
    }

    /// <summary>
    /// Core sync unpack implementation using <see cref="Stream"/>.
    /// <para>
    /// Walks the region chain from the <see cref="Stream"/> and writes non-Region6 regions
    /// to disk, then reads the whole Region6 data into a pooled buffer only when needed
    /// for file extraction.
    /// </para>
    /// </summary>
    /// <param name="stream">The NTPI file stream (seekable).</param>
    /// <param name="outputDir">Directory where extracted files will be written.</param>
    /// <param name="progress">Optional progress reporter for extraction progress.</param>
    /// <param name="maxDegreeOfParallelism">Maximum concurrent decryption+decompression workers.
    /// 1 = sequential (default), >1 = parallel.</param>
    /// <param name="fileFilter">Optional predicate to select which files to extract. If null, all files are extracted.</param>
    /// <exception cref="InvalidFormatException">The NTPI magic is invalid, the FileIndex XML is malformed,
    /// or the decompressed size does not match the file index.</exception>
    /// <exception cref="KeyNotFoundException">The KeyMap is missing an entry for a file's encryption key.</exception>
    private void UnpackCore(Stream stream, string outputDir, IProgress<NtpiExtractionProgress>? progress,
        int maxDegreeOfParallelism, Func<string, bool>? fileFilter)
    {
        var header = NtpiRegionWalker.ReadHeaderFromStream(stream);

        if (!header.IsValid())
            throw new InvalidFormatException($"Invalid NTPI magic: expected 'NTPI', got '{header.GetMagicString()}'.");

        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        // Track Region6 physical offset and size for later extraction
        long region6Offset = -1;
        // Zero stays unused unless Region6 is found, because region6Offset of -1 returns first.
        long region6Size = 0;
        byte[]? keyMapData = null;

        _regionWalker.WalkRegionChainStreaming(
            stream, header, keyProvider,
            (type, size, payload) =>
            {
                if (payload is not null)
                {
                    var fileName = type.GetDefaultFileName();
                    var filePath = Path.Combine(outputDir, fileName);
                    // Every region with a payload, FileIndex included, is written to disk. Later
                    // steps read FileIndex back from there.
                    File.WriteAllBytes(filePath, payload);

                    if (type == RegionType.KeyMap)
                        keyMapData = payload;
                }
            },
            (offset, size) =>
            {
                region6Offset = offset;
                region6Size = size;
            });

        if (region6Offset < 0)
            return;

        // FileIndex is read back from the copy the walk just wrote to disk, so it must be written
        // before this point. If the walk never produced a FileIndex, nothing is extracted, but a
        // file of that name left in outputDir by an earlier run would still be picked up.
        var fileIndexPath = Path.Combine(outputDir, RegionTypeExtensions.GetDefaultFileName(RegionType.FileIndex));
        if (!File.Exists(fileIndexPath))
            return;

        List<FileEntry> fileEntries;
        try
        {
            var fileIndexXml = File.ReadAllBytes(fileIndexPath);
            fileEntries = NtpiRegionWalker.ParseFileEntries(fileIndexXml);
        }
        catch (System.Xml.XmlException xmlEx)
        {
            throw new InvalidFormatException("Failed to parse FileIndex XML.", xmlEx);
        }

        if (fileEntries.Count == 0)
            return;

        // Apply file filter if specified
        if (fileFilter is not null)
        {
            fileEntries = fileEntries.Where(e => fileFilter(e.Name)).ToList();
            if (fileEntries.Count == 0)
                return;
        }

        // This falls back to a KeyMap file already in outputDir. If none exists, the method
        // returns with only the regions written.
        if (keyMapData is null)
        {
            var keyMapPath = Path.Combine(outputDir, RegionTypeExtensions.GetDefaultFileName(RegionType.KeyMap));
            if (File.Exists(keyMapPath))
            {
                keyMapData = File.ReadAllBytes(keyMapPath);
            }
        }

        if (keyMapData is null)
            return;

        var keyMapProvider = new KeyMapKeyProvider(keyMapData);

        var filesDir = Path.Combine(outputDir, "extracted_files");
        Directory.CreateDirectory(filesDir);

        var totalFiles = fileEntries.Count;

        // Read Region6 data into memory using ArrayPool (only needed temporarily for sync streaming extraction)
        stream.Position = region6Offset;
        // The cast to int limits Region6 to int.MaxValue bytes. ArrayPool may hand back a larger
        // array, so every read below uses region6Length, never region6Data.Length.
        var region6Length = (int)region6Size;
        var region6Data = System.Buffers.ArrayPool<byte>.Shared.Rent(region6Length);
        int completedFiles;
        try
        {
            // The stream sits at region6Offset, so the buffer holds Region6 from index 0. That is
            // why extraction passes 0 as the region offset here, and not the file offset.
            NtpiStreamHelper.ReadExact(stream, region6Data, 0, region6Length);

            completedFiles = ExtractFilesToDirectory(
                region6Data, 0, keyMapProvider, fileEntries,
                filesDir, progress, maxDegreeOfParallelism, totalFiles);
        }
        finally
        {
            // The buffer goes back to the shared pool even when extraction throws. Nothing read
            // from it may be kept past this point.
            System.Buffers.ArrayPool<byte>.Shared.Return(region6Data);
        }

        progress?.Report(new NtpiExtractionProgress
        {
            TotalFiles = totalFiles,
            CompletedFiles = completedFiles,
            CurrentFileName = string.Empty
        });
    }

    /// <summary>
    /// Shared sync helper that extracts files from Region6 data to a directory, supporting parallel decompression.
    /// </summary>
    private int ExtractFilesToDirectory(byte[] region6Data, int region6Offset, KeyMapKeyProvider keyMapProvider,
        List<FileEntry> fileEntries, string filesDir, IProgress<NtpiExtractionProgress>? progress,
        int maxDegreeOfParallelism, int totalFiles)
    {
        var completedFiles = 0;

        // Choose extraction strategy based on parallelism setting
        if (maxDegreeOfParallelism > 1 && totalFiles > 1)
        {
            // Parallel extraction using Parallel.For for decryption+decompression
            var parallelOptions = new ParallelOptions
            {
                MaxDegreeOfParallelism = maxDegreeOfParallelism
            };

            // Exceptions thrown inside the loop body, such as a size mismatch, a hash failure or
            // an out-of-directory entry, reach the caller wrapped in an AggregateException. The
            // sequential path throws them directly. Files finished before the failure stay on
            // disk.
            Parallel.For(0, fileEntries.Count, parallelOptions, i =>
            {
                var entry = fileEntries[i];
                var data = _fileExtractor.ExtractFileFromRegion6(
                    region6Data, region6Offset, keyMapProvider, entry);

                // The length is checked before the hash, so a truncated or overlong result fails
                // with a size message rather than a hash message.
                if (data.Length != entry.OriginalLength)
                {
                    throw new InvalidFormatException(
                        $"Size mismatch for '{entry.Name}': expected {entry.OriginalLength} bytes, got {data.Length} bytes.");
                }

                NtpiFileExtractor.VerifyFileHash(entry, data);

                // Write decrypted file directly to disk
                var outputFilePath = GetEntryOutputPath(filesDir, entry.Name);
                var outputFileDir = Path.GetDirectoryName(outputFilePath);
                // Entry names may hold subfolders, so each parent directory is created before
                // writing. Two workers creating the same folder is fine, because CreateDirectory
                // does nothing when the folder already exists.
                if (!string.IsNullOrEmpty(outputFileDir) && !Directory.Exists(outputFileDir))
                    Directory.CreateDirectory(outputFileDir);
                File.WriteAllBytes(outputFilePath, data);

                // Interlocked keeps the count right across workers. Reports can arrive out of
                // order, so a later report may carry a lower CompletedFiles than an earlier one.
                var completed = Interlocked.Increment(ref completedFiles);
                progress?.Report(new NtpiExtractionProgress
                {
                    TotalFiles = totalFiles,
                    CompletedFiles = completed,
                    CurrentFileName = entry.Name
                });
            });
        }
        else
        {
            // Sequential extraction
            foreach (var entry in fileEntries)
            {
                var data = _fileExtractor.ExtractFileFromRegion6(
                    region6Data, region6Offset, keyMapProvider, entry);

                if (data.Length != entry.OriginalLength)
                {
                    throw new InvalidFormatException(
                        $"Size mismatch for '{entry.Name}': expected {entry.OriginalLength} bytes, got {data.Length} bytes.");
                }

                NtpiFileExtractor.VerifyFileHash(entry, data);

                // Write decrypted file directly to disk
                var outputFilePath = GetEntryOutputPath(filesDir, entry.Name);
                var outputFileDir = Path.GetDirectoryName(outputFilePath);
                if (!string.IsNullOrEmpty(outputFileDir) && !Directory.Exists(outputFileDir))
                    Directory.CreateDirectory(outputFileDir);
                File.WriteAllBytes(outputFilePath, data);

                completedFiles++;

                progress?.Report(new NtpiExtractionProgress
                {
                    TotalFiles = totalFiles,
                    CompletedFiles = completedFiles,
                    CurrentFileName = entry.Name
                });
            }
        }

        return completedFiles;
    }

    // ──────────────────────────────────────────────
    //  Async core methods
    // ──────────────────────────────────────────────

    /// <summary>
    /// Core async read-info implementation using stream-based processing.
    /// <para>
    /// Reads the header via stream, validates magic, and walks the region chain
    /// using buffered reads. Region6 is recorded by its size only.
    /// </para>
    /// </summary>
    /// <param name="stream">The NTPI file stream (seekable).</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    /// <returns><see cref="NtpiFileInfo"/> with header values and region list.</returns>
    private async Task<NtpiFileInfo> ReadInfoCoreAsync(Stream stream, CancellationToken cancellationToken)
    {
        var header = await NtpiRegionWalker.ReadHeaderFromStreamAsync(stream, cancellationToken)
            .ConfigureAwait(false);

        if (!header.IsValid())
            throw new InvalidFormatException($"Invalid NTPI magic: expected 'NTPI', got '{header.GetMagicString()}'.");

        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        var result = new NtpiFileInfo
        {
            MajorVersion = header.VersionMajor,
            MinorVersion = header.VersionMinor,
            PatchVersion = header.VersionPatch
        };

        await _regionWalker.WalkRegionChainStreamingAsync(
            stream, header, keyProvider,
            (type, size, payload) =>
            {
                result.Regions.Add((type, size));

                if (type == RegionType.FileIndex && payload is not null)
                {
                    var entries = NtpiRegionWalker.ParseFileEntries(payload);
                    result.FileEntries.AddRange(entries);
                }
            },
            onRegion6Offset: (offset, size) =>
            {
                result.Regions.Add((RegionType.Region6, size));
            },
            cancellationToken).ConfigureAwait(false);

        return result;
    }

    /// <summary>
    /// Core async unpack implementation using <see cref="Stream"/> for extraction.
    /// <para>
    /// Walks the region chain with streaming I/O to write every region with a payload,
    /// FileIndex included, directly to disk. Reads FileIndex back to parse file metadata,
    /// then reads Region6 data for extraction.
    /// </para>
    /// </summary>
    /// <param name="stream">The NTPI file stream (seekable).</param>
    /// <param name="outputDir">Output directory for extracted files.</param>
    /// <param name="progress">Optional progress reporter for extraction progress.</param>
    /// <param name="maxDegreeOfParallelism">Maximum concurrent decryption+decompression workers.
    /// 1 = sequential (default), >1 = parallel.</param>
    /// <param name="fileFilter">Optional predicate to select which files to extract. If null, all files are extracted.</param>
    /// <param name="cancellationToken">Token to monitor for cancellation requests.</param>
    private async Task UnpackCoreAsync(Stream stream, string outputDir, IProgress<NtpiExtractionProgress>? progress,
        int maxDegreeOfParallelism, Func<string, bool>? fileFilter, CancellationToken cancellationToken)
    {
        var header = await NtpiRegionWalker.ReadHeaderFromStreamAsync(stream, cancellationToken)
            .ConfigureAwait(false);

        if (!header.IsValid())
            throw new InvalidFormatException($"Invalid NTPI magic: expected 'NTPI', got '{header.GetMagicString()}'.");

        var keyProvider = new VersionKeyProvider(
            header.VersionMajor, header.VersionMinor, header.VersionPatch);

        long region6Offset = -1;
        long region6Size = 0;
        byte[]? keyMapData = null;

        // Walk region chain with streaming I/O — writes every region with a payload to disk directly
        await _regionWalker.WalkRegionChainStreamingAsync(
            stream, header, keyProvider,
            (type, size, payload) =>
            {
                if (payload is not null)
                {
                    var fileName = type.GetDefaultFileName();
                    var filePath = Path.Combine(outputDir, fileName);
                    // FileIndex is written too; the step below reads it back from disk.
                    File.WriteAllBytes(filePath, payload);

                    if (type == RegionType.KeyMap)
                        keyMapData = payload;
                }
            },
            onRegion6Offset: (offset, size) =>
            {
                region6Offset = offset;
                region6Size = size;
            },
            cancellationToken).ConfigureAwait(false);

        // Extract files from Region6 if found
        if (region6Offset < 0)
            return;

        // Read the FileIndex file (already written to disk) to get file entries
        var fileIndexPath = Path.Combine(outputDir, RegionTypeExtensions.GetDefaultFileName(RegionType.FileIndex));
        if (!File.Exists(fileIndexPath))
            return;

        List<FileEntry> fileEntries;
        try
        {
            var fileIndexXml = File.ReadAllBytes(fileIndexPath);
            fileEntries = NtpiRegionWalker.ParseFileEntries(fileIndexXml);
        }
        catch (System.Xml.XmlException xmlEx)
        {
            throw new InvalidFormatException("Failed to parse FileIndex XML.", xmlEx);
        }

        if (fileEntries.Count == 0)
            return;

        // Apply file filter if specified
        if (fileFilter is not null)
        {
            fileEntries = fileEntries.Where(e => fileFilter(e.Name)).ToList();
            if (fileEntries.Count == 0)
                return;
        }

        // This falls back to a KeyMap file already in outputDir. If none exists, nothing is
        // extracted and no progress is reported.
        if (keyMapData is null)
        {
            var keyMapPath = Path.Combine(outputDir, RegionTypeExtensions.GetDefaultFileName(RegionType.KeyMap));
            if (File.Exists(keyMapPath))
            {
                keyMapData = File.ReadAllBytes(keyMapPath);
            }
        }

        if (keyMapData is null)
            return;

        var keyMapProvider = new KeyMapKeyProvider(keyMapData);

        var filesDir = Path.Combine(outputDir, "extracted_files");
        Directory.CreateDirectory(filesDir);

        var totalFiles = fileEntries.Count;
        // This is shared by the parallel workers below and is only changed through Interlocked
        // there.
        var completedFiles = 0;

        // Read Region6 data into memory using ArrayPool
        stream.Position = region6Offset;
        // The cast to int limits Region6 to int.MaxValue bytes. The rented buffer may be longer
        // than asked for, so only the first region6Length bytes hold file data.
        var region6Length = (int)region6Size;
        var region6Buf = System.Buffers.ArrayPool<byte>.Shared.Rent(region6Length);
        try
        {
            // The stream sits at region6Offset, so the buffer holds Region6 from index 0.
            // Extraction below therefore passes 0 as the region offset.
            await NtpiStreamHelper.ReadExactAsync(stream, region6Buf, 0, region6Length, cancellationToken)
                .ConfigureAwait(false);

            // The parallel path needs at least two files and a parallelism above 1. Values of 0 or
            // less run sequentially.
            if (maxDegreeOfParallelism > 1 && totalFiles > 1)
            {
                // Parallel extraction using Parallel.For for decryption+decompression
                var parallelOptions = new ParallelOptions
                {
                    MaxDegreeOfParallelism = maxDegreeOfParallelism,
                    CancellationToken = cancellationToken
                };

                // The token is passed in ParallelOptions, so cancellation ends the loop with
                // OperationCanceledException once running iterations finish. Failures from the
                // body arrive wrapped in an AggregateException.
                Parallel.For(0, fileEntries.Count, parallelOptions, i =>
                {
                    var entry = fileEntries[i];
                    var data = _fileExtractor.ExtractFileFromRegion6(
                        region6Buf, 0, keyMapProvider, entry);

                    if (data.Length != entry.OriginalLength)
                    {
                        throw new InvalidFormatException(
                            $"Size mismatch for '{entry.Name}': expected {entry.OriginalLength} bytes, got {data.Length} bytes.");
                    }

                    NtpiFileExtractor.VerifyFileHash(entry, data);

                    // Write decrypted file directly to disk
                    var outputFilePath = GetEntryOutputPath(filesDir, entry.Name);
                    var outputFileDir = Path.GetDirectoryName(outputFilePath);
                    if (!string.IsNullOrEmpty(outputFileDir) && !Directory.Exists(outputFileDir))
                        Directory.CreateDirectory(outputFileDir);
                    File.WriteAllBytes(outputFilePath, data);

                    // Interlocked keeps the count right across workers. Reports can arrive out of
                    // order between threads.
                    var completed = Interlocked.Increment(ref completedFiles);
                    progress?.Report(new NtpiExtractionProgress
                    {
                        TotalFiles = totalFiles,
                        CompletedFiles = completed,
                        CurrentFileName = entry.Name
                    });
                });
            }
            else
            {
                // Sequential extraction
                foreach (var entry in fileEntries)
                {
                    // Cancellation is checked only between files. A file that is already being
                    // decrypted runs to the end.
                    cancellationToken.ThrowIfCancellationRequested();

                    var data = _fileExtractor.ExtractFileFromRegion6(
                        region6Buf, 0, keyMapProvider, entry);

                    if (data.Length != entry.OriginalLength)
                    {
                        throw new InvalidFormatException(
                            $"Size mismatch for '{entry.Name}': expected {entry.OriginalLength} bytes, got {data.Length} bytes.");
                    }

                    NtpiFileExtractor.VerifyFileHash(entry, data);

                    // Write decrypted file directly to disk
                    var outputFilePath = GetEntryOutputPath(filesDir, entry.Name);
                    var outputFileDir = Path.GetDirectoryName(outputFilePath);
                    if (!string.IsNullOrEmpty(outputFileDir) && !Directory.Exists(outputFileDir))
                        Directory.CreateDirectory(outputFileDir);
                    File.WriteAllBytes(outputFilePath, data);

                    completedFiles++;

                    progress?.Report(new NtpiExtractionProgress
                    {
                        TotalFiles = totalFiles,
                        CompletedFiles = completedFiles,
                        CurrentFileName = entry.Name
                    });
                }
            }
        }
        finally
        {
            // The buffer goes back to the shared pool even when extraction throws. No extracted
            // array may still point into it after this, because the pool can hand it to another
            // caller.
            System.Buffers.ArrayPool<byte>.Shared.Return(region6Buf);
        }

        // Report final progress
        progress?.Report(new NtpiExtractionProgress
        {
            TotalFiles = totalFiles,
            CompletedFiles = completedFiles,
            CurrentFileName = string.Empty
        });
    }

    // ──────────────────────────────────────────────
    //  Private helpers
    // ──────────────────────────────────────────────

    /// <summary>
    /// Resolves the output path for a file entry and ensures it lies within <paramref name="filesDir"/>.
    /// </summary>
    private static string GetEntryOutputPath(string filesDir, string entryName)
    {
        var baseDir = Path.GetFullPath(filesDir);
        // Path.Combine returns entryName unchanged when it is rooted. The prefix check below then
        // rejects it.
        var fullPath = Path.GetFullPath(Path.Combine(baseDir, entryName));
        // A trailing separator is added so a sibling folder such as "extracted_files2" cannot pass
        // the prefix test for "extracted_files".
        var basePrefix = Path.EndsInDirectorySeparator(baseDir) ? baseDir : baseDir + Path.DirectorySeparatorChar;

        // The name is resolved first and then checked, so ".." segments or rooted names are caught
        // after normalisation. The comparison is ordinal, so it is case-sensitive even on file
        // systems that ignore case.
        if (!fullPath.StartsWith(basePrefix, StringComparison.Ordinal))
            throw new InvalidFormatException($"File entry '{entryName}' resolves outside the output directory.");

        return fullPath;
    }

    /// <summary>
    /// Throws <see cref="ObjectDisposedException"/> if this instance has been disposed.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(NtpiReader));
        }
    }
}
