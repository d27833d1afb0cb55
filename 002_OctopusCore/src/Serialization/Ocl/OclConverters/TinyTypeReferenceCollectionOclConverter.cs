/*
 * Writes a ReferenceCollection of tiny types as a single OCL attribute whose value is the array of
 * the values each item wraps, and reads such an attribute back into a collection. Writing unwraps
 * every item through TinyTypeOclConverter.ValueOf. Reading empties the target collection through a
 * reflected Clear. It then passes each list entry to a TinyTypeOclConverter instance as a
 * one-value attribute and adds each non-null result through a reflected Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CalvaDor.MessageContracts;
using Octopus.Ocl;
using Octopus.Ocl.Converters;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A reference collection of tiny types (ReferenceCollection&lt;EnvironmentId&gt; and the like) is one
    /// attribute holding the list of the values they wrap: <c>environments = ["Environments-1"]</c>.
    /// Reading refills the collection the property holds, or makes a new one.
    /// </summary>
    public class TinyTypeReferenceCollectionOclConverter : IOclConverter
    {
        /// <summary>
        /// This is an instance field because FromValue is called on it once per list entry, while
        /// WrappedType and ValueOf are called statically.
        /// </summary>
        readonly TinyTypeOclConverter tinyTypeOclConverter = new();

        /// <summary>
        /// Accepts only a closed ReferenceCollection&lt;T&gt; for which
        /// TinyTypeOclConverter.WrappedType finds a wrapped type for T. The non-generic
        /// ReferenceCollection fails the IsGenericType test and is rejected.
        /// </summary>
        public bool CanConvert(Type type)
            => type.IsGenericType && type.GetGenericTypeDefinition() == typeof(ReferenceCollection<>) && TinyTypeOclConverter.WrappedType(type.GetGenericArguments()[0]) != null;

        public IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo propertyInfo, object value)
        {
            // With no property the name comes from the runtime type name. For a generic collection
            // the CLR name carries the arity suffix, e.g. ReferenceCollection`1, before the namer
            // formats it.
            var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
            var values = ((IEnumerable)value).Cast<object>().Select(TinyTypeOclConverter.ValueOf).ToArray();
            // When every value is a string the array is retyped as string[]. Otherwise, including
            // a mix of strings and other values, it stays object[]. An empty collection passes All
            // vacuously and so becomes an empty string[].
            object list = values.All(v => v is string) ? values.Cast<string>().ToArray() : values;
            yield return new OclAttribute(name, list);
        }

        public object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            // Only an attribute can hold the list, so any other element kind is refused here.
            if (element is not OclAttribute attribute)
                throw new OclException($"'{element.Name}' must be an attribute holding a list, not a block");

            var itemType = type.GetGenericArguments()[0];
            // Reusing currentValue keeps the instance the owning property already holds. The Clear
            // below then drops that instance's old items, so the file's list replaces them rather
            // than extending them. A new instance needs a parameterless constructor.
            var target = currentValue ?? Activator.CreateInstance(type)!;
            // Add is looked up by the exact item type. The null-forgiving operator means a missing
            // Add or Clear shows up as a NullReferenceException on Invoke.
            var add = type.GetMethod("Add", new[] { itemType })!;
            type.GetMethod("Clear", Type.EmptyTypes)!.Invoke(target, null);

            // string is matched before IEnumerable because a string is itself enumerable and would
            // otherwise be split into characters. For example "Environments-1" becomes a one-item
            // list, null becomes an empty list, and any other scalar is wrapped on its own.
            var values = attribute.Value switch
            {
                null => Array.Empty<object?>(),
                string single => new object?[] { single },
                IEnumerable many => many.Cast<object?>().ToArray(),
                var single => new[] { single }
            };
            foreach (var value in values)
            {
                // Each entry is wrapped in an attribute carrying the list's name, so the
                // single-value converter receives the same element name the file used.
                var item = tinyTypeOclConverter.FromValue(context, itemType, new OclAttribute(attribute.Name, value));
                // A null result is skipped, so such an entry drops out instead of adding null to
                // the collection.
                if (item != null)
                    add.Invoke(target, new[] { item });
            }

            return target;
        }

        /// <summary>
        /// A collection can only be written as a property value; converting one as a whole document
        /// always throws.
        /// </summary>
        public OclDocument ToDocument(OclConversionContext context, object obj)
            => throw new OclException($"A {obj.GetType().Name} cannot stand alone as an OCL document");
    }
}
