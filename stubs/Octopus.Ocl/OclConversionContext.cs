// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Ocl;

/// <summary>
/// What one conversion works with: the options' converters, then the built-in ones (plain values,
/// maps, lists and, last, any object as a block).
/// </summary>
public class OclConversionContext
{
    static readonly IOclConverter[] BuiltInConverters =
    {
        new DefaultAttributeOclConverter(),
        new DefaultDictionaryOclConverter(),
        new DefaultCollectionOclConverter(),
        new DefaultBlockOclConverter()
    };

    readonly OclSerializerOptions options;

    public OclConversionContext(OclSerializerOptions options)
    {
        this.options = options;
    }

    public IOclNamer Namer => options.Namer;

    public IOclConverter GetConverterFor(Type type)
    {
        foreach (var converter in options.Converters)
            if (converter.CanConvert(type))
                return converter;

        foreach (var converter in BuiltInConverters)
            if (converter.CanConvert(type))
                return converter;

        throw new OclException($"No converter can convert the type {type.Name}");
    }

    public IEnumerable<IOclElement> ToElements(PropertyInfo? propertyInfo, object value)
        => GetConverterFor(value.GetType()).ToElements(this, propertyInfo!, value);

    public object? FromElement(Type type, IOclElement element, object? currentValue)
        => GetConverterFor(type).FromElement(this, type, element, currentValue);

    /// <summary>
    /// The element name of a property: its [OclName], else its name through the namer.
    /// </summary>
    public string GetElementName(PropertyInfo propertyInfo)
        => propertyInfo.GetCustomAttribute<OclNameAttribute>()?.Name ?? Namer.FormatName(propertyInfo.Name);
}
