// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Reflection;

namespace Octopus.Ocl.Converters;

/// <summary>
/// Dictionaries as one attribute holding a map: <c>name = { key = value }</c>. A block whose
/// attributes are the entries is read the same way.
/// </summary>
public class DefaultDictionaryOclConverter : IOclConverter
{
    public virtual bool CanConvert(Type type) => IsDictionary(type);

    internal static bool IsDictionary(Type type)
        => typeof(IDictionary).IsAssignableFrom(type) || DictionaryInterface(type) != null;

    static Type? DictionaryInterface(Type type)
    {
        bool IsGenericDictionary(Type t) => t.IsGenericType &&
                                            (t.GetGenericTypeDefinition() == typeof(IDictionary<,>) || t.GetGenericTypeDefinition() == typeof(IReadOnlyDictionary<,>));
        return IsGenericDictionary(type) ? type : type.GetInterfaces().FirstOrDefault(IsGenericDictionary);
    }

    public virtual IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
    {
        var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
        var entries = new Dictionary<string, object?>();
        foreach (var (key, entryValue) in Entries(value))
            entries[key] = OclValues.ToOclValue(entryValue);
        yield return new OclAttribute(name, entries);
    }

    static IEnumerable<(string Key, object? Value)> Entries(object dictionary)
    {
        if (dictionary is IDictionary plain)
        {
            foreach (var entry in OclValues.MapEntries(plain))
                yield return entry;
            yield break;
        }

        foreach (var item in (IEnumerable)dictionary)
        {
            var itemType = item!.GetType();
            var key = itemType.GetProperty("Key")!.GetValue(item);
            yield return (Convert.ToString(key, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty, itemType.GetProperty("Value")!.GetValue(item));
        }
    }

    public virtual object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
    {
        IEnumerable<(string Key, object? Value)> source = element switch
        {
            OclAttribute { Value: null } => Array.Empty<(string, object?)>(),
            OclAttribute { Value: IDictionary map } => OclValues.MapEntries(map),
            OclAttribute attribute => throw new OclException($"'{attribute.Name}' must hold a map ({{ key = value }})"),
            OclBody body => body.Select(e => e is OclAttribute a
                ? (a.Name, a.Value)
                : throw new OclException($"The block '{element.Name}' may hold only attributes, found the block '{e.Name}'")),
            _ => throw new OclException($"Cannot read '{element.Name}' as a map")
        };

        var generic = DictionaryInterface(type);
        var keyType = generic?.GetGenericArguments()[0] ?? typeof(string);
        var valueType = generic?.GetGenericArguments()[1] ?? typeof(object);

        var target = currentValue is IDictionary { IsReadOnly: false } existing ? existing : null;
        object result;
        if (target != null)
        {
            target.Clear();
            result = target;
        }
        else
        {
            result = type.IsInterface || type.IsAbstract
                ? Activator.CreateInstance(typeof(Dictionary<,>).MakeGenericType(keyType, valueType))!
                : OclValues.CreateInstance(type);
        }

        var add = result is IDictionary ? null : result.GetType().GetMethod("Add", new[] { keyType, valueType });
        foreach (var (key, value) in source)
        {
            var typedKey = OclValues.FromOclValue(key, keyType, key)!;
            var typedValue = OclValues.IsPlain(valueType)
                ? OclValues.FromOclValue(value, valueType, key)
                : value is IDictionary && DefaultDictionaryOclConverter.IsDictionary(valueType)
                    ? FromElement(context, valueType, new OclAttribute(key, value), null)
                    : throw new OclException($"The entry '{key}' cannot be read as {valueType.Name}");
            if (result is IDictionary dictionary)
                dictionary[typedKey] = typedValue;
            else if (add != null)
                add.Invoke(result, new[] { typedKey, typedValue });
            else
                throw new OclException($"Entries cannot be added to a {type.Name}");
        }

        return result;
    }

    public virtual OclDocument ToDocument(OclConversionContext context, object obj)
        => new(Entries(obj).Select(e => (IOclElement)new OclAttribute(e.Key, OclValues.ToOclValue(e.Value))));
}
