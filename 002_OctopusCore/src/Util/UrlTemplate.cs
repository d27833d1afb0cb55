/*
 * Every public entry point first builds one case-insensitive name-to-value dictionary and hands it
 * to Expand. Named values come through ParametersToDictionary, and positional values through
 * PositionalValues, which reads the variable names out of the template. Expand copies literal text
 * and passes the inside of each {...} to ExpandExpression. ExpandExpression applies that
 * expression's RFC 6570 operator, turns each value into text with Format and Text, and
 * percent-encodes it with Encode. No state is kept between calls; only the Reserved constant is
 * shared.
 */
using System.Collections;
using System.Globalization;
using System.Text;

namespace Octopus.Core.Util;

/// <summary>
/// Expands the route templates (URI templates such as "~/api/teams{/id}{?skip,take}") with values
/// taken from an anonymous object or a dictionary. Names match without regard to case; a missing
/// or null value is left out. Resolve drops expressions nothing fills, ResolvePartial keeps them so
/// the result is still a template.
/// </summary>
public static class UrlTemplate
{
    /// <summary>
    /// These characters pass through unencoded only in '+' and '#' expressions, where allowReserved
    /// is set.
    /// </summary>
    const string Reserved = ":/?#[]@!$&'()*+,;=";

    /// <summary>
    /// The scalar check in ValuesFor decides whether a lone argument fills the first variable or is
    /// read as named values.
    /// </summary>
    public static string Resolve(this string template, object? parameters = null) => Expand(template, ValuesFor(template, parameters), keepUnresolved: false);

    /// <summary>
    /// Positional form: the values fill the template's variables in the order they first appear.
    /// </summary>
    public static string Resolve(this string template, params object?[] values) => Expand(template, PositionalValues(template, values), keepUnresolved: false);

    /// <summary>
    /// With <paramref name="encodeValues"/> cleared, values go into the result as they are, without percent-encoding.
    /// </summary>
    public static string Resolve(this string template, object parameters, bool encodeValues) => Expand(template, ParametersToDictionary(parameters), keepUnresolved: false, encodeValues);

    public static string ResolvePartial(this string template, object parameters) => Expand(template, ValuesFor(template, parameters), keepUnresolved: true);

    public static string ResolvePartial(this string template, params object?[] values) => Expand(template, PositionalValues(template, values), keepUnresolved: true);

    /// <summary>
    /// A single scalar value (a string, number or tiny type id) is a positional value for the
    /// template's first variable; anything else is an object or dictionary of named values.
    /// </summary>
    static IDictionary<string, object?> ValuesFor(string template, object? parameters) =>
        parameters is string or IComparable ? PositionalValues(template, new[] { parameters }) : ParametersToDictionary(parameters);

    /// <summary>
    /// Names are collected in order of first appearance, and a repeat is skipped whatever its case.
    /// Values past the last name are dropped, and names past the last value stay unset. For
    /// example, "~/api/{id}/runs{?skip,take}" with ("Teams-1", 10) gives id=Teams-1 and skip=10,
    /// and leaves take unset.
    /// </summary>
    static IDictionary<string, object?> PositionalValues(string template, object?[]? values)
    {
        var names = new List<string>();
        var position = 0;
        while (position < template.Length)
        {
            var open = template.IndexOf('{', position);
            var close = open < 0 ? -1 : template.IndexOf('}', open + 1);
            // An unclosed '{' ends the scan, just as Expand copies everything from that point
            // unchanged.
            if (close < 0)
                break;

            var expression = template.Substring(open + 1, close - open - 1);
            // The operator character is removed so that "{?skip}" yields the name "skip", matching
            // what ExpandExpression looks up.
            if (expression.Length > 0 && "+#./;?&".IndexOf(expression[0]) >= 0)
                expression = expression.Substring(1);
            foreach (var name in expression.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!names.Contains(name, StringComparer.OrdinalIgnoreCase))
                    names.Add(name);
            }

            position = close + 1;
        }

        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; values != null && i < values.Length && i < names.Count; i++)
            result[names[i]] = values[i];
        return result;
    }

    public static IDictionary<string, object?> ParametersToDictionary(this object? parameters)
    {
        // Keys that differ only in case overwrite one another, so the last one written wins.
        var result = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        switch (parameters)
        {
            case null:
                break;
            case IDictionary<string, object?> typed:
                foreach (var pair in typed)
                    result[pair.Key] = pair.Value;
                break;
            // Keys of a non-generic dictionary are turned into text with the invariant culture so
            // that they can match template names.
            case IDictionary untyped:
                foreach (DictionaryEntry entry in untyped)
                    result[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)!] = entry.Value;
                break;
            default:
                foreach (var property in parameters.GetType().GetProperties())
                {
                    // Indexers are skipped because GetValue would need index arguments for them.
                    if (property.GetIndexParameters().Length == 0)
                        result[property.Name] = property.GetValue(parameters);
                }
                break;
        }

        return result;
    }

    /// <summary>
    /// Text outside braces is copied as it is, and encodeValues is false only for the Resolve
    /// overload that asks for that.
    /// </summary>
    static string Expand(string template, IDictionary<string, object?> values, bool keepUnresolved, bool encodeValues = true)
    {
        var output = new StringBuilder(template.Length);
        var position = 0;
        while (position < template.Length)
        {
            var open = template.IndexOf('{', position);
            if (open < 0)
            {
                output.Append(template, position, template.Length - position);
                break;
            }

            var close = template.IndexOf('}', open + 1);
            if (close < 0)
            {
                output.Append(template, position, template.Length - position);
                break;
            }

            output.Append(template, position, open - position);
            output.Append(ExpandExpression(template.Substring(open + 1, close - open - 1), values, keepUnresolved, encodeValues));
            position = close + 1;
        }

        return output.ToString();
    }

    static string ExpandExpression(string expression, IDictionary<string, object?> values, bool keepUnresolved, bool encodeValues)
    {
        // Any first character outside the operator set is part of the first name, and such an
        // expression is treated as simple string expansion.
        var op = expression.Length > 0 && "+#./;?&".IndexOf(expression[0]) >= 0 ? expression[0] : '\0';
        var names = (op == '\0' ? expression : expression.Substring(1))
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // The fields are the prefix, the separator between values, whether values are written as
        // name=value, the text used after a name whose value is empty, and whether reserved
        // characters stay unencoded.
        var (first, separator, named, ifEmpty, allowReserved) = op switch
        {
            '+' => ("", ",", false, "", true),
            '#' => ("#", ",", false, "", true),
            '.' => (".", ".", false, "", false),
            '/' => ("/", "/", false, "", false),
            ';' => (";", ";", true, "", false),
            '?' => ("?", "&", true, "=", false),
            '&' => ("&", "&", true, "=", false),
            _ => ("", ",", false, "", false)
        };

        var expanded = new List<string>();
        var unresolved = new List<string>();
        foreach (var name in names)
        {
            // A missing key, a null value and a list with no non-null items all return null here,
            // so each counts as unresolved.
            var value = Format(values.TryGetValue(name, out var v) ? v : null, allowReserved, encodeValues);
            if (value == null)
            {
                unresolved.Add(name);
                continue;
            }

            // With '?' and skip=10, take="", the result is "?skip=10&take=". With ';', an empty
            // value gives just ";name".
            expanded.Add(!named ? value : value.Length == 0 ? name + ifEmpty : name + "=" + value);
        }

        // When nothing expands, no prefix is written, so "{?skip}" with no value disappears
        // completely.
        var result = expanded.Count == 0 ? "" : first + string.Join(separator, expanded);
        if (!keepUnresolved || unresolved.Count == 0)
            return result;

        // What is left stays a template; a query that has begun carries on with '&'.
        var continuation = op == '?' && expanded.Count > 0 ? '&' : op;
        // For "{?skip,take}" with only skip=5, ResolvePartial returns "?skip=5{&take}", which can
        // be resolved again later.
        return result + "{" + (continuation == '\0' ? "" : continuation.ToString()) + string.Join(",", unresolved) + "}";
    }

    static string? Format(object? value, bool allowReserved, bool encode)
    {
        switch (value)
        {
            case null:
                return null;
            case string s:
                return Encode(s, allowReserved, encode);
            // This case comes after the string case because a string is itself IEnumerable. Items
            // in a list are encoded one at a time and joined with commas.
            case IEnumerable list:
                var items = list.Cast<object?>().Where(i => i != null).Select(i => Encode(Text(i!), allowReserved, encode)).ToList();
                return items.Count == 0 ? null : string.Join(",", items);
            default:
                return Encode(Text(value), allowReserved, encode);
        }
    }

    /// <summary>
    /// The invariant culture keeps numbers and dates the same on every server. Booleans are written
    /// in lower case because bool.ToString gives "True".
    /// </summary>
    static string Text(object value) => value switch
    {
        bool b => b ? "true" : "false",
        DateTimeOffset d => d.ToString("o", CultureInfo.InvariantCulture),
        DateTime d => d.ToString("o", CultureInfo.InvariantCulture),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? ""
    };

    static string Encode(string value, bool allowReserved, bool encode)
    {
        if (!encode)
            return value;
        if (!allowReserved)
            return Uri.EscapeDataString(value);

        var output = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            // An existing %XX triplet is kept so that a value encoded in advance is not encoded a
            // second time.
            var isTriplet = c == '%' && i + 2 < value.Length && Uri.IsHexDigit(value[i + 1]) && Uri.IsHexDigit(value[i + 2]);
            if (isTriplet || Reserved.IndexOf(c) >= 0)
                output.Append(c);
            else if (char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))
                output.Append(Uri.EscapeDataString(value.Substring(i++, 2)));
            else
                output.Append(Uri.EscapeDataString(c.ToString()));
        }

        return output.ToString();
    }
}
