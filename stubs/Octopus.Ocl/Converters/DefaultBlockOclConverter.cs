// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Reflection;

namespace Octopus.Ocl.Converters;

/// <summary>
/// An object as a block: <c>name "label" { property = value ... }</c>, its public properties through
/// the converters for their types. Each step is a virtual member, so a converter for one type
/// overrides only what differs: the name, the labels (and the properties they come from), the
/// properties written, how the instance is made, and how elements are set.
/// </summary>
public class DefaultBlockOclConverter : IOclConverter
{
    public virtual bool CanConvert(Type type)
        => !OclValues.IsPlain(type) && !typeof(IEnumerable).IsAssignableFrom(type);

    public virtual IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
    {
        yield return ConvertInternal(context, propertyInfo, value);
    }

    public virtual OclDocument ToDocument(OclConversionContext context, object obj)
        => new(GetElements(obj, context));

    protected virtual IOclElement ConvertInternal(OclConversionContext context, PropertyInfo? propertyInfo, object obj)
        => new OclBlock(GetName(context, propertyInfo, obj), GetLabels(obj), GetElements(obj, context));

    protected virtual string GetName(OclConversionContext context, PropertyInfo? propertyInfo, object? obj)
        => propertyInfo != null
            ? context.GetElementName(propertyInfo)
            : context.Namer.FormatName(obj?.GetType().Name ?? string.Empty);

    protected virtual IEnumerable<string> GetLabels(object obj)
        => GetLabelProperties(obj.GetType())
           .Select(p => p.GetValue(obj))
           .Where(v => v is not null)
           .Select(v => Convert.ToString(OclValues.ToOclValue(v), System.Globalization.CultureInfo.InvariantCulture)!)
           .ToList();

    protected virtual IEnumerable<PropertyInfo> GetLabelProperties(Type type)
        => Array.Empty<PropertyInfo>();

    protected virtual IEnumerable<IOclElement> GetElements(object obj, OclConversionContext context)
        => GetElements(obj, GetProperties(obj.GetType()), context);

    protected virtual IEnumerable<IOclElement> GetElements(object obj, IEnumerable<PropertyInfo> properties, OclConversionContext context)
    {
        var labelProperties = GetLabelProperties(obj.GetType()).Where(p => p != null).Select(p => p.Name).ToHashSet();
        var elements = new List<IOclElement>();
        foreach (var property in properties)
        {
            if (labelProperties.Contains(property.Name) || !property.CanRead || property.GetIndexParameters().Length > 0)
                continue;

            var value = property.GetValue(obj);
            if (value is null)
                continue;

            var defaultEnumValue = property.GetCustomAttribute<OclDefaultEnumValueAttribute>();
            if (defaultEnumValue != null && Equals(value, defaultEnumValue.DefaultValue))
                continue;

            elements.AddRange(context.ToElements(property, value));
        }

        return elements;
    }

    /// <summary>
    /// Every public instance property that can be read, in declaration order.
    /// </summary>
    protected virtual IEnumerable<PropertyInfo> GetProperties(Type type)
        => type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
               .Where(p => p.GetIndexParameters().Length == 0 && p.GetMethod is { IsPublic: true })
               .ToArray();

    public virtual object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
    {
        if (element is not OclBody body)
            throw new OclException($"'{element.Name}' must be a block, not an attribute");

        var target = currentValue ?? CreateInstance(type, element);
        if (element is OclBlock block)
            SetLabels(type, block, target);
        SetProperties(context, type, body.ToList(), target);
        return target;
    }

    protected virtual object CreateInstance(Type type, IOclElement oclElement)
    {
        if (type.IsAbstract || type.IsInterface)
            throw new OclException($"'{oclElement.Name}' cannot be read as {type.Name}: it is abstract and no converter names the type to create");
        return OclValues.CreateInstance(type);
    }

    /// <summary>
    /// The labels, in order, become the values of the label properties.
    /// </summary>
    protected virtual void SetLabels(Type type, OclBlock block, object target)
    {
        var labelProperties = GetLabelProperties(type).Where(p => p != null).ToList();
        if (block.Labels.Count > labelProperties.Count)
            throw new OclException($"The block '{block.Name}' has {block.Labels.Count} label(s) but {type.Name} takes {labelProperties.Count}");

        for (var i = 0; i < block.Labels.Count; i++)
        {
            var property = labelProperties[i];
            SetPropertyValue(target, property, OclValues.FromOclValue(block.Labels[i], property.PropertyType, property.Name), property.CanRead ? property.GetValue(target) : null);
        }
    }

    /// <summary>
    /// Sets the properties from the elements; an element that names no property is an error.
    /// </summary>
    protected virtual void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
    {
        var notFound = SetProperties(context, elements, target, GetProperties(type).ToList());
        if (notFound.Count == 0)
            return;

        var names = string.Join(", ", notFound.Select(e => $"'{e.Name}'"));
        throw new OclException(notFound.Count == 1
            ? $"The property {names} was not found on '{type.Name}'"
            : $"The properties {names} were not found on '{type.Name}'");
    }

    /// <summary>
    /// Sets each property named by the elements (several blocks of one name fill a list) and gives
    /// back the elements that name none of <paramref name="properties"/>.
    /// </summary>
    protected virtual IReadOnlyList<IOclElement> SetProperties(OclConversionContext context, IEnumerable<IOclElement> elements, object target, IReadOnlyList<PropertyInfo> properties)
    {
        var byName = new Dictionary<string, PropertyInfo>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in properties)
            byName.TryAdd(context.GetElementName(property), property);

        var groups = new List<(PropertyInfo Property, List<IOclElement> Elements)>();
        var notFound = new List<IOclElement>();
        foreach (var element in elements)
        {
            if (!byName.TryGetValue(element.Name, out var property))
            {
                notFound.Add(element);
                continue;
            }

            var group = groups.FirstOrDefault(g => g.Property == property);
            if (group.Property == null)
                groups.Add((property, new List<IOclElement> { element }));
            else
                group.Elements.Add(element);
        }

        foreach (var (property, propertyElements) in groups)
            SetProperty(context, target, property, propertyElements);

        foreach (var property in properties)
        {
            var defaultEnumValue = property.GetCustomAttribute<OclDefaultEnumValueAttribute>();
            if (defaultEnumValue == null || groups.Any(g => g.Property == property))
                continue;
            SetPropertyValue(target, property, defaultEnumValue.DefaultValue, property.CanRead ? property.GetValue(target) : null);
        }

        return notFound;
    }

    static void SetProperty(OclConversionContext context, object target, PropertyInfo property, IReadOnlyList<IOclElement> elements)
    {
        var current = property.CanRead ? property.GetValue(target) : null;
        var converter = context.GetConverterFor(property.PropertyType);
        object? value;
        if (elements.Count == 1)
        {
            value = converter.FromElement(context, property.PropertyType, elements[0], current);
        }
        else if (converter is DefaultCollectionOclConverter collectionConverter)
        {
            value = collectionConverter.FromElements(context, property.PropertyType, elements, current);
        }
        else if (typeof(IEnumerable).IsAssignableFrom(property.PropertyType) && property.PropertyType != typeof(string))
        {
            // A converter for a list type reads each element into what it read before.
            value = current;
            foreach (var element in elements)
                value = converter.FromElement(context, property.PropertyType, element, value);
        }
        else
        {
            throw new OclException($"'{elements[0].Name}' appears {elements.Count} times but holds a single value");
        }

        SetPropertyValue(target, property, value, current);
    }

    static void SetPropertyValue(object target, PropertyInfo property, object? value, object? current)
    {
        if (ReferenceEquals(value, current))
            return;

        if (property.GetSetMethod(nonPublic: true) != null)
        {
            property.SetValue(target, value);
            return;
        }

        // A get-only auto-property keeps its value in a compiler-made field.
        for (var type = property.DeclaringType; type != null; type = type.BaseType)
        {
            var field = type.GetField($"<{property.Name}>k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic);
            if (field != null)
            {
                field.SetValue(target, value);
                return;
            }
        }

        throw new OclException($"The property '{property.Name}' of {target.GetType().Name} cannot be set");
    }
}
