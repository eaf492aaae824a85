namespace FenraVan.NTPi.Crypto;

/// <summary>
/// Interface for cryptographic operations (AES-CBC encryption/decryption).
/// </summary>
public interface ICryptoProvider
{
    /// <summary>
    /// Decrypts data using AES-CBC.
    /// </summary>
    /// <param name="data">The encrypted data.</param>
    /// <param name="key">The AES-256 key (32 bytes).</param>
    /// <param name="iv">The initialization vector (16 bytes).</param>
    /// <returns>The decrypted data.</returns>
    byte[] Decrypt(byte[] data, byte[] key, byte[] iv);

    /// <summary>
    /// Encrypts data using AES-CBC.
    /// </summary>
    /// <param name="data">The data to encrypt.</param>
    /// <param name="key">The AES-256 key (32 bytes).</param>
    /// <param name="iv">The initialization vector (16 bytes).</param>
    /// <returns>The encrypted data.</returns>
    byte[] Encrypt(byte[] data, byte[] key, byte[] iv);
}
