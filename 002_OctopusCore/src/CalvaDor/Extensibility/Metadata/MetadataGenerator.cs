/*
 * Describes a type and every class reachable through its properties, breadth-first: the queue
 * holds types still to describe and the seen set lets each in once, so cycles end. ElementTypeOf
 * picks the type a property leads to.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Reflection;
using CalvaDor.MessageContracts.Attributes;

namespace CalvaDor.Extensibility.Metadata;

/// <summary>
/// Describes a type by reflection: its Description attribute, and for it and every class type its
/// properties hold (element types of collections included), each public readable property with its
/// DisplayName, Description and Required attributes. A property marked HasOptions lists the names
/// of its enum's values as options.
/// </summary>
public class MetadataGenerator : IGenerateMetadata
{
    public Metadata GetMetadata(Type type)
    {
        var metadata = new Metadata
        {
            Description = type.GetCustomAttribute<DescriptionAttribute>()?.Description
        };

        // The root is marked seen first, so a property of the root's own type does not queue it
        // again.
        var pending = new Queue<Type>();
        var seen = new HashSet<Type>();
        pending.Enqueue(type);
        seen.Add(type);
        while (pending.Count > 0)
        {
            var current = pending.Dequeue();
            var typeMetadata = new TypeMetadata { Name = current.Name };
            // Indexers need arguments to read, so they are skipped, as are write-only properties.
            foreach (var property in current.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0))
            {
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                typeMetadata.Properties.Add(new PropertyMetadata
                {
                    Name = property.Name,
                    Type = propertyType.Name,
                    DisplayName = property.GetCustomAttribute<DisplayNameAttribute>()?.DisplayName,
                    Description = property.GetCustomAttribute<DescriptionAttribute>()?.Description,
                    IsRequired = property.IsDefined(typeof(RequiredAttribute), true),
                    Options = property.IsDefined(typeof(HasOptionsAttribute), true) && propertyType.IsEnum
                        ? Enum.GetNames(propertyType).ToDictionary(n => n, n => n)
                        : null
                });

                var described = ElementTypeOf(propertyType);
                // Strings, structs, enums and System types are never queued. Example: List<Step>
                // leads to Step, queued once; Dictionary<string, Step> leads to KeyValuePair, a
                // struct, so Step is not reached that way.
                if (described.IsClass && described != typeof(string) && described.Namespace?.StartsWith("System") != true && seen.Add(described))
                    pending.Enqueue(described);
            }

            metadata.Types.Add(typeMetadata);
        }

        return metadata;
    }

    static Type ElementTypeOf(Type type)
    {
        if (type.IsArray)
            return type.GetElementType()!;
        // String is excluded because it is IEnumerable<char>; appending the type itself catches a
        // property declared as IEnumerable<T>, which GetInterfaces does not list. A type with
        // several IEnumerable<> interfaces takes whichever is found first.
        var enumerable = type != typeof(string)
            ? type.GetInterfaces().Append(type).FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>))
            : null;
        return enumerable?.GetGenericArguments()[0] ?? type;
    }
}
