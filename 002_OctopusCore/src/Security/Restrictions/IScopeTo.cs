/*
 * Declares a fluent contract for telling a restriction which properties of a space-scoped document
 * carry its project, project group, environment and tenant scope. Each scoping method takes an
 * expression that selects either one value (a typed id or a string) or a read-only set from the
 * document. Every method returns an IScopeTo, so calls can be chained.
 * GainAccessToProjectsViaTenants and NotScoped take no selector.
 */
using System.Linq.Expressions;
using Octopus.Core.Model;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions
{
    public interface IScopeTo<TDocument, TKey>
        where TDocument : class, IId<TKey>, IMayHaveSpace
    {
        /// <summary>
        /// Typed-id and string overloads let documents that store the same scope either way select
        /// it. Because the selector is an Expression, the property it names can be inspected as
        /// well as compiled.
        /// </summary>
        IScopeTo<TDocument, TKey> Project(Expression<Func<TDocument, ProjectId>> modelProperty);
        IScopeTo<TDocument, TKey> Project(Expression<Func<TDocument, string>> modelProperty);
        IScopeTo<TDocument, TKey> Projects(Expression<Func<TDocument, IReadOnlySet<ProjectId>>> modelProperty);
        IScopeTo<TDocument, TKey> ProjectGroup(Expression<Func<TDocument, string>> modelProperty);
        IScopeTo<TDocument, TKey> ProjectGroups(Expression<Func<TDocument, IReadOnlySet<string>>> modelProperty);
        IScopeTo<TDocument, TKey> Environment(Expression<Func<TDocument, string>> modelProperty);
        IScopeTo<TDocument, TKey> Environment(Expression<Func<TDocument, DeploymentEnvironmentId>> modelProperty);
        IScopeTo<TDocument, TKey> Environments(Expression<Func<TDocument, IReadOnlySet<DeploymentEnvironmentId>>> modelProperty);
        IScopeTo<TDocument, TKey> Tenant(Expression<Func<TDocument, TenantId>> modelProperty);
        IScopeTo<TDocument, TKey> Tenant(Expression<Func<TDocument, string>> modelProperty);
        IScopeTo<TDocument, TKey> Tenants(Expression<Func<TDocument, IReadOnlySet<TenantId>>> modelProperty);
        IScopeTo<TDocument, TKey> GainAccessToProjectsViaTenants();
        IScopeTo<TDocument, TKey> NotScoped();
    }
}
