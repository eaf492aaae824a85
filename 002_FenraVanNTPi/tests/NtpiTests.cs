using System.Text;
using FenraVan.NTPi;
using FenraVan.NTPi.Compression;
using FenraVan.NTPi.Crypto;
using FenraVan.NTPi.Exceptions;
using FenraVan.NTPi.Models;
using Xunit;

/// <summary>
/// Each test gets its own temporary folder, and Dispose removes the folder with everything in it.
/// </summary>
public sealed class NtpiTests : IDisposable
{
    private readonly AesCryptoProvider _crypto = new();
    private readonly Lzma2Compressor _compressor = new();
    private readonly string _dir = Directory.CreateTempSubdirectory("ntpi").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    private string MakeInput()
    {
        string input = Path.Combine(_dir, "in");
        // The nested folders make entry names with two levels of "/"-separated path.
        Directory.CreateDirectory(Path.Combine(input, "sub", "deeper"));
        File.WriteAllText(Path.Combine(input, "a.txt"), "hello");
        // This file is 70000 bytes with a repeating pattern, larger than 64 KiB.
        File.WriteAllBytes(Path.Combine(input, "sub", "b.bin"), Enumerable.Range(0, 70000).Select(i => (byte)(i * 7)).ToArray());
        File.WriteAllText(Path.Combine(input, "sub", "deeper", "c.txt"), string.Concat(Enumerable.Repeat("line\n", 3000)));
        return input;
    }

    private static void AssertSameTree(string expected, string actual)
    {
        // Relative paths are compared after sorting, so enumeration order doesn't matter. Each
        // file's bytes are then compared.
        var files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(expected, f)).Order().ToList();
        Assert.Equal(files, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(actual, f)).Order());
        foreach (var file in files)
            Assert.Equal(File.ReadAllBytes(Path.Combine(expected, file)), File.ReadAllBytes(Path.Combine(actual, file)));
    }

    [Fact]
    public void PackReadInfoUnpackAndParseRoundTripNestedFiles()
    {
        string input = MakeInput(), container = Path.Combine(_dir, "out.ntpi"), output = Path.Combine(_dir, "unpacked");
        using var writer = new NtpiWriter(_crypto, _compressor);
        using var reader = new NtpiReader(_crypto, _compressor);

        writer.Pack(input, container, maxDegreeOfParallelism: 2);

        var info = reader.ReadInfo(container);
        Assert.Equal((1UL, 3UL, 0UL), (info.MajorVersion, info.MinorVersion, info.PatchVersion));
        // For version 1.3.0 the regions come back in this order, with FileIndex fifth.
        Assert.Equal(new[] { RegionType.Metadata, RegionType.Patch, RegionType.RawProgram, RegionType.KeyMap, RegionType.FileIndex, RegionType.Region6 },
            info.Regions.Select(r => r.Type));
        // Entry names use "/" as the separator on every platform.
        Assert.Equal(new[] { "a.txt", "sub/b.bin", "sub/deeper/c.txt" }, info.FileEntries.Select(e => e.Name));

        reader.Unpack(container, output, maxDegreeOfParallelism: 2);
        AssertSameTree(input, Path.Combine(output, "extracted_files"));
        Assert.True(File.Exists(Path.Combine(output, "KeyMap.bin")));

        var parsed = reader.Parse(container);
        Assert.Equal(File.ReadAllBytes(Path.Combine(input, "sub", "b.bin")), parsed.ExtractedFiles["sub/b.bin"]);
        Assert.Equal("<metadata />", Encoding.UTF8.GetString(parsed.Regions[RegionType.Metadata]));
    }

    [Fact]
    public async Task AsyncTwinsPackFromEntriesAndUnpackOnlyFilteredFiles()
    {
        string input = MakeInput(), container = Path.Combine(_dir, "async.ntpi"), output = Path.Combine(_dir, "filtered");
        using var writer = new NtpiWriter(_crypto, _compressor);
        using var reader = new NtpiReader(_crypto, _compressor);
        await writer.PackAsync(input, container);
        var first = await reader.ParseAsync(container);

        string repacked = Path.Combine(_dir, "repacked.ntpi");
        // The entries carry names only. The bytes come from the dictionary, under the same names.
        await writer.PackFromEntriesAsync(first.FileEntries.Select(e => new FileEntry { Name = e.Name }), first.ExtractedFiles, repacked);

        Assert.Equal(3, (await reader.ReadInfoAsync(repacked)).FileEntries.Count);
        await reader.UnpackAsync(repacked, output, fileFilter: name => name.StartsWith("sub/"));
        // Only names starting with "sub/" are written, and the folder structure below "sub" is
        // rebuilt.
        Assert.Equal(new[] { "b.bin", "deeper" }, Directory.GetFileSystemEntries(Path.Combine(output, "extracted_files", "sub")).Select(Path.GetFileName).Order());
        Assert.False(File.Exists(Path.Combine(output, "extracted_files", "a.txt")));
        AssertSameTree(Path.Combine(input, "sub"), Path.Combine(output, "extracted_files", "sub"));
    }

    [Fact]
    public void Lzma2CompressDecompressRoundTrips()
    {
        byte[] data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat("firmware block ", 1000)));

        byte[] compressed = _compressor.Compress(data, (ulong)data.Length);

        Assert.Equal("NTDECOMP", Encoding.ASCII.GetString(compressed, 0, 8));
        Assert.True(compressed.Length < data.Length);
        Assert.Equal(data, _compressor.Decompress(compressed));
    }

    [Fact]
    public void CorruptLzmaDataThrowsCompressionException()
    {
        byte[] data = Enumerable.Range(0, 5000).Select(i => (byte)(i % 251)).ToArray();
        byte[] compressed = _compressor.Compress(data, (ulong)data.Length);
        // The 112-byte NTDECOMP header and the 5 bytes after it are left intact and the rest
        // becomes 0xFF. The header therefore still reads, but the payload must fail to decode.
        Array.Fill(compressed, (byte)0xFF, 112 + 5, compressed.Length - 112 - 5);

        Assert.Throws<Lzma2CompressionException>(() => _compressor.Decompress(compressed));
    }

    [Fact]
    public void BadMagicIsRejected()
    {
        string path = Path.Combine(_dir, "bad.ntpi");
        // The 64 zero bytes are enough to hold a 48-byte header but carry no valid magic.
        File.WriteAllBytes(path, new byte[64]);
        using var reader = new NtpiReader(_crypto, _compressor);

        Assert.Throws<InvalidFormatException>(() => reader.ReadInfo(path));
        Assert.Throws<InvalidFormatException>(() => reader.Parse(path));
    }

    [Fact]
    public void UnknownVersionIsRefusedOnPack()
    {
        using var writer = new NtpiWriter(_crypto, _compressor);

        // Version 9.9.9 is not in the registry. It must be refused before the output file is
        // created.
        Assert.Throws<UnsupportedVersionException>(() => writer.Pack(MakeInput(), Path.Combine(_dir, "v.ntpi"), 9, 9, 9));
        Assert.False(File.Exists(Path.Combine(_dir, "v.ntpi")));
    }

    [Fact]
    public void ChangedHashInFileIndexFailsTheSha256Check()
    {
        string container = Path.Combine(_dir, "hash.ntpi");
        using (var writer = new NtpiWriter(_crypto, _compressor))
            writer.PackFromEntries(new[] { new FileEntry { Name = "a.txt" } }, new() { ["a.txt"] = "hello"u8.ToArray() }, container);
        using var reader = new NtpiReader(_crypto, _compressor);
        var info = reader.ReadInfo(container);

        // Rewrite one hex digit of the recorded hash inside the encrypted FileIndex region.
        long offset = 48 + info.Regions.TakeWhile(r => r.Type != RegionType.FileIndex).Sum(r => r.Size);
        int size = (int)info.Regions.First(r => r.Type == RegionType.FileIndex).Size;
        // Keys are looked up per version and indexed by the region type number.
        var keys = NtpiVersionRegistry.GetKeysForVersion(1, 3, 0)![(int)RegionType.FileIndex];
        byte[] file = File.ReadAllBytes(container);
        byte[] region = _crypto.Decrypt(file.AsSpan((int)offset, size).ToArray(), keys.Key, keys.Iv);
        int digit = Encoding.ASCII.GetString(region).IndexOf(info.FileEntries[0].FileSha256Hash, StringComparison.Ordinal);
        // Turning '0' into '1' and anything else into '0' always changes the digit and keeps it
        // hex. The length stays the same, so the re-encrypted region still fits its recorded size.
        region[digit] = (byte)(region[digit] == (byte)'0' ? '1' : '0');
        _crypto.Encrypt(region, keys.Key, keys.Iv).CopyTo(file, offset);
        File.WriteAllBytes(container, file);

        var ex = Assert.Throws<IntegrityVerificationException>(() => reader.Parse(container));
        Assert.Equal("a.txt", ex.Name);
    }

    [Fact]
    public void EntryNameLeavingTheOutputFolderIsRejected()
    {
        string container = Path.Combine(_dir, "escape.ntpi");
        using (var writer = new NtpiWriter(_crypto, _compressor))
            writer.PackFromEntries(new[] { new FileEntry { Name = "../../escaped.txt" } }, new() { ["../../escaped.txt"] = "x"u8.ToArray() }, container);
        using var reader = new NtpiReader(_crypto, _compressor);

        Assert.Throws<InvalidFormatException>(() => reader.Unpack(container, Path.Combine(_dir, "out")));
        Assert.False(File.Exists(Path.Combine(_dir, "escaped.txt")));
    }

    [Fact]
    public void KeySlotOutsideTheMapThrowsKeyNotFound()
    {
        // The map has 128 slots of 32 bytes. Index 126 is accepted and 127 already throws.
        var provider = new KeyMapKeyProvider(new byte[128 * 32]);
        var key = new byte[32];

        provider.GetKey(126, 1, key);
        Assert.Throws<KeyNotFoundException>(() => provider.GetKey(127, 1, key));
    }
}
