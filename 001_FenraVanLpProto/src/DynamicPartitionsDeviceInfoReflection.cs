/*
 * Builds, once per process, the Protocol Buffers file descriptor for a device-info message and its
 * nested partition, group and block-device types, and exposes it through a read-only property. The
 * static constructor decodes the serialized descriptor from Base64 text and binds it to the
 * generated CLR types, their parsers and property names.
 */
#pragma warning disable 1591, 0612, 3021
#region Designer generated code

using pb = global::Google.Protobuf;
using pbr = global::Google.Protobuf.Reflection;

namespace FenraVan.Lp.Proto {
  /// <summary>Holder for reflection information generated from Android_imgtools/partition_tools/dynamic_partitions_device_info.proto</summary>
  public static class DynamicPartitionsDeviceInfoReflection {
    /// <summary>
    /// Assigned only by the static constructor, so it is set before any code can read it through
    /// Descriptor.
    /// </summary>
    private static pbr::FileDescriptor descriptor;

    public static pbr::FileDescriptor Descriptor {
      get { return descriptor; }
    }

    /// <summary>
    /// Runs once, before the first use of the class; if it throws, later use of the class fails
    /// with a TypeInitializationException.
    /// </summary>
    static DynamicPartitionsDeviceInfoReflection() {
      // The Base64 text is split into chunks only for line length; Concat rebuilds the whole
      // string before decoding, and malformed text would raise a FormatException here.
      byte[] descriptorData = global::System.Convert.FromBase64String(
          string.Concat(
            "CkVhbmRyb2lkX2ltZ3Rvb2xzL3BhcnRpdGlvbl90b29scy9keW5hbWljX3Bh",
            "cnRpdGlvbnNfZGV2aWNlX2luZm8ucHJvdG8SB2FuZHJvaWQiqgUKIER5bmFt",
            "aWNQYXJ0aXRpb25zRGV2aWNlSW5mb1Byb3RvEg8KB2VuYWJsZWQYASABKAgS",
            "EAoIcmV0cm9maXQYAiABKAgSRwoKcGFydGl0aW9ucxgDIAMoCzIzLmFuZHJv",
            "aWQuRHluYW1pY1BhcnRpdGlvbnNEZXZpY2VJbmZvUHJvdG8uUGFydGl0aW9u",
            "Ej8KBmdyb3VwcxgEIAMoCzIvLmFuZHJvaWQuRHluYW1pY1BhcnRpdGlvbnNE",
            "ZXZpY2VJbmZvUHJvdG8uR3JvdXASWwoNYmxvY2tfZGV2aWNlcxgFIAMoCzI1",
            "LmFuZHJvaWQuRHluYW1pY1BhcnRpdGlvbnNEZXZpY2VJbmZvUHJvdG8uQmxv",
            "Y2tEZXZpY2VSDWJsb2NrX2RldmljZXMatQEKCVBhcnRpdGlvbhIMCgRuYW1l",
            "GAEgASgJEh4KCmdyb3VwX25hbWUYAiABKAlSCmdyb3VwX25hbWUSHgoKaXNf",
            "ZHluYW1pYxgDIAEoCFIKaXNfZHluYW1pYxIMCgRzaXplGAQgASgEEhgKB2Zz",
            "X3NpemUYBSABKARSB2ZzX3NpemUSGAoHZnNfdXNlZBgGIAEoBFIHZnNfdXNl",
            "ZBIYCgdmc190eXBlGAcgASgJUgdmc190eXBlGjkKBUdyb3VwEgwKBG5hbWUY",
            "ASABKAkSIgoMbWF4aW11bV9zaXplGAIgASgEUgxtYXhpbXVtX3NpemUaiAEK",
            "C0Jsb2NrRGV2aWNlEgwKBG5hbWUYASABKAkSDAoEc2l6ZRgCIAEoBBIeCgpi",
            "bG9ja19zaXplGAMgASgEUgpibG9ja19zaXplEhEKCWFsaWdubWVudBgEIAEo",
            "BBIqChBhbGlnbm1lbnRfb2Zmc2V0GAUgASgEUhBhbGlnbm1lbnRfb2Zmc2V0",
            "YgZwcm90bzM="));
      // The empty array means no imported descriptor files. The null arguments register no
      // top-level enums, extensions or oneofs. Each list of property names is matched to the
      // descriptor's fields in order, so reordering one side alone would bind properties to the
      // wrong fields.
      descriptor = pbr::FileDescriptor.FromGeneratedCode(descriptorData,
          new pbr::FileDescriptor[] { },
          new pbr::GeneratedClrTypeInfo(null, null, new pbr::GeneratedClrTypeInfo[] {
            new pbr::GeneratedClrTypeInfo(typeof(global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto), global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Parser, new[]{ "Enabled", "Retrofit", "Partitions", "Groups", "BlockDevices" }, null, null, null, new pbr::GeneratedClrTypeInfo[] { new pbr::GeneratedClrTypeInfo(typeof(global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Types.Partition), global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Types.Partition.Parser, new[]{ "Name", "GroupName", "IsDynamic", "Size", "FsSize", "FsUsed", "FsType" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Types.Group), global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Types.Group.Parser, new[]{ "Name", "MaximumSize" }, null, null, null, null),
            new pbr::GeneratedClrTypeInfo(typeof(global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Types.BlockDevice), global::FenraVan.Lp.Proto.DynamicPartitionsDeviceInfoProto.Types.BlockDevice.Parser, new[]{ "Name", "Size", "BlockSize", "Alignment", "AlignmentOffset" }, null, null, null, null)})
          }));
    }
  }
}

#endregion Designer generated code
