using FenraVan.Oppo.Crypto;
using FenraVan.Oppo.Diagnostics;
using FenraVan.Oppo.Helpers;
using FenraVan.Oppo.Models;

namespace FenraVan.Oppo;

/// <summary>
/// Stream-first entry point for reading OPP archives.
/// Provides unified access to parse, enumerate, extract, and verify operations.
/// </summary>
public class OppArchiveReader : IDisposable, IAsyncDisposable
{
    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly IOppCryptoProvider? _cryptoProvider;
    private readonly IOppLogger _logger;
    private readonly OppReader _innerReader;
    private bool _disposed;

    /// <summary>
    /// Opens an OPP archive from a file path.
    /// </summary>
    public OppArchiveReader(string filePath, IOppCryptoProvider? cryptoProvider = null, IOppLogger? logger = null)
    {
        Guard.ThrowIfNullOrWhiteSpace(filePath, nameof(filePath));
        // Opened read-only with FileShare.Read so other readers may open the file too;
        // SequentialScan and an 81920-byte buffer suit front-to-back reading.
        _stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan);
        // The reader created this stream, so it always owns it and disposes it.
        _leaveOpen = false;
        _cryptoProvider = cryptoProvider;
        _logger = logger ?? NullOppLogger.Instance;
        _innerReader = new OppReader(cryptoProvider, _logger);
    }

    /// <summary>
    /// Creates an OPP archive reader from a readable stream.
    /// </summary>
    public OppArchiveReader(Stream stream, bool leaveOpen = false, IOppCryptoProvider? cryptoProvider = null, IOppLogger? logger = null)
    {
        // Ownership of the stream is decided by leaveOpen; the caller must keep a non-owned stream
        // alive while this reader is in use.
        Guard.ThrowIfNull(stream, nameof(stream));
        _stream = stream;
        _leaveOpen = leaveOpen;
        _cryptoProvider = cryptoProvider;
        _logger = logger ?? NullOppLogger.Instance;
        _innerReader = new OppReader(cryptoProvider, _logger);
    }

    /// <summary>
    /// Reads only the OPP metadata header.
    /// </summary>
    public OppMetadata ReadMetadata()
    {
        ThrowIfDisposed();
        // All operations share the one stream, so each call works from wherever the previous call
        // left its position.
        return _innerReader.ReadMetadataFromStream(_stream);
    }

    /// <summary>
    /// Reads only the OPP metadata header asynchronously.
    /// </summary>
    public ValueTask<OppMetadata> ReadMetadataAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _innerReader.ReadMetadataFromStreamAsync(_stream, cancellationToken);
    }

    /// <summary>
    /// Parses the entire OPP archive.
    /// </summary>
    public OppArchive Parse()
    {
        ThrowIfDisposed();
        return _innerReader.ParseFromStream(_stream);
    }

    /// <summary>
    /// Parses the entire OPP archive asynchronously.
    /// </summary>
    public Task<OppArchive> ParseAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _innerReader.ParseFromStreamAsync(_stream, cancellationToken);
    }

    /// <summary>
    /// Enumerates the file entries of the archive.
    /// </summary>
    public IEnumerable<OppEntry> EnumerateEntries()
    {
        ThrowIfDisposed();
        // Returned lazily; the stream must stay open until enumeration ends, since disposing this
        // reader first would leave the sequence reading a closed stream.
        return _innerReader.EnumerateEntriesFromStream(_stream);
    }

    /// <summary>
    /// Streams file entries asynchronously using async enumeration.
    /// </summary>
    public IAsyncEnumerable<OppEntry> EnumerateEntriesAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // The disposal check runs only when this method is called, not when the async sequence is
        // iterated later.
        return _innerReader.EnumerateEntriesFromStreamAsync(_stream, cancellationToken);
    }

    /// <summary>
    /// Extracts all files from the OPP archive to the specified output directory.
    /// </summary>
    public OppExtractResult Extract(string outputDir, OppExtractOptions? options = null, IProgress<OppExtractProgress>? progress = null)
    {
        ThrowIfDisposed();
        return _innerReader.ExtractFromStream(_stream, outputDir, options, progress);
    }

    /// <summary>
    /// Extracts all files from the OPP archive asynchronously.
    /// </summary>
    public Task<OppExtractResult> ExtractAsync(string outputDir, OppExtractOptions? options = null,
        IProgress<OppExtractProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _innerReader.ExtractFromStreamAsync(_stream, outputDir, options, progress, cancellationToken);
    }

    /// <summary>
    /// Verifies the integrity of the files in the OPP archive.
    /// </summary>
    public OppVerifyResult Verify(IProgress<OppVerifyProgress>? progress = null)
    {
        ThrowIfDisposed();
        return _innerReader.VerifyFromStream(_stream, progress);
    }

    /// <summary>
    /// Verifies the integrity of the files in the OPP archive asynchronously.
    /// </summary>
    public ValueTask<OppVerifyResult> VerifyAsync(IProgress<OppVerifyProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        return _innerReader.VerifyFromStreamAsync(_stream, progress, cancellationToken);
    }

    public void Dispose()
    {
        Dispose(true);
        // No finalizer is declared here; suppressing finalization covers derived types that add
        // one.
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        await DisposeAsyncCore().ConfigureAwait(false);
        // Passing false keeps the stream from being disposed a second time after the async path
        // has already handled it, while still marking this instance disposed.
        Dispose(false);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (_disposed) return;
        // Set before releasing the stream so a repeated Dispose call returns early.
        _disposed = true;

        // A non-owned stream is left open; when disposing is false, the stream is left alone as
        // well.
        if (disposing && !_leaveOpen)
        {
            _stream.Dispose();
        }
    }

    protected virtual async ValueTask DisposeAsyncCore()
    {
        // This does not check _disposed, so calling DisposeAsync after Dispose disposes an owned
        // stream a second time.
        if (!_leaveOpen)
        {
            await _stream.DisposeAsync().ConfigureAwait(false);
        }
    }

    private void ThrowIfDisposed()
    {
        // Uses the runtime type name so derived readers report their own name.
        if (_disposed) throw new ObjectDisposedException(GetType().Name);
    }
}
