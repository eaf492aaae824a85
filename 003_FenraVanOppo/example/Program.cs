// Opens an OPP package, lists its metadata and entries, extracts them and verifies them.
using FenraVan.Ofp;
using FenraVan.Oppo;
using FenraVan.Oppo.Diagnostics;
using FenraVan.Oppo.Parsers;

if (args.Length != 2)
{
    Console.Error.WriteLine("usage: dotnet run --project 003_FenraVanOppo/example -- <package> <output folder>");
    return 1;
}

// Parsers must be registered before a reader opens a package. A detected format with no registered
// parser throws UnsupportedOppVersionException.
ParserRegistry.Register(new OfpQcParser());

using var reader = new OppArchiveReader(args[0], logger: new ConsoleOppLogger());
var metadata = reader.ReadMetadata();
Console.WriteLine($"format {metadata.Format} ({metadata.FormatName}), {metadata.FileSize} bytes, {metadata.EntryCount} entries, zip-wrapped {metadata.IsZipWrapped}");
foreach (var entry in reader.EnumerateEntries())
    Console.WriteLine($"entry {entry.Name}: {entry.Size} bytes");

var extracted = reader.Extract(args[1]);
Console.WriteLine($"extracted {extracted.ExtractedFileCount} entries into {extracted.OutputDirectory}");

var verified = reader.Verify();
foreach (var entry in verified.Entries)
    Console.WriteLine($"verify {entry.Name}: {(entry.IsValid ? "ok" : entry.ErrorMessage)}");
Console.WriteLine(verified.IsValid ? "package verified" : "package has invalid entries");
// Exit code 2 marks a package with invalid entries, kept apart from the usage error's 1.
return verified.IsValid ? 0 : 2;
