/*
 * Converts an object to a requested type by trying strategies in a fixed order: direct assignment,
 * case-insensitive enum parsing from strings, TypeDescriptor converters for the target type and
 * then the source type, an implicit operator declared on the target, element-wise array
 * conversion, ToString, and string to Uri. All the generic overloads delegate to the non-generic
 * Convert. The TryConvert overloads catch any exception and return a default, while Convert<T>
 * lets exceptions through.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Octopus.Core.Infrastructure
{
    public static class AmazingConverter
    {
        public static T TryConvert<T>(object source)
        {
            if (source == null)
                return default(T);

            object converted;
            try
            {
                converted = Convert(source, typeof(T));
            }
            catch (Exception)
            {
                return default(T);
            }

            // When no strategy applies, Convert returns the source unchanged, so this type check
            // turns such a value into default(T) instead of raising a cast exception.
            return converted is T
                ? (T)converted
                : default(T);
        }

        public static T TryConvert<T>(object source, T defaultValue)
        {
            if (source == null)
                return defaultValue;

            object converted;
            try
            {
                converted = Convert(source, typeof(T));
            }
            catch (Exception)
            {
                return defaultValue;
            }
            return converted is T
                   ? (T)converted
                   : defaultValue;
        }

        public static TTargetType Convert<TTargetType>(object source)
        {
            var converted = Convert(source, typeof (TTargetType));

            return converted is TTargetType
                ? (TTargetType) converted
                : default(TTargetType);
        }

        public static object Convert(object source, Type targetType)
        {
            var targetTypeInfo = targetType.GetTypeInfo();

            // Null and DBNull become the type's default: a new zeroed value such as 0 for int, or
            // null for reference types.
            if (source == null || source == DBNull.Value)
            {
                return targetTypeInfo.IsValueType 
                    ? Activator.CreateInstance(targetType) 
                    : null;
            }

            var sourceType = source.GetType();

            if (targetTypeInfo.IsAssignableFrom(sourceType))
            {
                return source;
            }

            if (targetTypeInfo.IsEnum && sourceType == typeof(string))
            {
                // Matching ignores case, so "red" parses to a member named Red; an unknown name
                // throws.
                return Enum.Parse(targetType, (string)source, true);
            }

            // The target type's converter is asked first whether it can read the source type; the
            // source type's converter is tried only after that.
            var sourceConverter = TypeDescriptor.GetConverter(targetType);

            if (sourceConverter.CanConvertFrom(sourceType))
            {
                return sourceConverter.ConvertFrom(source);
            }

            var targetConverter = TypeDescriptor.GetConverter(sourceType);

            if (targetConverter.CanConvertTo(targetType))
            {
                return targetConverter.ConvertTo(source, targetType);
            }

            // Only the operator's name and return type are checked, not its parameter type, and
            // the first match is invoked.
            var implicitConverter = targetTypeInfo.GetMethods(
                    BindingFlags.Public
                    | BindingFlags.Static
                    | BindingFlags.DeclaredOnly)
                .FirstOrDefault(x =>
                    x.Name == "op_Implicit"
                    && targetTypeInfo.IsAssignableFrom(x.ReturnType));

            if (implicitConverter != null)
            {
                return implicitConverter.Invoke(null, new[] {source});
            }

            var sourceEnumerable = source as IEnumerable;

            // Each item converts recursively; for example, a List<string> of "1" and "2" converted
            // to int[] gives 1 and 2 through Int32's converter.
            if ((sourceEnumerable != null) && targetType.IsArray)
            {
                var itemValues = sourceEnumerable.Cast<object>().ToArray();
                var elementType = targetType.GetElementType();

                var targetArray = Array.CreateInstance(elementType, itemValues.Length);

                for (var valueIndex = 0; valueIndex < itemValues.Length; valueIndex++) {
                    var itemValue = itemValues[valueIndex];
                    var convertedItemValue = Convert(itemValue, elementType);
                    targetArray.SetValue(convertedItemValue, valueIndex);
                }

                return targetArray;
            }

            if (targetType == typeof(string))
            {
                return source.ToString();
            }

            if ((source as string) != null && (targetType == typeof (Uri)))
            {
                return new Uri((string) source);
            }

            return source;
        }
    }
}
