using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Extensions;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Variables;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A properties dictionary is one attribute holding a map of the property names to their text:
    /// <c>properties = { "Octopus.Action.Script.Syntax" = "Bash" }</c>. Read values are not
    /// sensitive; a sensitive value is written only when it is a variable expression, as a literal
    /// secret would end up in the text file.
    /// </summary>
    public class PropertiesDictionaryOclConverter : DefaultDictionaryOclConverter
    {
        public override bool CanConvert(Type type) => type == typeof(PropertiesDictionary);

        public override IEnumerable<IOclElement> ToElements(OclConversionContext context, PropertyInfo? propertyInfo, object value)
        {
            var properties = (PropertiesDictionary)value;
            var sensitive = properties.Where(p => p.Value != null && p.Value.IsSensitive && p.Value.HasValue && !p.Value.Value.IsAnOctostacheExpression())
                .Select(p => p.Key)
                .ToList();
            if (sensitive.Any())
                throw new OclException("The properties '" + string.Join(",", sensitive) + "' are sensitive and are not variable declarations, which is not currently supported");

            var name = propertyInfo != null ? context.GetElementName(propertyInfo) : context.Namer.FormatName(value.GetType().Name);
            var map = properties.ToDictionary(p => p.Key, p => (object?)p.Value?.Value);
            yield return new OclAttribute(name, map);
        }

        public override object? FromElement(OclConversionContext context, Type type, IOclElement element, object? currentValue)
        {
            var read = (IDictionary)base.FromElement(context, typeof(Dictionary<string, string>), element, null)!;
            var target = currentValue as PropertiesDictionary ?? new PropertiesDictionary();
            target.Clear();
            foreach (DictionaryEntry entry in read)
                target[(string)entry.Key] = new PropertyValue((string)entry.Value!);
            return target;
        }
    }
}
