// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Globalization;

namespace Octopus.Ocl.Converters;

/// <summary>
/// Plain values: which types are written as attribute values, and how a value read from the text
/// (string, long, decimal, bool, list, map) becomes a value of the property's type.
/// </summary>
static class OclValues
{
    public static bool IsPlain(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) ||
               type == typeof(Guid) || type == typeof(DateTime) || type == typeof(DateTimeOffset) ||
               type == typeof(TimeSpan) || type == typeof(Uri) || type == typeof(object);
    }

    /// <summary>The form a plain value takes in an attribute.</summary>
    public static object? ToOclValue(object? value) => value switch
    {
        null => null,
        Enum e => e.ToString(),
        Guid g => g.ToString(),
        TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
        Uri u => u.OriginalString,
        DateTime d => d.ToString("O", CultureInfo.InvariantCulture),
        DateTimeOffset d => d.ToString("O", CultureInfo.InvariantCulture),
        char c => c.ToString(),
        string or bool or decimal or long or int or short or byte or sbyte or ushort or uint or ulong or double or float => value,
        IDictionary dictionary => MapEntries(dictionary).ToDictionary(e => e.Key, e => ToOclValue(e.Value)),
        IEnumerable enumerable => ToOclList(enumerable),
        _ => Convert.ToString(value, CultureInfo.InvariantCulture)
    };

    /// <summary>The entries of a map, keys as text.</summary>
    public static IEnumerable<(string Key, object? Value)> MapEntries(IDictionary map)
    {
        var enumerator = map.GetEnumerator();
        while (enumerator.MoveNext())
            yield return (Convert.ToString(enumerator.Key, CultureInfo.InvariantCulture) ?? string.Empty, enumerator.Value);
    }

    static object ToOclList(IEnumerable enumerable)
    {
        var items = enumerable.Cast<object?>().Select(ToOclValue).ToArray();
        return items.All(i => i is string) ? items.Cast<string>().ToArray() : items;
    }

    public static object? FromOclValue(object? value, Type type, string name)
    {
        var underlying = Nullable.GetUnderlyingType(type);
        if (value is null)
        {
            if (type.IsValueType && underlying is null)
                throw new OclException($"'{name}' cannot be null");
            return null;
        }

        if (value is OclStringLiteral literal)
            value = literal.Value;

        type = underlying ?? type;
        if (type.IsInstanceOfType(value) && type != typeof(object))
            return value;
        if (type == typeof(object))
            return value;

        try
        {
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            if (type.IsEnum)
            {
                if (value is string s)
                    return Enum.Parse(type, s, ignoreCase: true);
                return Enum.ToObject(type, Convert.ChangeType(value, Enum.GetUnderlyingType(type), CultureInfo.InvariantCulture));
            }

            if (type == typeof(Guid))
                return Guid.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!);
            if (type == typeof(DateTimeOffset))
                return DateTimeOffset.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(DateTime))
                return DateTime.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
            if (type == typeof(TimeSpan))
                return TimeSpan.Parse(Convert.ToString(value, CultureInfo.InvariantCulture)!, CultureInfo.InvariantCulture);
            if (type == typeof(Uri))
                return new Uri(Convert.ToString(value, CultureInfo.InvariantCulture)!, UriKind.RelativeOrAbsolute);
            if (type == typeof(bool) && value is string b)
                return bool.Parse(b);
            if (type == typeof(char) && value is string c && c.Length == 1)
                return c[0];
            if (value is IEnumerable and not string)
                throw new OclException($"'{name}' holds a list or a map where a single {type.Name} was expected");
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
        catch (Exception ex) when (ex is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            throw new OclException($"The value '{value}' of '{name}' cannot be read as {type.Name}: {ex.Message}", ex);
        }
    }

    /// <summary>The T of IEnumerable&lt;T&gt; (object when the type names none).</summary>
    public static Type ItemType(Type collectionType)
    {
        if (collectionType.IsArray)
            return collectionType.GetElementType()!;
        var enumerable = collectionType.IsGenericType && collectionType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
            ? collectionType
            : collectionType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable?.GetGenericArguments()[0] ?? typeof(object);
    }

    public static object CreateInstance(Type type)
    {
        try
        {
            return Activator.CreateInstance(type, nonPublic: true)!;
        }
        catch (MissingMethodException ex)
        {
            throw new OclException($"{type.Name} has no parameterless constructor to read it from OCL", ex);
        }
    }
}
