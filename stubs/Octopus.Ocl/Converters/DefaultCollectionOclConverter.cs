// Stand-in for the Octopus.Ocl library (outside code that no registry here serves): written from this program's calls.
using System.Collections;
using System.Reflection;

namespace Octopus.Ocl.Converters;

/// <summary>
/// Lists. A list of plain values is one attribute (<c>name = ["a", "b"]</c>); a list of objects is
/// one block a item, each carrying the property's element name.
/// </summary>
public class DefaultCollectionOclConverter : IOclConverter
{
    public virtual bool CanConvert(Type type)
        => typeof(IEnumerable).IsAssignableFrom(type) && type != typeof(string) && !DefaultDictionaryOclConverter.IsDictionary(type);

    public virtual IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
    {
        var items = ((IEnumerable)value).Cast<object?>().ToList();
        var itemType = OclValues.ItemType(value.GetType());
        if (OclValues.IsPlain(itemType) && items.All(i => i is null || OclValues.IsPlain(i.GetType())))
        {
            var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
            return new[] { new OclAttribute(name, OclValues.ToOclValue(value)) };
        }

        return items.Where(i => i is not null).SelectMany(i => context.ToElements(propertyInfo, i!)).ToList();
    }

    public virtual object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        => FromElements(context, type, new[] { element }, currentValue);

    /// <summary>
    /// Reads every element that names the property: list attributes give their values, blocks one
    /// item each. A list the property holds already is refilled in place.
    /// </summary>
    public virtual object FromElements(OclConversionContext context, Type type, IReadOnlyList<IOclElement> elements, object? currentValue)
    {
        var itemType = OclValues.ItemType(type);
        var items = new List<object?>();
        foreach (var element in elements)
        {
            switch (element)
            {
                case OclAttribute { Value: null }:
                    break;
                case OclAttribute { Value: IEnumerable values and not string and not IDictionary } attribute:
                    items.AddRange(values.Cast<object?>().Select(v => OclValues.FromOclValue(v, itemType, attribute.Name)));
                    break;
                case OclAttribute attribute:
                    items.Add(OclValues.FromOclValue(attribute.Value, itemType, attribute.Name));
                    break;
                default:
                    items.Add(context.FromElement(itemType, element, null));
                    break;
            }
        }

        if (type.IsArray)
        {
            var array = Array.CreateInstance(itemType, items.Count);
            for (var i = 0; i < items.Count; i++)
                array.SetValue(items[i], i);
            return array;
        }

        var target = currentValue != null && CanFill(currentValue) ? currentValue : Create(type, itemType);
        Fill(target, itemType, items);
        return target;
    }

    static bool CanFill(object collection)
        => collection is IList { IsReadOnly: false, IsFixedSize: false } || FindAdd(collection.GetType()) != null && FindClear(collection.GetType()) != null;

    static object Create(Type type, Type itemType)
    {
        if (type.IsInterface || type.IsAbstract)
        {
            var set = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ISet<>);
            return Activator.CreateInstance((set ? typeof(HashSet<>) : typeof(List<>)).MakeGenericType(itemType))!;
        }

        return OclValues.CreateInstance(type);
    }

    static void Fill(object collection, Type itemType, List<object?> items)
    {
        if (collection is IList { IsReadOnly: false, IsFixedSize: false } list)
        {
            list.Clear();
            foreach (var item in items)
                list.Add(item);
            return;
        }

        var add = FindAdd(collection.GetType()) ?? throw new OclException($"Items cannot be added to a {collection.GetType().Name}");
        FindClear(collection.GetType())?.Invoke(collection, null);
        foreach (var item in items)
            add.Invoke(collection, new[] { item });
    }

    static MethodInfo? FindAdd(Type type)
        => type.GetMethods(BindingFlags.Public | BindingFlags.Instance).FirstOrDefault(m => m.Name == "Add" && m.GetParameters().Length == 1);

    static MethodInfo? FindClear(Type type)
        => type.GetMethod("Clear", BindingFlags.Public | BindingFlags.Instance, Type.EmptyTypes);

    public virtual OclDocument ToDocument(OclConversionContext context, object obj)
        => new(ToElements(context, null, obj));
}
