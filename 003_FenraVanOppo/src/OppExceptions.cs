namespace FenraVan.Oppo;

/// <summary>
/// Base exception for all OPP operations.
/// </summary>
[Serializable]
public class OppException : FenraVanException
{
    /// <summary>
    /// Catching this type covers every OPP-specific failure, including the four sealed subclasses
    /// below.
    /// </summary>
    public OppException(string message) : base(message)
    {
    }

    public OppException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when the OPP file format is not supported by the current library version.
/// </summary>
[Serializable]
public sealed class UnsupportedOppVersionException : OppException
{
    /// <summary>
    /// Signals a file that is recognised but whose format version this library cannot read, as
    /// opposed to a malformed file.
    /// </summary>
    public UnsupportedOppVersionException(string message) : base(message)
    {
    }

    public UnsupportedOppVersionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when the OPP file has invalid headers or structure.
/// </summary>
[Serializable]
public sealed class InvalidOppFormatException : OppException
{
    /// <summary>
    /// Used for structural problems in headers or layout, so callers can tell corruption from an
    /// unsupported version.
    /// </summary>
    public InvalidOppFormatException(string message) : base(message)
    {
    }

    public InvalidOppFormatException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when decryption of OPP data fails.
/// </summary>
[Serializable]
public sealed class OppDecryptionException : OppException
{
    /// <summary>
    /// Raised when decrypting OPP data fails; the inner exception overload preserves the crypto
    /// layer's error.
    /// </summary>
    public OppDecryptionException(string message) : base(message)
    {
    }

    public OppDecryptionException(string message, Exception innerException) : base(message, innerException)
    {
    }
}

/// <summary>
/// Thrown when integrity verification fails.
/// </summary>
[Serializable]
public sealed class OppIntegrityVerificationException : OppException
{
    /// <summary>
    /// Raised by integrity checks, distinct from decryption failure, so a bad checksum is not
    /// reported as a key problem.
    /// </summary>
    public OppIntegrityVerificationException(string message) : base(message)
    {
    }

    public OppIntegrityVerificationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
