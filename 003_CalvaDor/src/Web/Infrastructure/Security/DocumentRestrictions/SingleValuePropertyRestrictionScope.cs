/*
 * Wraps a string property of a model as a scope, and reads it into a ScopedValue tagged with that
 * scope type.
 */
using System;
using System.Linq.Expressions;
using Nevermore;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class SingleValuePropertyRestrictionScope<TModel> : PropertyRestrictionScope where TModel : class
    {
        private readonly Func<TModel, string> getValue;

        public  SingleValuePropertyRestrictionScope(Expression<Func<TModel, string>> property, PermissionScopeType scope) : base(property)
        {
            Scope = scope;
            // The expression is compiled once here, so each read calls the delegate instead of
            // compiling again.
            getValue = property.Compile();
        }

        public PermissionScopeType Scope { get; }

        public ScopedValue<string> GetPropertyValueFrom(TModel model)
        {
            // The value may be null; null values are filtered out later during grouping.
            return new ScopedValue<string>(Scope, getValue(model));
        }
    }
}
