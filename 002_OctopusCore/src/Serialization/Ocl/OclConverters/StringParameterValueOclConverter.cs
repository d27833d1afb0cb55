/*
 * Reads and writes a parameter value block whose one label is the parameter name and whose only
 * attribute is value. On reading, CreateInstance builds the object from the first label and the
 * value attribute. SetLabels requires exactly one label and sets the name from it, and
 * SetProperties only rejects extra elements. On writing, the name must not be blank, and the
 * overridden property lists limit the block to Name as its label and Value as its body.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Octopus.Core.Model.Projects;
using Octopus.Ocl;
using Octopus.Ocl.Converters;
using Octopus.Ocl.Namers;

namespace Octopus.Core.Serialization.Ocl.OclConverters
{
    /// <summary>
    /// A string parameter value is a block labelled with the parameter name, holding its value:
    /// <c>parameter_values "Region" { value = "eu-west-1" }</c>.
    /// </summary>
    public class StringParameterValueOclConverter : DefaultBlockOclConverter
    {
        static readonly IOclNamer namer = new SnakeCaseOclNamer();

        public override bool CanConvert(Type type) => type == typeof(StringParameterValue);

        protected override object CreateInstance(Type type, IOclElement oclElement)
        {
            var block = (OclBlock)oclElement;
            // A block with no labels gets an empty name here rather than failing.
            var name = block.Labels.Any() ? block.Labels[0] : string.Empty;
            var valueName = namer.FormatName(nameof(StringParameterValue.Value));
            // A missing value reads as an empty one; numbers and flags keep their text.
            var value = block.SingleOrDefault(e => e.Name == valueName) is OclAttribute { Value: { } valueFromElement }
                ? valueFromElement is OclStringLiteral literal ? literal.Value : valueFromElement.ToString()
                : string.Empty;
            // When the literal or the ToString result is null, the fallback still keeps Value as
            // an empty string.
            return new StringParameterValue(name, value ?? string.Empty);
        }

        protected override IOclElement ConvertInternal(OclConversionContext context, PropertyInfo? propertyInfo, object obj)
        {
            // A blank or whitespace name is refused before writing, because the name becomes the
            // block's label.
            if (string.IsNullOrWhiteSpace(((StringParameterValue)obj).Name))
                throw new OclException("A parameter value must have a name");
            return base.ConvertInternal(context, propertyInfo, obj);
        }

        protected override void SetLabels(Type type, OclBlock block, object target)
        {
            // Zero labels, or more than one as in parameter_values "A" "B" { ... }, raise
            // OclException.
            if (block.Labels.Count != 1)
                throw new OclException("The block for a parameter value must contain only one label, the name of the parameter");
            ((StringParameterValue)target).Name = block.Labels[0];
        }

        /// <summary>
        /// Only Name is written as a label and only Value as an attribute, whatever other
        /// properties StringParameterValue has.
        /// </summary>
        protected override IEnumerable<PropertyInfo> GetLabelProperties(Type type)
            => new[] { typeof(StringParameterValue).GetProperty(nameof(StringParameterValue.Name))! };

        protected override IEnumerable<PropertyInfo> GetProperties(Type type)
            => new[] { typeof(StringParameterValue).GetProperty(nameof(StringParameterValue.Value))! };

        protected override void SetProperties(OclConversionContext context, Type type, IEnumerable<IOclElement> elements, object target)
        {
            // The value is read in CreateInstance; anything else in the block is an error.
            var valueName = namer.FormatName(nameof(StringParameterValue.Value));
            // Example: a block that holds value and default_value is rejected, and the message
            // lists 'default_value'.
            var other = elements.Where(e => e.Name != valueName).Select(e => $"'{e.Name}'").ToList();
            if (other.Any())
                throw new OclException($"A parameter value holds only a value, found {string.Join(", ", other)}");
        }
    }
}
