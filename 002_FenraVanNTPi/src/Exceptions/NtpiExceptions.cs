namespace FenraVan.NTPi.Exceptions;

/// <summary>
/// Thrown when an NTPI container or one of its structures is malformed.
/// </summary>
public class InvalidFormatException : Exception
{
    public InvalidFormatException(string message) : base(message)
    {
    }

    public InvalidFormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when an extracted file does not match the SHA-256 hash recorded in the file index.
/// </summary>
public class IntegrityVerificationException : Exception
{
    public IntegrityVerificationException(string name, string expectedHash, string actualHash)
        : base($"SHA-256 mismatch for '{name}': expected {expectedHash}, got {actualHash}.")
    {
        Name = name;
        ExpectedHash = expectedHash;
        ActualHash = actualHash;
    }

    public string Name { get; }
    public string ExpectedHash { get; }
    public string ActualHash { get; }
}

/// <summary>
/// Thrown when no key set is known for an NTPI version.
/// </summary>
public class UnsupportedVersionException : Exception
{
    public UnsupportedVersionException(ulong major, ulong minor, ulong patch)
        : base($"Unsupported NTPI version {major}.{minor}.{patch}.")
    {
        Major = major;
        Minor = minor;
        Patch = patch;
    }

    public ulong Major { get; }
    public ulong Minor { get; }
    public ulong Patch { get; }
}

/// <summary>
/// Thrown when LZMA compression or decompression fails.
/// </summary>
public class Lzma2CompressionException : Exception
{
    public Lzma2CompressionException(string message) : base(message)
    {
    }

    public Lzma2CompressionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
