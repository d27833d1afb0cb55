/*
 * Pairs a property selector with a permission scope type so that a single scope value can be read
 * from a model. Each concrete class compiles the expression once in its constructor. For each
 * model it turns the result into a ScopedValue<string> tagged with the scope, or returns null when
 * the value is null, empty or whitespace.
 */
using System;
using System.Linq.Expressions;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions;

public abstract class SingleValuePropertyRestrictionScopeBase<TModel> : PropertyRestrictionScope where TModel : class
{
    protected SingleValuePropertyRestrictionScopeBase(
        Expression property,
        PermissionScopeType scope)
        : base(property)
    {
        Scope = scope;
    }

    public PermissionScopeType Scope { get; }

    public abstract ScopedValue<string>? GetPropertyValueFrom(TModel model);
}

public class SingleValuePropertyRestrictionScope<TModel> : SingleValuePropertyRestrictionScopeBase<TModel> where TModel : class
{
    private readonly Func<TModel, string> getValue;

    public SingleValuePropertyRestrictionScope(Expression<Func<TModel, string>> property, PermissionScopeType scope) 
        : base(property, scope)
    {
        getValue = property.Compile();
    }

    public override ScopedValue<string>? GetPropertyValueFrom(TModel model)
    {
        var value = getValue(model);

        if (string.IsNullOrWhiteSpace(value)) return null;
        return new ScopedValue<string>(Scope, value);
    }
}

public class SingleValuePropertyRestrictionScope<TModel, TId> : SingleValuePropertyRestrictionScopeBase<TModel> where TModel : class
{
    private readonly Func<TModel, TId> getValue;

    public SingleValuePropertyRestrictionScope(Expression<Func<TModel, TId>> property, PermissionScopeType scope) 
        : base(property, scope)
    {
        getValue = property.Compile();
    }

    public override ScopedValue<string>? GetPropertyValueFrom(TModel model)
    {
        // The typed ID is turned into text with ToString, and a null ID short-circuits to a null
        // string. An unset ID and an ID whose text is "  " therefore both give no scope value.
        var value = (getValue(model)?.ToString());

        if (string.IsNullOrWhiteSpace(value)) return null;
        return new ScopedValue<string>(Scope, value);
    }
}
