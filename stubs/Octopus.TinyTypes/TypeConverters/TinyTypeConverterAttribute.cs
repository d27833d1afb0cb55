// Stand-in for the Octopus.TinyTypes library (outside code that no registry here serves): written from this program's calls.
using System.ComponentModel;
using System.Globalization;

namespace Octopus.TinyTypes.TypeConverters;

/// <summary>
/// Names, on a tiny type, the open generic TypeConverter (such as <see cref="GuidIdConverter{T}"/>) that
/// converts it; <see cref="ConverterFor"/> closes it over the tiny type.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class TinyTypeConverterAttribute : Attribute
{
    public TinyTypeConverterAttribute(Type converterType)
    {
        ConverterType = converterType;
    }

    public Type ConverterType { get; }

    public TypeConverter ConverterFor(Type tinyType)
        => (TypeConverter)Activator.CreateInstance(ConverterType.IsGenericTypeDefinition ? ConverterType.MakeGenericType(tinyType) : ConverterType)!;
}

/// <summary>Converts a Guid tiny type to and from its Guid or the Guid's text.</summary>
public class GuidIdConverter<T> : TypeConverter where T : TinyType<Guid>
{
    public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        => sourceType == typeof(string) || sourceType == typeof(Guid) || base.CanConvertFrom(context, sourceType);

    public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
        => destinationType == typeof(string) || destinationType == typeof(Guid) || base.CanConvertTo(context, destinationType);

    public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        => value switch
        {
            Guid guid => TinyType<Guid>.Create<T>(guid),
            string text => TinyType<Guid>.Create<T>(Guid.Parse(text)),
            _ => base.ConvertFrom(context, culture, value)
        };

    public override object? ConvertTo(ITypeDescriptorContext? context, CultureInfo? culture, object? value, Type destinationType)
    {
        if (value is T tinyType)
        {
            if (destinationType == typeof(Guid))
                return tinyType.Value;
            if (destinationType == typeof(string))
                return tinyType.Value.ToString();
        }

        return base.ConvertTo(context, culture, value, destinationType);
    }
}
