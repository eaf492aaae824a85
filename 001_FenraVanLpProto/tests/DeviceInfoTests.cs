using FenraVan.Lp.Proto;
using Google.Protobuf;
using Xunit;

public class DeviceInfoTests
{
    /// <summary>
    /// The sizes are quoted strings, which is how protobuf JSON carries uint64 values. The keys use
    /// the proto field names exactly as lpdump writes them.
    /// </summary>
    private const string LpdumpJson = """
        {"enabled": true,
         "partitions": [{"name": "system_a", "group_name": "main_a", "is_dynamic": true, "size": "4096", "fs_size": "4000", "fs_used": "100", "fs_type": "ext4"}],
         "groups": [{"name": "main_a", "maximum_size": "8192"}],
         "block_devices": [{"name": "super", "size": "16384", "block_size": "4096", "alignment": "1024", "alignment_offset": "512"}]}
        """;

    [Fact]
    public void LpdumpJsonParsesAndWritesBackWithSnakeCaseKeys()
    {
        var info = JsonParser.Default.Parse<DynamicPartitionsDeviceInfoProto>(LpdumpJson);

        Assert.True(info.Enabled);
        var partition = Assert.Single(info.Partitions);
        Assert.Equal(("system_a", "main_a", true, 4096UL, 4000UL, 100UL, "ext4"),
            (partition.Name, partition.GroupName, partition.IsDynamic, partition.Size, partition.FsSize, partition.FsUsed, partition.FsType));
        Assert.Equal(8192UL, Assert.Single(info.Groups).MaximumSize);
        var device = Assert.Single(info.BlockDevices);
        Assert.Equal((16384UL, 4096UL, 1024UL, 512UL), (device.Size, device.BlockSize, device.Alignment, device.AlignmentOffset));

        // The output must keep the snake_case keys and must parse back to a message equal to the
        // one parsed from lpdump's text.
        string json = JsonFormatter.Default.Format(info);
        Assert.Contains("\"block_devices\"", json);
        Assert.Contains("\"alignment_offset\"", json);
        Assert.Equal(info, JsonParser.Default.Parse<DynamicPartitionsDeviceInfoProto>(json));
    }

    [Fact]
    public void BinaryFormRoundTrips()
    {
        var info = JsonParser.Default.Parse<DynamicPartitionsDeviceInfoProto>(LpdumpJson);

        // A binary round trip must give a message equal to the JSON-parsed one, repeated fields
        // included.
        var back = DynamicPartitionsDeviceInfoProto.Parser.ParseFrom(info.ToByteArray());

        Assert.Equal(info, back);
        Assert.Equal("super", back.BlockDevices[0].Name);
    }
}
