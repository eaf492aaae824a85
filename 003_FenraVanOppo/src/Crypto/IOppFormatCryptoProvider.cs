/*
 * Per-format counterpart of the crypto provider contract: each implementation reports the single
 * OppFormat it serves, and its Decrypt and Encrypt methods require a key identifier rather than
 * making it optional.
 */
using FenraVan.Oppo.Models;

namespace FenraVan.Oppo.Crypto;

public interface IOppFormatCryptoProvider
{
    OppFormat SupportedFormat { get; }
    byte[] Decrypt(byte[] data, string keyId);
    byte[] Encrypt(byte[] data, string keyId);
    void Decrypt(Stream input, Stream output, string keyId, CancellationToken cancellationToken);
    void Encrypt(Stream input, Stream output, string keyId, CancellationToken cancellationToken);
    byte[] AutoDecrypt(byte[] data);
    bool IsSupported(string keyId);
    IReadOnlyList<string> GetKnownKeys();
    void AddCustomKey(object keyEntry);
    void ExportDiscoveredKeys(string filePath);
    /// <summary>
    /// Clear has no counterpart in IOppCryptoProvider.
    /// </summary>
    void Clear();
}
