/*
 * Compresses and encrypts every entry that has data, in parallel, and returns one result per entry
 * slot. Results are stored by entry index, so the array lines up with the caller's entry list and
 * key indices. Entries without data leave a null slot. Each worker rents one key buffer for its
 * lifetime and loads it per file before encrypting.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Threading.Tasks;
using FenraVan.NTPi.Compression;
using FenraVan.NTPi.Crypto;
using FenraVan.NTPi.Helpers;
using FenraVan.NTPi.Models;

namespace FenraVan.NTPi.Writer;

internal class NtpiFileProcessor
{
    private readonly ICryptoProvider _cryptoProvider;
    private readonly ILzma2Compressor _compressor;

    /// <summary>
    /// Subtracted from the compressor output length to give ProcessedSize; for example, 5000 output
    /// bytes record 4888.
    /// </summary>
    private const int NtDecompressHeaderSize = 112;

    public NtpiFileProcessor(ICryptoProvider cryptoProvider, ILzma2Compressor compressor)
    {
        _cryptoProvider = cryptoProvider ?? throw new ArgumentNullException(nameof(cryptoProvider));
        _compressor = compressor ?? throw new ArgumentNullException(nameof(compressor));
    }

    /// <summary>
    /// Per-file output consumed by NtpiRegionBuilder. Encrypted holds the encrypted compressor
    /// output, while DataLength and Sha256Hash describe the original input.
    /// </summary>
    public readonly struct ProcessedFile
    {
        public byte[] Encrypted { get; init; }
        public ulong ProcessedSize { get; init; }
        public string Name { get; init; }
        public int DataLength { get; init; }
        public int KeyIndex { get; init; }
        public string Sha256Hash { get; init; }
    }

    public ProcessedFile?[] ProcessFiles(
        List<FileEntry> entryList,
        Dictionary<string, byte[]> fileData,
        KeyMapKeyProvider keyMapProvider,
        byte[] zeroIv,
        int[] keyIndices,
        int maxDegreeOfParallelism,
        IProgress<NtpiPackProgress>? progress)
    {
        int fileCount = entryList.Count;
        ProcessedFile?[] processedResults = new ProcessedFile?[fileCount];
        int completedFiles = 0;
        object progressLock = new object();

        // Zero or negative values, including -1, run the loop serially rather than unbounded.
        ParallelOptions parallelOptions = new ParallelOptions
        {
            MaxDegreeOfParallelism = maxDegreeOfParallelism > 0 ? maxDegreeOfParallelism : 1
        };

        // localInit and localFinally give each worker one pooled buffer, reused across its
        // iterations and returned when it finishes, so no buffer is shared between threads.
        Parallel.For<byte[]>(
            0,
            fileCount,
            parallelOptions,
            localInit: () => ArrayPool<byte>.Shared.Rent(32),
            body: (int i, ParallelLoopState state, byte[] localKeyBuffer) =>
            {
                FileEntry entry = entryList[i];
                if (!fileData.TryGetValue(entry.Name, out byte[] data))
                {
                    return localKeyBuffer;
                }

                // The hash covers the original bytes, before compression.
                string sha256Hash = StructHelper.ComputeSha256Hex(data);
                byte[] compressedData = _compressor.Compress(data, (ulong)data.Length);
                ulong processedSize = (ulong)(compressedData.Length - NtDecompressHeaderSize);

                int keyIndex = keyIndices[i];
                // GetKey writes into the worker's buffer, which is then passed as the encryption
                // key. The index was assigned by the caller, not here.
                keyMapProvider.GetKey(keyIndex, 0, localKeyBuffer);

                byte[] encrypted = _cryptoProvider.Encrypt(compressedData, localKeyBuffer, zeroIv);

                // Each iteration writes only its own index, so the results array needs no lock.
                processedResults[i] = new ProcessedFile
                {
                    Encrypted = encrypted,
                    ProcessedSize = processedSize,
                    Name = entry.Name,
                    DataLength = data.Length,
                    KeyIndex = keyIndex,
                    Sha256Hash = sha256Hash
                };

                int current;
                // The lock gives each finished file a unique count. Report runs outside the lock,
                // so reports can reach the handler out of numeric order.
                lock (progressLock)
                {
                    current = ++completedFiles;
                }

                progress?.Report(new NtpiPackProgress
                {
                    TotalFiles = fileCount,
                    CompletedFiles = current,
                    CurrentFileName = entry.Name,
                    Phase = NtpiPackPhase.ProcessingFiles
                });

                return localKeyBuffer;
            },
            localFinally: (byte[] localKeyBuffer) =>
            {
                ArrayPool<byte>.Shared.Return(localKeyBuffer);
            });

        return processedResults;
    }
}
