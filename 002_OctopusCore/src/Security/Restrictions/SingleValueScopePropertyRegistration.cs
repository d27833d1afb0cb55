/*
 * Registration for a model property that yields one scope value as a string, kept as an expression
 * alongside the scope name and description from the base.
 */
using System;
using System.Linq.Expressions;

namespace Octopus.Core.Security.Restrictions
{
    public class SingleValueScopePropertyRegistration<TModel> : ScopePropertyRegistration<TModel>
    {
        public SingleValueScopePropertyRegistration(Expression<Func<TModel, string>> property, string scope, string description) : base(scope, description)
        {
            Property = property;
        }

        public Expression<Func<TModel, string>> Property { get; }
    }
}
