// Stand-in for the Octopus.Shared library (outside code that no registry here serves): written from this program's calls.
using System.Globalization;
using Octopus.Shared.Util;

namespace Octopus.Shared.Diagnostics.Formatters;

/// <summary>
/// A format provider for string.Format that adds the "p:" format: "{0:p:machine}" gives "machine"
/// when argument 0 is one and "machines" otherwise. The word may also be given as
/// "singular|plural", or in its plural form ("{0:p:requests}"), whose singular drops the final s.
/// Any other format is applied as usual.
/// </summary>
public class PluralStringFormatter : IFormatProvider, ICustomFormatter
{
    const string Prefix = "p:";

    public object? GetFormat(Type? formatType) => formatType == typeof(ICustomFormatter) ? this : null;

    public string Format(string? format, object? arg, IFormatProvider? formatProvider)
    {
        if (format != null && format.StartsWith(Prefix, StringComparison.Ordinal) && TryGetCount(arg, out var count))
            return Choose(format.Substring(Prefix.Length), count);

        return arg switch
        {
            null => string.Empty,
            IFormattable formattable => formattable.ToString(format, CultureInfo.CurrentCulture),
            _ => arg.ToString() ?? string.Empty
        };
    }

    static string Choose(string words, long count)
    {
        var parts = words.Split('|');
        if (parts.Length == 2)
            return count == 1 ? parts[0] : parts[1];

        var word = parts[0];
        var givenAsPlural = word.Length > 1 && word.EndsWith("s", StringComparison.OrdinalIgnoreCase) && !word.EndsWith("ss", StringComparison.OrdinalIgnoreCase);
        if (givenAsPlural)
            return count == 1 ? word[..^1] : word;
        return word.Plural(count);
    }

    static bool TryGetCount(object? arg, out long count)
    {
        switch (arg)
        {
            case int i: count = i; return true;
            case long l: count = l; return true;
            case short s: count = s; return true;
            case uint ui: count = ui; return true;
            case ulong ul when ul <= long.MaxValue: count = (long)ul; return true;
            case decimal d: count = d == 1m ? 1 : 2; return true;
            case double f: count = f == 1d ? 1 : 2; return true;
            default: count = 0; return false;
        }
    }
}
