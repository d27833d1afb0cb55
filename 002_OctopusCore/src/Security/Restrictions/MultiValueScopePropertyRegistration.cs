/*
 * Registration for a model property that yields a ReferenceCollection of scope values, kept as an
 * expression alongside the base's scope name and description.
 */
using System;
using System.Linq.Expressions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Security.Restrictions
{
    public class MultiValueScopePropertyRegistration<TModel> : ScopePropertyRegistration<TModel>
    {
        public MultiValueScopePropertyRegistration(Expression<Func<TModel, ReferenceCollection>> property, string scope, string description) : base(scope, description)
        {
            Property = property;
        }

        public Expression<Func<TModel, ReferenceCollection>> Property { get; }
    }
}
