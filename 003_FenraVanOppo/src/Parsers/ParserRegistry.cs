namespace FenraVan.Oppo.Parsers;

#pragma warning disable CA1031

using FenraVan.Oppo.Models;

/// <summary>
/// Registry for OPP format parsers. Parsers are registered at startup
/// and looked up during format detection to dispatch parsing to the correct implementation.
/// </summary>
public static class ParserRegistry
{
    /// <summary>
    /// Holds one parser per format with no locking, so parsers should be registered at startup
    /// before concurrent lookups begin.
    /// </summary>
    private static readonly Dictionary<OppFormat, IOppFormatParser> _parsers = new();

    /// <summary>
    /// Registers a parser for a specific OPP format.
    /// </summary>
    /// <param name="parser">The parser instance to register.</param>
    public static void Register(IOppFormatParser parser)
    {
        // Replaces any parser already registered for that format, so the last registration wins. A
        // null parser throws NullReferenceException here.
        _parsers[parser.SupportedFormat] = parser;
    }

    /// <summary>
    /// Gets the registered parser for the specified format.
    /// </summary>
    /// <param name="format">The OPP format to look up.</param>
    /// <returns>The parser instance for the specified format.</returns>
    /// <exception cref="UnsupportedOppVersionException">No parser is registered for the specified format.</exception>
    public static IOppFormatParser GetParser(OppFormat format)
    {
        if (_parsers.TryGetValue(format, out var parser))
            return parser;

        // Maps each format to the package that supplies its parser only to make the error message
        // actionable. Unknown and unlisted values get the plain message.
        string? package = format switch
        {
            OppFormat.OfpQc or OppFormat.OfpMtk => "FenraVan.Ofp",
            OppFormat.Ops => "FenraVan.Ops",
            OppFormat.Ozip => "FenraVan.Ozip",
            _ => null,
        };
        throw new UnsupportedOppVersionException(package != null ? $"No parser registered for format '{format}'. Please install the {package} NuGet package to support this format." : $"No parser registered for format '{format}'.");
    }

    /// <summary>
    /// Determines whether a parser is registered for the specified format.
    /// </summary>
    /// <param name="format">The OPP format to check.</param>
    /// <returns><c>true</c> if a parser is registered; otherwise, <c>false</c>.</returns>
    public static bool IsRegistered(OppFormat format) => _parsers.ContainsKey(format);

    /// <summary>
    /// Clears all registered parsers. Useful for testing or resetting the registry state.
    /// </summary>
    public static void Clear() => _parsers.Clear();
}
