/*
 * Builds LINQ predicate trees over model properties for restriction filters: constant true and
 * false predicates, equality against a value, collection membership and collection emptiness. It
 * also provides a fluent builder that accumulates predicates with AND and OR. A value headed for a
 * tiny-typed property or element is first wrapped in that tiny type through reflection, so the
 * comparison uses matching types. Reference collection properties are handled separately:
 * non-generic ones are treated as holding strings, and emptiness is tested with an IsEmpty helper
 * call instead of Count.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence.Database.Extensions.ReferenceCollections;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using Octopus.TinyTypes;

namespace Octopus.Core.Security.Restrictions
{
    /// <summary>
    /// Expression starts as null. Each And or Or call combines the given predicate with what has
    /// accumulated so far, in call order, and returns the same builder for chaining.
    /// </summary>
    public class RestrictionExpressionBuilder<T> where T : class
    {
        public Expression<Func<T, bool>> Expression { get; private set; }

        public RestrictionExpressionBuilder<T> And(Expression<Func<T, bool>> expression)
        {
            Expression = Expression.CombineWithAnd(expression);
            return this;
        }

        public RestrictionExpressionBuilder<T> Or(Expression<Func<T, bool>> expression)
        {
            Expression = Expression.CombineWithOr(expression);
            return this;
        }
    }

    public static class RestrictionExpressions
    {
        public static Expression<Func<T, bool>> MatchAll<T>()
        {
            return x => true;
        }

        public static Expression<Func<T, bool>> MatchNone<T>()
        {
            return x => false;
        }

        /// <summary>
        /// Builds x =&gt; x.Prop == value with the value as a constant. A non-null value for a
        /// tiny-typed property is converted to that tiny type first, while null is passed through
        /// unchanged.
        /// </summary>
        public static Expression<Func<TModel, bool>> CreateEqualsExpression<TModel>(PropertyInfo propertyInfo, object value)
        {
            var propertyType = propertyInfo.PropertyType;

            if (value != null && propertyType.IsTinyType())
            {
                value = CreateTinyType(propertyType, value);
            }

            var parameter = Expression.Parameter(typeof(TModel), "x");
            var lambda = Expression.Lambda<Func<TModel, bool>>(Expression.Equal(Expression.Property(parameter, propertyInfo), Expression.Constant(value)), parameter);
            return lambda;
        }

        public static Expression<Func<TModel, bool>> CreateContainsExpression<TModel>(PropertyInfo propertyInfo, object value)
        {
            var propertyType = propertyInfo.PropertyType;

            // Only IReadOnlyCollection<> implementations are accepted, because the element type
            // and the Contains method are both read from the property type.
            if (!propertyType.IsAssignableToOpenGeneric(typeof(IReadOnlyCollection<>)))
            {
                throw new NotSupportedException("Cannot create a \"Contains\" expression for types that do not implement IReadOnlyCollection<>");
            }

            var parameter = Expression.Parameter(typeof(TModel), "x");
            // Reference collections are treated as holding strings; otherwise the property type
            // must have exactly one generic argument, or Single throws.
            var collectionType = IsReferenceCollection(propertyType)
                ? typeof(string)
                : propertyType.GenericTypeArguments.Single();

            if (value != null && collectionType.IsTinyType())
            {
                value = CreateTinyType(collectionType, value);
            }

            // Calls the property type's own Contains overload that takes the element type, e.g. x
            // => x.Ids.Contains("p1") for a string-element collection.
            var lambda = Expression.Lambda<Func<TModel, bool>>(
                Expression.Call(
                    Expression.Property(parameter, propertyInfo),
                    propertyType.GetMethod("Contains", new[] { collectionType }),
                    Expression.Constant(value)),
                parameter);

            return lambda;
        }

        /// <summary>
        /// Three shapes are checked in order: generic reference collections, then non-generic
        /// reference collections, then any other IReadOnlyCollection&lt;T&gt;, which is tested with
        /// Count == 0.
        /// </summary>
        public static Expression<Func<TModel, bool>> CreateIsEmptyExpression<TModel>(PropertyInfo propertyInfo)
        {
            var propertyType = propertyInfo.PropertyType;

            if (!propertyType.IsAssignableToOpenGeneric(typeof(IReadOnlyCollection<>)))
            {
                throw new NotSupportedException("Cannot create an \"IsEmpty\" expression for types that do not implement IReadOnlyCollection<>");
            }

            var parameter = Expression.Parameter(typeof(TModel), "x");

            // A generic reference collection calls ReferenceCollectionIsEmptyFunction.IsEmpty
            // closed over its own element type, instead of the string used for the non-generic
            // kind below.
            if (IsGenericReferenceCollection(propertyType, out var elementType))
            {
                var isEmptyExpression = Expression.Lambda<Func<TModel, bool>>(
                    Expression.Call(
                        typeof(ReferenceCollectionIsEmptyFunction).GetMethod(nameof(ReferenceCollectionIsEmptyFunction.IsEmpty))!
                            .MakeGenericMethod(elementType),
                        Expression.Property(parameter, propertyInfo)),
                    parameter);

                return isEmptyExpression;
            }

            if (IsReferenceCollection(propertyType))
            {
                var isEmptyExpression = Expression.Lambda<Func<TModel, bool>>(
                    Expression.Call(
                        typeof(ReferenceCollectionIsEmptyFunction).GetMethod(nameof(ReferenceCollectionIsEmptyFunction.IsEmpty))!
                            .MakeGenericMethod(typeof(string)),
                        Expression.Property(parameter, propertyInfo)),
                    parameter);

                return isEmptyExpression;
            }

            {
                // Uses the property type itself when it is IReadOnlyCollection<T>, otherwise the
                // first such interface it implements, so Count is bound through that interface.
                var readOnlyCollectionType = propertyType.IsGenericType && propertyType.GetGenericTypeDefinition() == typeof(IReadOnlyCollection<>)
                    ? propertyType
                    : propertyType.GetInterfaces().First(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IReadOnlyCollection<>));
                var isEmptyExpression = Expression.Lambda<Func<TModel, bool>>(
                    Expression.Equal(
                        Expression.Property(Expression.Property(parameter, propertyInfo), readOnlyCollectionType.GetProperty(nameof(IReadOnlyCollection<string>.Count))!),
                        Expression.Constant(0)),
                    parameter);

                return isEmptyExpression;
            }
        }
        
        /// <summary>
        /// Looks up the static TinyType&lt;inner&gt;.Create(Type, object), where inner is the
        /// runtime type of value, and invokes it with the target tiny type. It throws when no such
        /// method is found.
        /// </summary>
        static object CreateTinyType(Type tinyTypeType, object value)
        {
            var innerType = value.GetType();
            var tinyTypeCreateMethod = typeof(TinyType<>).MakeGenericType(innerType).GetMethod("Create", BindingFlags.Public | BindingFlags.Static, new[] { typeof(Type), typeof(object) });
            if (tinyTypeCreateMethod == null)
            {
                throw new Exception("Cannot create TinyType " + tinyTypeType.Name + ", couldn't find Create method.");
            }

            return tinyTypeCreateMethod.Invoke(null, new object[] { tinyTypeType, value });
        }
        
        static bool IsReferenceCollection(Type type)
        {
            return type.IsAssignableTo(typeof(ReferenceCollection)) || type.IsAssignableTo(typeof(ReadOnlyReferenceCollection));
        }
        
        /// <summary>
        /// True only for types assignable to a generic reference collection that themselves carry
        /// exactly one generic argument; in every other case elementType is set to null.
        /// </summary>
        static bool IsGenericReferenceCollection(Type type, [NotNullWhen(true)] out Type elementType)
        {
            if (type.IsAssignableToOpenGeneric(typeof(ReferenceCollection<>)) || type.IsAssignableToOpenGeneric(typeof(ReadOnlyReferenceCollection<>)))
            {
                if (type.GenericTypeArguments.Length == 1)
                {
                    elementType = type.GenericTypeArguments.Single();
                    return true;
                }
            }
            
            elementType = null;
            return false;
        }
    }
}
