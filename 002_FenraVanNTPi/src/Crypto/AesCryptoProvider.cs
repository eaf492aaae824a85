using System.Security.Cryptography;

namespace FenraVan.NTPi.Crypto;

/// <summary>
/// AES-256-CBC without padding bytes of its own: Encrypt fills the last block with zeros, and
/// Decrypt returns every decrypted byte, since the readers bound the payload themselves.
/// </summary>
public sealed class AesCryptoProvider : ICryptoProvider
{
    public byte[] Decrypt(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return aes.DecryptCbc(data, iv.AsSpan(0, 16), PaddingMode.None);
    }

    public byte[] Encrypt(byte[] data, byte[] key, byte[] iv)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var padded = new byte[(data.Length + 15) / 16 * 16];
        data.CopyTo(padded, 0);
        return aes.EncryptCbc(padded, iv.AsSpan(0, 16), PaddingMode.None);
    }
}
