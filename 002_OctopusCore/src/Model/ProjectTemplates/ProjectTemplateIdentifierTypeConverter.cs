/*
 * Lets TypeConverter-based code turn a string into a ProjectTemplateIdentifier by delegating to
 * its Parse method.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace Octopus.Core.Model.ProjectTemplates
{
    public class ProjectTemplateIdentifierTypeConverter: TypeConverter
    {
        public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
        {
            return destinationType == typeof(ProjectTemplateIdentifier);
        }

        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value)
        {
            // Any non-string value, null included, throws ArgumentNullException; badly formed
            // strings surface the FormatException from Parse.
            if (value is not string input)
            {
                throw new ArgumentNullException(nameof(value));
            }

            return ProjectTemplateIdentifier.Parse(input, culture);
        }
    }
}
