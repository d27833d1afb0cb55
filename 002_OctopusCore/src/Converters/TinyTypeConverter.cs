/*
 * Lets TypeConverter-based code turn a string into the TinyType wrapper TTinyType. Static setup
 * resolves the wrapper's underlying value type once per closed generic type. It also builds a
 * delegate that invokes the private generic Create through reflection, using TTinyType and that
 * value type. ConvertFrom rejects null, coerces the input to the underlying type, and then passes
 * it to the delegate.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using Octopus.TinyTypes;

namespace Octopus.Core.Converters
{
    public class TinyTypeConverter<TTinyType> : TypeConverter
    {
        /// <summary>
        /// This field is declared before CreateMethod because static initializers run in textual
        /// order and ConstructCreateMethod reads it.
        /// </summary>
        static readonly Type UnderlyingValueType = typeof(TTinyType).UnderlyingValueType();
        static readonly Func<object, TTinyType> CreateMethod = ConstructCreateMethod();
        
        static Func<object, TTinyType> ConstructCreateMethod()
        {
            var makeGenericMethod = typeof(TinyTypeConverter<TTinyType>)
                .GetMethod(nameof(Create), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!;
            var closedGenericMethod = makeGenericMethod.MakeGenericMethod(new[] {typeof(TTinyType), UnderlyingValueType});
            // Every conversion goes through MethodInfo.Invoke, which wraps any exception thrown by
            // Create in a TargetInvocationException.
            return value => (TTinyType)closedGenericMethod.Invoke(null, new[] {value})!;
        }
        
        public override bool CanConvertTo(ITypeDescriptorContext? context, Type? destinationType)
        {
            return destinationType == typeof(TTinyType);
        }
        
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type? sourceType)
        {
            return sourceType == typeof(string);
        }

        public override object? ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object? value)
        {
            if (value == null)
            {
                throw new ArgumentNullException(nameof(value));
            }
                
            var converted = CoerceValue(value);
            return CreateMethod(converted);
        }

        static object CoerceValue(object value)
        { 
            // Values already of the underlying type pass through unchanged. Guids are parsed from
            // their text because Convert.ChangeType does not produce Guids from strings. Every
            // other type goes through Convert.ChangeType.
            if (UnderlyingValueType == value.GetType())
            {
                return value;
            }

            if (UnderlyingValueType == typeof(Guid))
            {
                return Guid.Parse(value.ToString() ?? "");
            }

            return Convert.ChangeType(value, UnderlyingValueType);
        }

        static TResult Create<TResult, TWrapped>(TWrapped value)
            where TResult : TinyType<TWrapped>
            where TWrapped : IComparable
        {
            return TinyType<TWrapped>.Create<TResult>(value);
        }
    }
}
