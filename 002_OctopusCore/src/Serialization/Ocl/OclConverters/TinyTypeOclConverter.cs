using System;
using System.Collections.Generic;
using System.Reflection;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A tiny type (an id, slug or name wrapped in its own type) is written as the value it wraps,
    /// <c>project = "Projects-1"</c>, and read back through the tiny type's one-argument constructor.
    /// </summary>
    public class TinyTypeOclConverter : DefaultAttributeOclConverter
    {
        public override bool CanConvert(Type type) => WrappedType(type) != null;

        public override IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
        {
            var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
            yield return new OclAttribute(name, ValueOf(value));
        }

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            if (element is not OclAttribute attribute)
                throw new OclException($"'{element.Name}' must be an attribute (name = value), not a block");
            return FromValue(context, type, attribute);
        }

        /// <summary>The T of the TinyType&lt;T&gt; the type derives from, or null for any other type.</summary>
        internal static Type? WrappedType(Type type)
        {
            for (var current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                if (current.IsGenericType && current.GetGenericTypeDefinition() == typeof(TinyType<>))
                    return current.GetGenericArguments()[0];
            }

            return null;
        }

        internal static object? ValueOf(object tinyType)
            => tinyType.GetType().GetProperty(nameof(TinyType<string>.Value))!.GetValue(tinyType);

        /// <summary>The tiny type made from the plain value an attribute holds (null stays null).</summary>
        internal object? FromValue(OclConversionContext context, Type tinyType, OclAttribute attribute)
        {
            if (attribute.Value is null)
                return null;
            var wrapped = WrappedType(tinyType) ?? throw new OclException($"{tinyType.Name} is not a tiny type");
            var inner = base.FromElement(context, wrapped, attribute, null);
            return typeof(TinyType<>).MakeGenericType(wrapped)
                .GetMethod(nameof(TinyType<string>.Create), BindingFlags.Public | BindingFlags.Static, new[] { typeof(Type), wrapped })!
                .Invoke(null, new[] { tinyType, inner });
        }
    }
}
