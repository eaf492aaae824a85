using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using FenraVan.Ofp;
using FenraVan.Oppo;
using FenraVan.Oppo.Crypto;
using FenraVan.Oppo.Models;
using FenraVan.Oppo.Parsers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// ParserRegistry and FormatDetector are static. The tests therefore run serially, and each one
/// resets both.
/// </summary>
public sealed class OppArchiveReaderTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("opp").FullName;

    public OppArchiveReaderTests()
    {
        // Clearing first drops parsers that another test left registered, such as the
        // HashedParser.
        ParserRegistry.Clear();
        ParserRegistry.Register(new OfpQcParser());
    }

    public void Dispose()
    {
        ParserRegistry.Clear();
        // This removes custom detectors, so a test's fallback detector can't reach the next test.
        FormatDetector.ClearDetectors();
        Directory.Delete(_dir, true);
    }

    private static readonly Dictionary<string, byte[]> Files = new()
    {
        ["boot.img"] = Encoding.ASCII.GetBytes("boot image"),
        ["images/super.img"] = Enumerable.Range(0, 20000).Select(i => (byte)(i * 31)).ToArray(),
        ["rawprogram0.xml"] = Encoding.ASCII.GetBytes("<data />")
    };

    /// <summary>
    /// A plain zip file starts with "PK", which the detector reports as OfpQc, wrapped in a zip.
    /// </summary>
    private string MakePackage()
    {
        string path = Path.Combine(_dir, "package.ofp");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, data) in Files)
        {
            using var stream = zip.CreateEntry(name).Open();
            stream.Write(data);
        }
        return path;
    }

    [Fact]
    public void ReadsParsesEnumeratesExtractsAndVerifiesAPackage()
    {
        using var reader = new OppArchiveReader(MakePackage());

        var metadata = reader.ReadMetadata();
        Assert.Equal((OppFormat.OfpQc, 3, true), (metadata.Format, metadata.EntryCount, metadata.IsZipWrapped));
        Assert.Equal(Files.Keys.Order(), reader.Parse().Entries.Select(e => e.Name).Order());
        Assert.Equal(20000, reader.EnumerateEntries().Single(e => e.Name == "images/super.img").Size);

        var reports = new List<OppExtractProgress>();
        // SyncProgress reports inline. Progress<T> would post each report elsewhere, so reports
        // could arrive after Extract returns.
        var result = reader.Extract(Path.Combine(_dir, "out"), new OppExtractOptions { KeyId = "k1" }, new SyncProgress<OppExtractProgress>(reports.Add));
        Assert.Equal((Path.Combine(_dir, "out"), 3, "k1"), (result.OutputDirectory, result.ExtractedFileCount, result.KeyId));
        Assert.Equal(3, reports[^1].CompletedEntries);
        foreach (var (name, data) in Files)
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_dir, "out", name)));

        var verified = reader.Verify();
        Assert.True(verified.IsValid);
        Assert.Equal(3, verified.Entries.Count);
    }

    [Fact]
    public async Task AsyncTwinsDoTheSameWork()
    {
        await using var reader = new OppArchiveReader(File.OpenRead(MakePackage()));

        Assert.Equal(OppFormat.OfpQc, (await reader.ReadMetadataAsync()).Format);
        Assert.Equal(3, (await reader.ParseAsync()).Entries.Count);
        var names = new List<string>();
        await foreach (var entry in reader.EnumerateEntriesAsync())
            names.Add(entry.Name);
        Assert.Equal(Files.Keys.Order(), names.Order());
        Assert.Equal(3, (await reader.ExtractAsync(Path.Combine(_dir, "async"))).ExtractedFileCount);
        Assert.Equal(Files["images/super.img"], File.ReadAllBytes(Path.Combine(_dir, "async", "images", "super.img")));
        Assert.True((await reader.VerifyAsync()).IsValid);
        // With an already-cancelled token, Task.Run never starts the parse and the task ends
        // cancelled.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => reader.ParseAsync(new CancellationToken(true)));
    }

    [Fact]
    public void ExistingFileIsReplacedOnlyWithOverwrite()
    {
        using var reader = new OppArchiveReader(MakePackage());
        string output = Path.Combine(_dir, "out");
        reader.Extract(output);
        File.WriteAllText(Path.Combine(output, "boot.img"), "changed");

        // The second extract must throw on the existing boot.img and leave its changed content in
        // place.
        Assert.Throws<IOException>(() => reader.Extract(output));
        Assert.Equal("changed", File.ReadAllText(Path.Combine(output, "boot.img")));
        reader.Extract(output, new OppExtractOptions { Overwrite = true });
        Assert.Equal(Files["boot.img"], File.ReadAllBytes(Path.Combine(output, "boot.img")));
    }

    [Fact]
    public void FormatWithoutParserNamesThePackageAndUnknownFileIsInvalid()
    {
        ParserRegistry.Clear();
        using var zip = new OppArchiveReader(MakePackage());
        Assert.Contains("FenraVan.Ofp", Assert.Throws<UnsupportedOppVersionException>(() => zip.ReadMetadata()).Message);

        // The 1000 zero bytes match no signature, so parsing fails at detection rather than at
        // parser lookup.
        using var unknown = new OppArchiveReader(new MemoryStream(new byte[1000]));
        Assert.Throws<InvalidOppFormatException>(() => unknown.Parse());
    }

    [Fact]
    public void VerifyChecksSha256ThenMd5ThenSizeAndGoesOnAfterAFailure()
    {
        ParserRegistry.Register(new HashedParser());
        // The "OPPOENCRYPT!" prefix makes detection choose Ozip, which the HashedParser serves.
        var ozip = "OPPOENCRYPT!"u8.ToArray().Concat(new byte[100]).ToArray();
        using var reader = new OppArchiveReader(new MemoryStream(ozip));

        var result = reader.Verify();

        Assert.False(result.IsValid);
        // a matches its SHA-256. b fails, because its wrong SHA-256 overrides a right MD5. c
        // matches an uppercase MD5. d has a wrong MD5. e matches size 1, since payload "e" is one
        // byte. f fails size 2. broken throws.
        Assert.Equal(new[] { true, false, true, false, true, false, false },
            result.Entries.Select(e => e.IsValid));
        Assert.Contains("broken", result.Entries[^1].ErrorMessage);
    }

    public static TheoryData<string, OppFormat> Signatures => new()
    {
        { "ozip", OppFormat.Ozip },
        { "pk", OppFormat.OfpQc },
        { "ops-tail", OppFormat.Ops },
        { "qc-tail-512", OppFormat.OfpQc },
        { "qc-tail-4096", OppFormat.OfpQc },
        { "qc-tail-and-mtk", OppFormat.OfpQc },
        { "mtk", OppFormat.OfpMtk },
        { "none", OppFormat.Unknown },
    };

    [Theory]
    [MemberData(nameof(Signatures))]
    public void DetectionFindsEachSignatureInOrderAndRestoresThePosition(string kind, OppFormat expected)
    {
        var data = new byte[8192];
        // This writes the 4-byte value 0x7CEF in machine byte order at the given offset.
        void Magic(int offset) => BitConverter.GetBytes(0x7CEFu).CopyTo(data, offset);
        switch (kind)
        {
            case "ozip": "OPPOENCRYPT!"u8.ToArray().CopyTo(data, 0); break;
            case "pk": "PK"u8.ToArray().CopyTo(data, 0); break;
            // It has the same magic as the 512-byte QC tail, plus the values 2 and 1 at the tail's
            // start and at +4, which make it Ops.
            case "ops-tail": Magic(8192 - 512 + 16); data[8192 - 512] = 2; data[8192 - 512 + 4] = 1; break;
            case "qc-tail-512": Magic(8192 - 512 + 16); break;
            case "qc-tail-4096": Magic(8192 - 4096 + 16); break;
            // Both the QC magic and "MTK" are present, and QC must win, so QC is checked before
            // MTK.
            case "qc-tail-and-mtk": Magic(8192 - 4096 + 16); "MTK"u8.ToArray().CopyTo(data, 8150); break;
            case "mtk": "MTK"u8.ToArray().CopyTo(data, 8150); break;
        }
        // Starting at Position 77 checks that detection restores the caller's position.
        using var stream = new MemoryStream(data) { Position = 77 };

        Assert.Equal(expected, FormatDetector.DetectFormatFromStream(stream));
        Assert.Equal(77, stream.Position);
    }

    [Fact]
    public void CustomDetectorsRunAfterTheBuiltInOnes()
    {
        // This detector always answers Ops. The first assert shows the built-in zip check still
        // decides first, and the second that this detector is used only when nothing else matches.
        FormatDetector.RegisterDetector(_ => OppFormat.Ops);

        Assert.Equal(OppFormat.OfpQc, FormatDetector.DetectFormatFromStream(new MemoryStream("PK"u8.ToArray())));
        Assert.Equal(OppFormat.Ops, FormatDetector.DetectFormatFromStream(new MemoryStream(new byte[10])));
    }

    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }

    /// <summary>Entries whose payload is their own name, with right and wrong hashes, and one that fails.</summary>
    private sealed class HashedParser : IOppFormatParser
    {
        /// <summary>
        /// The hex here is uppercase, which verification accepts because it ignores case.
        /// </summary>
        private static string Sha(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s)));
        private static string Md5(string s) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(s)));

        public OppFormat SupportedFormat => OppFormat.Ozip;
        public OppMetadata ParseMetadata(Stream stream, long fileSize, IOppCryptoProvider cryptoProvider) => new() { Format = OppFormat.Ozip };

        public IReadOnlyList<OppEntry> ParseEntries(Stream stream, long fileSize, OppMetadata metadata, IOppCryptoProvider cryptoProvider) => new OppEntry[]
        {
            new() { Name = "a", Sha256 = Sha("a") },
            new() { Name = "b", Sha256 = Sha("x"), Md5 = Md5("b") },
            new() { Name = "c", Md5 = Md5("c").ToUpperInvariant() },
            new() { Name = "d", Md5 = Md5("x") },
            new() { Name = "e", Size = 1 },
            new() { Name = "f", Size = 2 },
            new() { Name = "broken" },
        };

        public void ExtractEntry(Stream stream, Stream output, OppEntry entry, OppMetadata metadata, string? keyId, IOppCryptoProvider cryptoProvider)
        {
            if (entry.Name == "broken")
                throw new InvalidDataException("broken entry");
            output.Write(Encoding.UTF8.GetBytes(entry.Name));
        }
    }
}
