/*
 * These are immutable registrations that pair a model property with a scope name and a
 * description. The single-value form points at a string property, and the multi-value form points
 * at a ReferenceCollection property. The property is kept as an expression rather than a compiled
 * delegate.
 */
using System;
using System.Linq.Expressions;
using CalvaDor.MessageContracts;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    /// <summary>
    /// Used where the model holds at most one identifier for the scope.
    /// </summary>
    public class SingleValueScopePropertyRegistration<TModel> : ScopePropertyRegistration<TModel>
    {
        public SingleValueScopePropertyRegistration(Expression<Func<TModel, string>> property, string scope, string description) : base(scope, description)
        {
            Property = property;
        }

        public Expression<Func<TModel, string>> Property { get;}
    }

    /// <summary>
    /// Used where the model holds a collection of identifiers for the scope.
    /// </summary>
    public class MultiValueScopePropertyRegistration<TModel> : ScopePropertyRegistration<TModel>
    {
        public MultiValueScopePropertyRegistration(Expression<Func<TModel, ReferenceCollection>> property, string scope, string description) : base(scope, description)
        {
            Property = property;
        }

        public Expression<Func<TModel, ReferenceCollection>> Property { get; }
    }

    public class ScopePropertyRegistration<TModel>
    {
        public ScopePropertyRegistration(string scope, string description)
        {
            Scope = scope;
            Description = description;
        }

        /// <summary>
        /// Exposes the generic model type at run time, so registrations can be matched to models
        /// without generics.
        /// </summary>
        public Type ModelType => typeof(TModel);

        public string Scope { get; }

        public string Description { get; }
    }
}
