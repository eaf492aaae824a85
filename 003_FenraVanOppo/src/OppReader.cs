using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using FenraVan.Oppo.Crypto;
using FenraVan.Oppo.Diagnostics;
using FenraVan.Oppo.Models;
using FenraVan.Oppo.Parsers;

namespace FenraVan.Oppo;

/// <summary>
/// Does the work behind <see cref="OppArchiveReader"/>: detects the format of the stream and hands
/// it to the parser registered for that format.
/// </summary>
internal sealed class OppReader
{
    private readonly IOppCryptoProvider? _cryptoProvider;
    private readonly IOppLogger _logger;

    public OppReader(IOppCryptoProvider? cryptoProvider, IOppLogger logger)
    {
        _cryptoProvider = cryptoProvider;
        _logger = logger;
    }

    public OppMetadata ReadMetadataFromStream(Stream stream) => Open(stream).Metadata;

    /// <summary>
    /// The synchronous work runs on the thread pool. The token only stops it from starting, because
    /// parsing itself never checks it.
    /// </summary>
    public ValueTask<OppMetadata> ReadMetadataFromStreamAsync(Stream stream, CancellationToken cancellationToken) =>
        new(Task.Run(() => ReadMetadataFromStream(stream), cancellationToken));

    public OppArchive ParseFromStream(Stream stream) => Parse(stream).Archive;

    public Task<OppArchive> ParseFromStreamAsync(Stream stream, CancellationToken cancellationToken) =>
        Task.Run(() => ParseFromStream(stream), cancellationToken);

    /// <summary>
    /// Because this is an iterator, nothing is parsed until the first MoveNext. The whole archive
    /// is then parsed before the first entry is yielded.
    /// </summary>
    public IEnumerable<OppEntry> EnumerateEntriesFromStream(Stream stream)
    {
        foreach (var entry in ParseFromStream(stream).Entries)
            yield return entry;
    }

    public async IAsyncEnumerable<OppEntry> EnumerateEntriesFromStreamAsync(Stream stream,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var archive = await ParseFromStreamAsync(stream, cancellationToken).ConfigureAwait(false);
        foreach (var entry in archive.Entries)
        {
            // Cancellation is also checked between entries, not only before the parse.
            cancellationToken.ThrowIfCancellationRequested();
            yield return entry;
        }
    }

    public OppExtractResult ExtractFromStream(Stream stream, string outputDir, OppExtractOptions? options,
        IProgress<OppExtractProgress>? progress) => Extract(stream, outputDir, options, progress, CancellationToken.None);

    public Task<OppExtractResult> ExtractFromStreamAsync(Stream stream, string outputDir, OppExtractOptions? options,
        IProgress<OppExtractProgress>? progress, CancellationToken cancellationToken) =>
        Task.Run(() => Extract(stream, outputDir, options, progress, cancellationToken), cancellationToken);

    public OppVerifyResult VerifyFromStream(Stream stream, IProgress<OppVerifyProgress>? progress) =>
        Verify(stream, progress, CancellationToken.None);

    public ValueTask<OppVerifyResult> VerifyFromStreamAsync(Stream stream, IProgress<OppVerifyProgress>? progress,
        CancellationToken cancellationToken) =>
        new(Task.Run(() => Verify(stream, progress, cancellationToken), cancellationToken));

    private (IOppFormatParser Parser, OppMetadata Metadata) Open(Stream stream)
    {
        // Detection reads the stream but leaves Position where it was.
        var format = FormatDetector.DetectFormatFromStream(stream);
        if (format == OppFormat.Unknown)
            throw new InvalidOppFormatException("The stream is not a known OPP package format.");
        _logger.Information($"Detected format {format}");
        var parser = ParserRegistry.GetParser(format);
        // The stream must report a Length. A format with no registered parser makes GetParser
        // throw here, after detection has succeeded.
        return (parser, parser.ParseMetadata(stream, stream.Length, _cryptoProvider!));
    }

    /// <summary>The archive, with the parser that read it, for the steps that extract its entries.</summary>
    private (IOppFormatParser Parser, OppArchive Archive) Parse(Stream stream)
    {
        var (parser, metadata) = Open(stream);
        var entries = parser.ParseEntries(stream, stream.Length, metadata, _cryptoProvider!);
        _logger.Information($"{entries.Count} entries");
        foreach (var entry in entries)
            _logger.Debug($"Entry {entry.Name}: {entry.Size} bytes");
        return (parser, new OppArchive { Metadata = metadata, Entries = entries });
    }

    private OppExtractResult Extract(Stream stream, string outputDir, OppExtractOptions? options,
        IProgress<OppExtractProgress>? progress, CancellationToken cancellationToken)
    {
        var (parser, archive) = Parse(stream);
        // A key id given in the options wins over the one found in the metadata.
        string keyId = options?.KeyId ?? archive.Metadata.KeyId!;
        // The folder is made absolute, so the result always reports a full path.
        string fullOutputDir = Path.GetFullPath(outputDir);
        Directory.CreateDirectory(fullOutputDir);

        int completed = 0;
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string path = Path.Combine(fullOutputDir, entry.Name);
            // The check comes before FileMode.Create, which would truncate an existing file.
            // Without Overwrite the existing file is left untouched.
            if (File.Exists(path) && options?.Overwrite != true)
                throw new IOException($"'{path}' already exists; set OppExtractOptions.Overwrite to replace it.");
            // Entry names may contain folders, as in "images/super.img", so the parent folder is
            // created per entry.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            _logger.Debug($"Extracting {entry.Name}");
            // The file is closed before the progress report, so a reported entry is complete on
            // disk.
            using (var output = new FileStream(path, FileMode.Create, FileAccess.Write))
                parser.ExtractEntry(stream, output, entry, archive.Metadata, keyId, _cryptoProvider!);
            completed++;
            progress?.Report(new OppExtractProgress(archive.Entries.Count, completed, entry.Name));
        }

        _logger.Information($"Extracted {completed} entries into {fullOutputDir}");
        return new OppExtractResult { OutputDirectory = fullOutputDir, ExtractedFileCount = completed, KeyId = keyId };
    }

    private OppVerifyResult Verify(Stream stream, IProgress<OppVerifyProgress>? progress, CancellationToken cancellationToken)
    {
        var (parser, archive) = Parse(stream);
        var results = new List<OppVerifyEntry>();
        // A failing entry doesn't end the loop, because VerifyEntry turns every exception into an
        // invalid result.
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(VerifyEntry(parser, stream, entry, archive.Metadata));
            progress?.Report(new OppVerifyProgress(archive.Entries.Count, results.Count, entry.Name));
        }

        return new OppVerifyResult { IsValid = results.TrueForAll(r => r.IsValid), Entries = results };
    }

    private OppVerifyEntry VerifyEntry(IOppFormatParser parser, Stream stream, OppEntry entry, OppMetadata metadata)
    {
        try
        {
            // SHA-256 takes precedence over MD5, even when MD5 would match. Size is checked only
            // when neither hash is present.
            string? expected = entry.Sha256 ?? entry.Md5;
            using var sink = new HashingStream(entry.Sha256 != null ? HashAlgorithmName.SHA256 : HashAlgorithmName.MD5);
            parser.ExtractEntry(stream, sink, entry, metadata, metadata.KeyId, _cryptoProvider!);
            // The hash is read before the using scope disposes the sink. The comparison ignores
            // case, so uppercase expected hashes also match.
            string actual = Convert.ToHexStringLower(sink.Hash.GetHashAndReset());
            string? error = expected != null
                ? (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase) ? null : $"Hash mismatch: expected {expected}, got {actual}.")
                : (sink.Length == entry.Size ? null : $"Size mismatch: expected {entry.Size} bytes, got {sink.Length}.");
            if (error != null)
                _logger.Warning($"{entry.Name}: {error}");
            return new OppVerifyEntry { Name = entry.Name, IsValid = error == null, ErrorMessage = error };
        }
        catch (Exception ex)
        {
            // Any failure during extraction makes the entry invalid with the exception's message,
            // and the remaining entries are still verified.
            _logger.Warning($"{entry.Name} could not be verified.", ex);
            return new OppVerifyEntry { Name = entry.Name, IsValid = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// A write-only stream that hashes and counts what an entry's extraction writes to it.
    /// </summary>
    private sealed class HashingStream(HashAlgorithmName algorithm) : Stream
    {
        /// <summary>
        /// This counts the bytes written. Position mirrors the count, and the bytes themselves are
        /// never stored.
        /// </summary>
        private long _length;

        public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(algorithm);
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => _length;
        public override long Position { get => _length; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Stream's default span-based Write goes through this overload, so every write path is
            // hashed and counted.
            Hash.AppendData(buffer, offset, count);
            _length += count;
        }

        protected override void Dispose(bool disposing)
        {
            // The hash is disposed along with the stream, so Hash must be read before disposal.
            if (disposing)
                Hash.Dispose();
            base.Dispose(disposing);
        }
    }
}
