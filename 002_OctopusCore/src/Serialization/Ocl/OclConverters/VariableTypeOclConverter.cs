/*
 * Converts a VariableType to and from one OCL attribute: writing puts its Value string under the
 * element name, and reading takes the attribute as a string and wraps it in a new VariableType.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A variable's type is one attribute holding the type's name, e.g. <c>type = "Sensitive"</c>,
    /// made back from its name when read.
    /// </summary>
    public class VariableTypeOclConverter : DefaultAttributeOclConverter
    {
        public override bool CanConvert(Type type) => type == typeof(VariableType);

        public override IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
        {
            // Without a property, the attribute is named after the value's own type name, as
            // formatted by the namer.
            var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
            return new[] { new OclAttribute(name, ((VariableType)value).Value) };
        }

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            var name = (string?)base.FromElement(context, typeof(string), element, null);
            // A null, empty or whitespace-only name reads back as null, not as a VariableType.
            return string.IsNullOrWhiteSpace(name) ? null : new VariableType(name);
        }
    }
}
