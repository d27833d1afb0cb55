/*
 * Reads a ReferenceCollection property from a model and pairs its values with a permission scope
 * type. The selector is compiled once in the constructor, after the base class has checked that it
 * targets a property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using CalvaDor.MessageContracts;
using Octopus.Core.Security.Permissions;

namespace CalvaDor.Web.Infrastructure.Security.DocumentRestrictions
{
    public class MultiValuePropertyRestrictionScope<TModel> : PropertyRestrictionScope where TModel : class
    {
        readonly Func<TModel, ReferenceCollection> getValue;

        public MultiValuePropertyRestrictionScope(Expression<Func<TModel, ReferenceCollection>> property, PermissionScopeType scope) : base(property)
        {
            Scope = scope;
            getValue = property.Compile();
        }

        public PermissionScopeType Scope { get; }

        public ScopedValue<IEnumerable<string>> GetPropertyValueFrom(TModel model)
        {
            return new ScopedValue<IEnumerable<string>>(Scope, getValue(model).ToArray());
        }
    }
}
