/*
 * Declares byte-array and stream encryption and decryption where the key identifier is optional,
 * automatic decryption that takes no key identifier, key support checks, custom key registration
 * and export of a discovered key to a file.
 */
using FenraVan.Oppo.Models;

namespace FenraVan.Oppo.Crypto;

public interface IOppCryptoProvider
{
    byte[] Decrypt(byte[] data, string? keyId = null);
    byte[] Encrypt(byte[] data, string? keyId = null);
    void Decrypt(Stream input, Stream output, string? keyId = null, CancellationToken cancellationToken = default);
    void Encrypt(Stream input, Stream output, string? keyId = null, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike Decrypt and Encrypt, both AutoDecrypt overloads accept no key identifier.
    /// </summary>
    byte[] AutoDecrypt(byte[] data);
    void AutoDecrypt(Stream input, Stream output, CancellationToken cancellationToken = default);
    bool IsSupported(string keyId);
    void AddCustomKey(object keyEntry);
    void ExportDiscoveredKey(string filePath);
    IReadOnlyList<string> GetKnownKeys(OppFormat format);
}
