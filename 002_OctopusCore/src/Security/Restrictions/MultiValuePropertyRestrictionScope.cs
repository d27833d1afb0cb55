/*
 * Turns a model's set-valued property into a ScopedValue of strings tagged with a permission scope
 * type. The base stores the scope and passes the property expression to PropertyRestrictionScope.
 * Each subclass compiles the expression once in its constructor. On each call, a subclass reads
 * the set, drops null, empty and whitespace entries, and copies the rest into an array. The
 * two-parameter version first converts each key with ToString.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public abstract class MultiValuePropertyRestrictionScopeBase<TModel> : PropertyRestrictionScope where TModel : class
    {
        public PermissionScopeType Scope { get; }

        protected MultiValuePropertyRestrictionScopeBase(Expression property, PermissionScopeType scope) : base(property)
        {
            Scope = scope;
        }
        /// <summary>
        /// Each subclass returns a fresh array snapshot, so later changes to the model's set do not
        /// change the returned value.
        /// </summary>
        public abstract ScopedValue<IEnumerable<string>> GetPropertyValueFrom(TModel model);
    }

    public class MultiValuePropertyRestrictionScope<TModel> : MultiValuePropertyRestrictionScopeBase<TModel> where TModel : class
    {
        private readonly Func<TModel, IReadOnlySet<string>> getValue;

        public MultiValuePropertyRestrictionScope(Expression<Func<TModel, IReadOnlySet<string>>> property, PermissionScopeType scope) : base(property, scope)
        {
            // Compiled once here so that each GetPropertyValueFrom call runs a delegate instead of
            // rebuilding one from the expression.
            getValue = property.Compile();
        }

        public override ScopedValue<IEnumerable<string>> GetPropertyValueFrom(TModel model)
        {
            // For example, a set {"a", "", " "} gives a scoped value holding only ["a"].
            return new ScopedValue<IEnumerable<string>>(Scope, getValue(model)
                                                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                                                .ToArray());
        }
    }


    public class MultiValuePropertyRestrictionScope<TModel, TReferenceKey> : MultiValuePropertyRestrictionScopeBase<TModel> where TModel : class where TReferenceKey : class
    {
        private readonly Func<TModel, IReadOnlySet<TReferenceKey>> getValue;

        public MultiValuePropertyRestrictionScope(Expression<Func<TModel, IReadOnlySet<TReferenceKey>>> property, PermissionScopeType scope) : base(property, scope)
        {
            getValue = property.Compile();
        }

        public override ScopedValue<IEnumerable<string>> GetPropertyValueFrom(TModel model)
        {
            // ToString runs before the blank filter, so a key whose string form is empty or
            // whitespace is dropped.
            return new ScopedValue<IEnumerable<string>>(Scope, getValue(model)
                                                                .Select(x => x.ToString())
                                                                .Where(x => !string.IsNullOrWhiteSpace(x))
                                                                .ToArray());
        }
    }
}
