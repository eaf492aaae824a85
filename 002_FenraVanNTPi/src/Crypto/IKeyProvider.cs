using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Crypto;

/// <summary>
/// Interface for providing cryptographic keys, from a file or memory.
/// </summary>
public interface IKeyProvider
{
    /// <summary>
    /// Gets the NTPi AES-CBC key and IV for a specific region type.
    /// </summary>
    /// <param name="regionType">The region type.</param>
    /// <returns>A tuple containing the 32-byte Key and 16-byte IV, or null if not available.</returns>
    (byte[] Key, byte[] Iv)? GetKey(RegionType regionType);
}
