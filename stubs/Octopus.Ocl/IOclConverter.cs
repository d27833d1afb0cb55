// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Reflection;

namespace Octopus.Ocl;

/// <summary>
/// Converts values of the types it accepts to OCL elements and back.
/// </summary>
public interface IOclConverter
{
    bool CanConvert(Type type);

    /// <summary>
    /// Reads a value of <paramref name="type"/> from an element. <paramref name="currentValue"/> is what
    /// the property holds already (null for a new object); a converter may fill it in place.
    /// </summary>
    object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue);

    /// <summary>
    /// The elements that stand for <paramref name="value"/>, held by <paramref name="propertyInfo"/>
    /// (null at the top level).
    /// </summary>
    IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo propertyInfo, object value);

    /// <summary>
    /// The whole document for an object written at the top level of a file.
    /// </summary>
    OclDocument ToDocument(OclConversionContext context, object obj);
}
