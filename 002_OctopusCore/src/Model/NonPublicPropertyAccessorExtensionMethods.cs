/*
 * Sets property or field values through reflection, including ones without a public setter. Each
 * public entry point turns a lambda such as x => x.Name into a property name, resolves that name
 * to a PropertyInfo on T or on the runtime type, and writes the value. When no usable setter
 * exists, the object overloads fall back to the auto-property's backing field. The tiny-type
 * overloads convert between the wrapper and its string before writing.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.TinyTypes;

namespace Octopus.Core.Model
{
    public static class NonPublicPropertyAccessorExtensionMethods
    {
        /// <summary>
        /// Resolves the property on the static type T. A setter hidden in a base class is still
        /// found through TryGetSettableVariant.
        /// </summary>
        public static T WithPropertyValue<T>(this T target, Expression<Func<T, object>> expression, object value) where T : class
        {
            var propertyInfo = GetProperty<T>(ExtractPropertyName(expression));
            return WithPropertyValue(target, expression, value, propertyInfo);
        }

        public static T WithPropertyValueOnTargetType<T>(this T target, Expression<Func<T, object>> expression, object value) where T : class
        {
            // Resolves the name against the runtime type of target rather than T, so a property
            // redeclared on a derived type is the one that gets set.
            var propertyName = ExtractPropertyName(expression);
            var targetType = target.GetType();
            var propertyInfo = GetProperty(targetType, propertyName);
            return WithPropertyValue(target, expression, value, propertyInfo);
        }

        /// <summary>
        /// Uses the setter when the resolved property has one, and otherwise writes the backing
        /// field by name, so get-only auto-properties can still be set.
        /// </summary>
        static T WithPropertyValue<T>(T target, Expression<Func<T, object>> expression, object value, PropertyInfo propertyInfo) where T : class
        {
            // value could be a scalar, or an array of objects, so lets just use reflection to set the field or array of fields directly
            if (propertyInfo.SetMethod != null)
                propertyInfo.SetValue(target, value);
            else
                target.ReflectionSetPropertyBackingFieldValue(expression, value);
            return target;
        }

        /// <summary>
        /// Stores the id's string Value, not the wrapper, into a string property. The property must
        /// be writable, because this overload has no backing-field fallback.
        /// </summary>
        public static T WithPropertyValue<T, TId>(this T target, Expression<Func<T, string>> expression, TId value) where TId : CaseInsensitiveStringTinyType
        {
            var propertyName = ExtractPropertyName(expression);
            var propertyInfo = GetProperty<T>(propertyName);

            propertyInfo.SetValue(target, value.Value);
            return target;
        }

        /// <summary>
        /// Does the reverse of the overload above: it wraps the raw string into a TKey via
        /// TinyType&lt;string&gt;.Create before setting the tiny-type property.
        /// </summary>
        public static T WithPropertyValue<T, TKey>(this T target, Expression<Func<T, TKey>> expression, string value) where TKey : CaseInsensitiveStringTinyType
        {
            var propertyName = ExtractPropertyName(expression);
            var propertyInfo = GetProperty<T>(propertyName);

            propertyInfo.SetValue(target, TinyType<string>.Create<TKey>(value));
            return target;
        }

        public static void ReflectionSetPropertyBackingFieldValue<T, TKey>(this T target, Expression<Func<T, TKey>> expression, object value) where T : class
        {
            var propertyName = ExtractPropertyName(expression);
            // Auto-properties keep their value in a hidden field named like <Name>k__BackingField,
            // so for example Id maps to <Id>k__BackingField.
            var fieldName = $"<{propertyName}>k__BackingField";
            target.ReflectionSetFieldValue(fieldName, value);
        }

        public static void ReflectionSetFieldValue(this object o, string fieldName, object value)
        {
            var type = o.GetType();
            // Searches the runtime type's public and non-public instance fields. A missing field
            // throws InvalidOperationException rather than being ignored.
            var field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy | BindingFlags.GetField);
            if (field == null)
                throw new InvalidOperationException($"Failed to find field {fieldName} on type {type.FullName}");
            field.SetValue(o, value);
        }

        static string ExtractPropertyName(LambdaExpression expression)
        {
            // A lambda returning object wraps a value-type member in a conversion, so x => x.Count
            // becomes Convert(x.Count) and the unary branch unwraps it. Any other body, such as a
            // method call, is rejected.
            if (expression.Body is MemberExpression memberExpression) return memberExpression.Member.Name;
            if (expression.Body is UnaryExpression unaryExpression && unaryExpression.Operand is MemberExpression operandExpression)
                return operandExpression.Member.Name;
            throw new NotSupportedException("Expression type not supported.");
        }

        // Slightly more forgiving property retrieval code - does not throw if the property doesn't exist on the type
        public static PropertyInfo TryGetSettableProperty(this Type t, string propertyName, BindingFlags bindingFlags)
        {
            // Also returns null when the property exists but has no writable variant, unlike
            // GetProperty, which falls back to the read-only property.
            var property = t.GetProperty(propertyName, bindingFlags);
            if (property == null) return null;

            return property.TryGetSettableVariant(bindingFlags);
        }

        static PropertyInfo GetProperty<T>(string propertyName)
        {
            return GetProperty(typeof(T), propertyName);
        }

        static PropertyInfo GetProperty(Type t, string propertyName)
        {
            var bindingFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            var property = t.GetProperty(propertyName, bindingFlags);

            if (property == null)
                throw new Exception("Property " + propertyName + " not found");

            // Falls back to the read-only property so the private WithPropertyValue can see that
            // SetMethod is null and write the backing field instead.
            return property.TryGetSettableVariant(bindingFlags) ?? property;
        }

        static PropertyInfo TryGetSettableVariant(this PropertyInfo property, BindingFlags bindingFlags)
        {
            if (property.CanWrite)
                return property;

            // A property declared on a base type but reached through a derived type can report
            // CanWrite as false when its setter is private. Asking the declaring type again
            // exposes that setter.
            if (property.DeclaringType != null && property.DeclaringType != property.ReflectedType)
            {
                var inheritedProperty = property.DeclaringType.GetProperty(property.Name, bindingFlags);

                return inheritedProperty != null && inheritedProperty.CanWrite
                    ? inheritedProperty
                    : null;
            }

            return null;
        }
    }
}
