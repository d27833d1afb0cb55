// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;

namespace Octopus.Ocl.Converters;

/// <summary>
/// Plain values (text, numbers, flags, enums, ids, times) as one attribute: <c>name = value</c>.
/// </summary>
public class DefaultAttributeOclConverter : IOclConverter
{
    public virtual bool CanConvert(Type type) => OclValues.IsPlain(type);

    public virtual object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
    {
        if (element is not OclAttribute attribute)
            throw new OclException($"'{element.Name}' must be an attribute (name = value), not a block");
        return OclValues.FromOclValue(attribute.Value, type, attribute.Name);
    }

    public virtual IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
    {
        var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
        yield return new OclAttribute(name, OclValues.ToOclValue(value));
    }

    public virtual OclDocument ToDocument(OclConversionContext context, object obj)
        => throw new OclException($"A {obj.GetType().Name} cannot stand alone as an OCL document");
}
