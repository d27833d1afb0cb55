/*
 * Collects, through a fluent chain, the model properties that hold a document's project, project
 * group, environment and tenant scopes, and returns them as one Scopes object. Build hands the
 * builder to a caller-supplied definition. Each scoping method records its property expression
 * under a permission scope type in the shared scopes field and returns the builder so calls chain.
 * Single-value selectors go to AddSingleScopeProperty and set selectors to AddMultiScopeProperty.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions;

public class ScopesBuilder<TDocument, TKey> : IScopingOptions<TDocument, TKey> where TDocument : class, IId<TKey>, IMayHaveSpace
{
    /// <summary>
    /// Created once per builder and changed by every scoping call. Build returns this same
    /// instance, so a second Build on one builder adds to the first result rather than starting
    /// fresh.
    /// </summary>
    private readonly Scopes<TDocument, TKey> scopes;

    public ScopesBuilder()
    {
        scopes = Scopes<TDocument, TKey>.Initialize();
    }

    public Scopes<TDocument, TKey> Build(Func<IScopeTo<TDocument, TKey>, IScopeTo<TDocument, TKey>> scopesDefinition)
    {
        // The definition's return value is ignored; only the calls it makes on this builder
        // matter. For example, s => s.Project(d => d.ProjectId).Tenant(d => d.TenantId) leaves two
        // single-value properties, one under Projects and one under Tenants.
        scopesDefinition(this);
        return scopes;
    }

    public IScopeTo<TDocument, TKey> Project(Expression<Func<TDocument, ProjectId>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Projects);
        return this;
    }
    public IScopeTo<TDocument, TKey> Project(Expression<Func<TDocument, string>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Projects);
        return this;
    }

    public IScopeTo<TDocument, TKey> Projects(Expression<Func<TDocument, IReadOnlySet<ProjectId>>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Projects);
        return this;
    }
    public IScopeTo<TDocument, TKey> ProjectGroup(Expression<Func<TDocument, string>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.ProjectGroups);
        return this;
    }
    public IScopeTo<TDocument, TKey> ProjectGroups(Expression<Func<TDocument, IReadOnlySet<string>>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.ProjectGroups);
        return this;
    }

    public IScopeTo<TDocument, TKey> Environment(Expression<Func<TDocument, string>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Environments);
        return this;
    }
    public IScopeTo<TDocument, TKey> Environment(Expression<Func<TDocument, DeploymentEnvironmentId>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Environments);
        return this;
    }
    public IScopeTo<TDocument, TKey> Environments(Expression<Func<TDocument, IReadOnlySet<DeploymentEnvironmentId>>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Environments);
        return this;
    }
    public IScopeTo<TDocument, TKey> Tenant(Expression<Func<TDocument, string>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Tenants);
        return this;
    }
    public IScopeTo<TDocument, TKey> Tenant(Expression<Func<TDocument, TenantId>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Tenants);
        return this;
    }
    public IScopeTo<TDocument, TKey> Tenants(Expression<Func<TDocument, IReadOnlySet<TenantId>>> modelProperty)
    {
        AddScopeProperty(modelProperty, PermissionScopeType.Tenants);
        return this;
    }

    /// <summary>
    /// Adds nothing, leaving the scopes as Initialize produced them, for documents that have no
    /// scope property.
    /// </summary>
    public IScopeTo<TDocument, TKey> NotScoped()
    {
        return this;
    }

    public IScopeTo<TDocument, TKey> GainAccessToProjectsViaTenants()
    {
        scopes.GainAccessToProjectsViaTenants();
        return this;
    }

    /// <summary>
    /// C# prefers this non-generic overload over the generic one when the selector's type is
    /// exactly string, so string selectors and typed ID selectors both end up as single-value
    /// properties.
    /// </summary>
    private void AddScopeProperty(Expression<Func<TDocument, string>> modelProperty, PermissionScopeType scope)
    {
        scopes.AddSingleScopeProperty(modelProperty, scope);
    }

    private void AddScopeProperty<TScopeId>(Expression<Func<TDocument, TScopeId>> modelProperty, PermissionScopeType scope)
    {
        scopes.AddSingleScopeProperty(modelProperty, scope);
    }

    /// <summary>
    /// Likewise chosen over the generic overloads for IReadOnlySet&lt;string&gt; selectors; sets of
    /// typed IDs bind to one of the generic overloads instead.
    /// </summary>
    private void AddScopeProperty(Expression<Func<TDocument, IReadOnlySet<string>>> modelProperty, PermissionScopeType scope)
    {
        scopes.AddMultiScopeProperty(modelProperty, scope);
    }

    private void AddScopeProperty<TReferenceKey>(Expression<Func<TDocument, IReadOnlySet<TReferenceKey>>> modelProperty, PermissionScopeType scope) where TReferenceKey : class
    {
        scopes.AddMultiScopeProperty(modelProperty, scope);
    }
}
