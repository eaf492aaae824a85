/*
 * Argument checks that throw the standard argument exceptions, naming the failed argument by the
 * caller's expression text captured through CallerArgumentExpression; NotNull lets nullable
 * analysis treat the value as non-null after a normal return.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;

namespace FenraVan.Oppo.Helpers;

internal static class Guard
{
    public static void ThrowIfNull([NotNull] object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
    {
        if (argument is null)
            throw new ArgumentNullException(paramName);
    }

    public static void ThrowIfNullOrWhiteSpace([NotNull] string? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
    {
        // Null is checked first so it raises ArgumentNullException rather than the
        // ArgumentException used for empty or whitespace text.
        if (argument is null)
            throw new ArgumentNullException(paramName);
        if (string.IsNullOrWhiteSpace(argument))
            throw new ArgumentException("The value cannot be an empty string or composed entirely of whitespace.", paramName);
    }

    public static void ThrowIfNegative(long value, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        if (value < 0)
            throw new ArgumentOutOfRangeException(paramName, value, "The value must be non-negative.");
    }

    public static void ThrowIfOutOfRange(long value, long min, long max, [CallerArgumentExpression(nameof(value))] string? paramName = null)
    {
        // Both bounds are inclusive: with min 0 and max 10, 10 passes and 11 throws.
        if (value < min || value > max)
            throw new ArgumentOutOfRangeException(paramName, value, $"The value must be between {min} and {max}.");
    }
}
