/*
 * Turns fixed-width ASCII byte fields into strings, trimming only trailing NUL padding.
 */
using System.Text;

namespace FenraVan.Oppo.Models;

internal static class OfpHelper
{
    internal static string DecodeAscii(ReadOnlySpan<byte> data)
    {
        return Encoding.ASCII.GetString(data.ToArray()).TrimEnd('\0');
    }
}
