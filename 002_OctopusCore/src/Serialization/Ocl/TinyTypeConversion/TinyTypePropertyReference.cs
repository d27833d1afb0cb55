/*
 * Wraps one TinyType property on an object, identified by its path, so its value can be read as a
 * string and replaced with a new TinyType of the property's declared type. Convert passes the
 * current value and that type to the conversion function and then either stores the result or
 * returns a single failure.
 */
using System;
using System.Reflection;
using Octopus.TinyTypes;

namespace Octopus.Core.Serialization.Ocl.TinyTypeConversion
{
    public class TinyTypePropertyReference : ITinyTypeReference
    {
        readonly string path;
        readonly PropertyInfo property;
        readonly object obj;

        public TinyTypePropertyReference(string path, PropertyInfo property, object obj)
        {
            this.path = path;
            this.property = property;
            this.obj = obj;
        }

        public Type TinyType => property.PropertyType;

        public MappingFailure[] Convert(TinyTypeConversionFunc conversionFunc)
        {
            var value = GetValue();

            // A null property value means there is nothing to convert and no failure.
            if (value == null)
                return Array.Empty<MappingFailure>();

            if (conversionFunc(TinyType, value) is not SuccessfulTinyTypeConversionResult conversionResult)
            {
                var error = new MappingFailure(value, path);
                return new[] {error};
            }

            // Create builds an instance of the property's declared TinyType from the converted
            // string, so the setter receives the right type.
            var newTinyType = TinyType<string>.Create(TinyType, conversionResult.NewValue);
            property.SetValue(obj, newTinyType);

            return Array.Empty<MappingFailure>();
        }

        public string GetValue() => property.GetValue(obj)?.ToString();

        /// <summary>
        /// Update skips the conversion function and stores the given string directly as the
        /// property's TinyType.
        /// </summary>
        public void Update(string newVal)
        {
            var newTinyType = TinyType<string>.Create(TinyType, newVal);
            property.SetValue(obj, newTinyType);
        }
    }
}
