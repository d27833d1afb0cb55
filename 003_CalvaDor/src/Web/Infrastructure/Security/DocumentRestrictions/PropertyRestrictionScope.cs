/*
 * Resolves a property selector expression to its PropertyInfo at construction, so subclasses can
 * expose which model property a scope reads. Invalid selectors therefore fail when the scope is
 * created, not when it is used.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public abstract class PropertyRestrictionScope
    {
        protected PropertyRestrictionScope(Expression property)
        {
            Property = GetPropertyInfo(property);
        }

        public PropertyInfo Property { get; }

        private PropertyInfo GetPropertyInfo(Expression property)
        {
            if (!(GetMemberInfo(property) is PropertyInfo propertyInfo))
            {
                throw new InvalidOperationException($"Expression {property} must point to a property.");
            }

            return propertyInfo;
        }

        private MemberInfo GetMemberInfo(Expression member)
        {
            if (!(member is LambdaExpression lambda))
                throw new ArgumentException("Not a lambda expression", nameof(member));

            // Accepts x => x.Prop directly, and also a Convert node that wraps a member access;
            // anything else, such as a method call, throws ArgumentException. A field access
            // passes here but is then rejected by GetPropertyInfo with InvalidOperationException.
            var memberExpression = lambda.Body.NodeType switch
            {
                ExpressionType.Convert => ((UnaryExpression) lambda.Body).Operand as MemberExpression,
                ExpressionType.MemberAccess => lambda.Body as MemberExpression,
                _ => null
            };

            if (memberExpression == null)
            {
                throw new ArgumentException("Not a member access", nameof(member));
            }

            return memberExpression.Member;
        }
    }
}
