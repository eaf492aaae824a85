using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Crypto;

/// <summary>
/// File keys from the KeyMap region: 32-byte slots, where segment n of a file uses slot KeyIndex + n.
/// </summary>
public sealed class KeyMapKeyProvider
{
    private const int SlotSize = 32;
    private readonly byte[] _keyMap;

    public KeyMapKeyProvider(byte[] keyMap)
    {
        _keyMap = keyMap ?? throw new ArgumentNullException(nameof(keyMap));
    }

    /// <exception cref="KeyNotFoundException">The slot lies outside the key map.</exception>
    public void GetKey(int keyIndex, int segmentIndex, byte[] destination)
    {
        long slot = (long)keyIndex + segmentIndex;
        if (slot < 0 || (slot + 1) * SlotSize > _keyMap.Length)
            throw new KeyNotFoundException($"Key slot {slot} is outside the key map of {_keyMap.Length / SlotSize} slots.");
        Buffer.BlockCopy(_keyMap, (int)slot * SlotSize, destination, 0, SlotSize);
    }

    /// <summary>Files are encrypted with a zero IV.</summary>
    public static byte[] GetZeroIv() => new byte[16];
}

/// <summary>
/// Region keys of one container version, from <see cref="NtpiVersionRegistry"/>.
/// </summary>
public sealed class VersionKeyProvider : IKeyProvider
{
    private readonly Dictionary<int, NtpiVersionKey>? _keys;

    public VersionKeyProvider(ulong major, ulong minor, ulong patch)
    {
        _keys = NtpiVersionRegistry.GetKeysForVersion(major, minor, patch);
    }

    public (byte[] Key, byte[] Iv)? GetKey(RegionType regionType) =>
        _keys != null && _keys.TryGetValue((int)regionType, out var keys) ? (keys.Key, keys.Iv) : null;
}

/// <summary>
/// The region keys of each known container version, by slot (int)RegionType.
/// </summary>
public static class NtpiVersionRegistry
{
    private static readonly Dictionary<(ulong, ulong, ulong), Dictionary<int, NtpiVersionKey>> Versions = new()
    {
        [(1, 3, 0)] = new Dictionary<int, NtpiVersionKey>
        {
            [1] = Key("08ed9260dec3807aac3ec00e765186cf4b9c677601ba844f8ec3e8c2fe1e11cb", "0797205f6b02c0232cd2798795ba588d"),
            [2] = Key("7cec0ee7e63a703197afa8e09ce40f9b10a5fded6e5f04cb4ba7a435ed600288", "01c5aaae7c4001592ea6a2310364a9a1"),
            [3] = Key("76fa1a8d6663aae8b964470c384508f7f974d21af2535cd3549c7c51ed68b0e6", "de930fcc2c37009400e21dfa9f7d1363"),
            [4] = Key("1c37c2a0b579512481e8529532909c7c1be72f9bb5e1a4610328a5e2b67c10f4", "ab15d90ce88a83680a4074d5bb96d94c"),
            [5] = Key("4ae22e3ae6ff0b65d06fa18df4f99ae59e6a90cb92ca03de65b64fc0fac958ce", "eaaa17604ad7dae5773639c217978da5")
        }
    };

    /// <returns>The keys by slot, or null for an unknown version.</returns>
    public static Dictionary<int, NtpiVersionKey>? GetKeysForVersion(ulong major, ulong minor, ulong patch) =>
        Versions.TryGetValue((major, minor, patch), out var keys) ? keys : null;

    private static NtpiVersionKey Key(string key, string iv) => new(Convert.FromHexString(key), Convert.FromHexString(iv));
}
