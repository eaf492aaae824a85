// Packs a folder into a .ntpi in the work folder, lists what ReadInfo finds, and unpacks it beside.
using FenraVan.NTPi;
using FenraVan.NTPi.Compression;
using FenraVan.NTPi.Crypto;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project 002_FenraVanNTPi/example -- <folder> <work folder>");
    return 1;
}

var crypto = new AesCryptoProvider();
var compressor = new Lzma2Compressor();
// The separator is trimmed first, because GetFileName returns an empty string for a path ending in
// a separator. For example, "/data/fw/" gives "fw.ntpi".
string container = Path.Combine(args[1], Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(args[0]))) + ".ntpi");
string unpacked = Path.Combine(args[1], "unpacked");

// The using block ends the writer before the container is measured and opened for reading.
using (var writer = new NtpiWriter(crypto, compressor))
    writer.Pack(args[0], container);
Console.WriteLine($"packed {container} ({new FileInfo(container).Length} bytes)");

using var reader = new NtpiReader(crypto, compressor);
var info = reader.ReadInfo(container);
Console.WriteLine($"version {info.MajorVersion}.{info.MinorVersion}.{info.PatchVersion}");
foreach (var (type, size) in info.Regions)
    Console.WriteLine($"region {type}: {size} bytes");
foreach (var entry in info.FileEntries)
    Console.WriteLine($"entry {entry.Name}: {entry.OriginalLength} bytes, sha256 {entry.FileSha256Hash}");

// Files land under "extracted_files" inside the given folder, next to the other unpacked outputs.
reader.Unpack(container, unpacked);
Console.WriteLine($"unpacked into {Path.Combine(unpacked, "extracted_files")}");
return 0;
