// Reads the JSON that `lpdump --json` prints and lists its partitions, groups and block devices.
using FenraVan.Lp.Proto;
using Google.Protobuf;

if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project 001_FenraVanLpProto/example -- <lpdump.json>");
    return 1;
}

// JsonParser accepts the snake_case field names that lpdump prints as well as the lowerCamel ones.
// Protobuf JSON reads the 64-bit sizes from quoted strings.
var info = JsonParser.Default.Parse<DynamicPartitionsDeviceInfoProto>(File.ReadAllText(args[0]));
Console.WriteLine($"enabled={info.Enabled} retrofit={info.Retrofit}");
foreach (var p in info.Partitions)
    Console.WriteLine($"partition {p.Name}: group={p.GroupName} dynamic={p.IsDynamic} size={p.Size} fs={p.FsType} {p.FsUsed}/{p.FsSize}");
foreach (var g in info.Groups)
    Console.WriteLine($"group {g.Name}: maximum_size={g.MaximumSize}");
foreach (var d in info.BlockDevices)
    Console.WriteLine($"block device {d.Name}: size={d.Size} block_size={d.BlockSize} alignment={d.Alignment} alignment_offset={d.AlignmentOffset}");
return 0;
