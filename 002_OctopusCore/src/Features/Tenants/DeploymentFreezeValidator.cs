/*
 * Checks a deployment freeze's scope before it is accepted. Referenced projects, environments and
 * tenants must exist in any space, and each tenant entry must be connected to its project and
 * environment. When the freeze has an owner, every scope entry must name only that owner's
 * project. Missing projects or tenants throw at once. Missing environments from both scope kinds
 * go into one shared set, which is reported last, so they surface only when every other check
 * passes.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects;
using Octopus.Core.Model;
using Octopus.Core.Model.DeploymentFreezes;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.Tenants;

public class DeploymentFreezeValidator(IReadOnlyDocumentStore<Tenant, string> tenantsDocumentStore, IdExistenceChecker existenceChecker)
    : IDeploymentFreezeValidator
{
    /// <summary>
    /// Validates that the DeploymentFreeze has valid scopes, and that cross-references
    /// (project, environment, tenant) exist and are properly connected.
    /// </summary>
    /// <param name="freeze">A non-null reference to a DeploymentFreeze aggregate.</param>
    /// <exception cref="DomainException">Throws a DomainException if validation fails.</exception>
    public void ValidateScopes(DeploymentFreeze freeze)
    {
        // A HashSet, so an environment reported missing by both scope checks appears once in the
        // final message.
        var missingEnvironments = new HashSet<string>();

        ValidateProjectEnvironmentScopes(freeze, missingEnvironments);
        // Runs after the project-environment check. Any exception it throws for tenants, projects
        // or connections takes precedence over the missing-environment report.
        ValidateTenantScope(freeze, missingEnvironments);

        if (!string.IsNullOrWhiteSpace(freeze.OwnerId))
        {
            // validate that the project environment and tenant project environment only contain the expected project
            var projectId = freeze.OwnerId.ToProjectId();

            // A single entry naming another project fails the check: with owner Projects-1, a
            // tenant entry for Projects-2 throws even if every other entry is for Projects-1.
            var notExpectedProjects = freeze.TenantProjectEnvironmentScope.Any(tpe => tpe.ProjectId != projectId) ||
                                      freeze.ProjectEnvironmentScope.Any(pe => pe.Key != projectId);

            if (notExpectedProjects)
            {
                throw new DomainException($"Invalid freeze scope. When creating a project freeze for project '{projectId}', all scope definitions must reference only this project. Multi-project scopes are not allowed.");
            }
        }

        // Checked last, so environment problems are only reported once projects, tenants,
        // connections and ownership are all valid.
        if (missingEnvironments.Any())
        {
            throw new DomainException($"One or more referenced environments do not exist: {string.Join("; ", missingEnvironments)}");
        }
    }

    private void ValidateProjectEnvironmentScopes(DeploymentFreeze freeze, HashSet<string> missingEnvironments)
    {
        // An empty scope skips the existence query entirely and adds nothing to the shared set.
        if (!freeze.ProjectEnvironmentScope.Any()) return;

        // Wraps each project's environment ids in a ReadOnlyReferenceCollection, because the query
        // takes its project-to-environments map in that form.
        var dict = freeze.ProjectEnvironmentScope.ToDictionary(kv => kv.Key,
            kv => new ReadOnlyReferenceCollection<DeploymentEnvironmentId>(kv.Value));

        var query = new ProjectEnvironmentsExistQuery(existenceChecker);
        var result = query.Execute(new ProjectEnvironmentsExistQuery.Parameters
        {
            ProjectEnvironments = dict,
            Aggregate = freeze,
            Field = nameof(freeze.ProjectEnvironmentScope),
            CrossSpaces = true
        });

        // Missing projects stop validation immediately, while missing environments are only merged
        // into the caller's set.
        if (result.MissingProjects.Any())
        {
            throw new DomainException($"One or more referenced projects do not exist: {string.Join("; ", result.MissingProjects)}");
        }

        // UnionWith keeps the ids gathered so far and merges in this query's missing environments.
        missingEnvironments.UnionWith(result.MissingEnvironments);
    }

    private void ValidateTenantScope(DeploymentFreeze freeze, HashSet<string> missingEnvironments)
    {
        // If tenant project environment scope is empty, we don't need to validate it
        if (!freeze.TenantProjectEnvironmentScope.Any())
        {
            return;
        }

        // Existence runs first, and its exceptions stop validation before the store is queried for
        // tenant connections.
        ValidateEntityExistence(freeze, missingEnvironments);

        ValidateTenantConnections(freeze.TenantProjectEnvironmentScope);
    }

    private void ValidateEntityExistence(DeploymentFreeze freeze, HashSet<string> missingEnvironments)
    {
        var result = new TenantProjectEnvironmentsExistQuery(existenceChecker).Execute(new TenantProjectEnvironmentsExistQuery.Parameters
        {
            TenantProjectEnvironments = freeze.TenantProjectEnvironmentScope,
            Aggregate = freeze,
            Field = nameof(freeze.TenantProjectEnvironmentScope),
            CrossSpaces = true
        });

        if (result.MissingTenants.Any())
        {
            throw new DomainException($"One or more referenced tenants do not exist: {string.Join("; ", result.MissingTenants)}");
        }

        if (result.MissingProjects.Any())
        {
            throw new DomainException($"One or more referenced projects do not exist: {string.Join("; ", result.MissingProjects)}");
        }

        // Same deferral as the project-environment scope: only environment gaps are carried
        // forward to the shared set.
        missingEnvironments.UnionWith(result.MissingEnvironments);
    }

    private void ValidateTenantConnections(ReferenceCollection<TenantProjectEnvironment> tenantProjectEnvironmentScope)
    {
        // Collapses repeated tenant ids so one store query fetches each tenant once, however many
        // scope entries name it.
        var tenantIds = tenantProjectEnvironmentScope
            .Select(tpe => tpe.TenantId.Value)
            .Distinct()
            .ToList();

        // Reads tenants from all space partitions, so a tenant in another space is found too.
        var tenants = tenantsDocumentStore.ForAllSpacePartitions()
            .Query()
            .Where(tenant => tenantIds.Contains(tenant.Id))
            .ToList();

        var invalidCombinations = new List<string>();

        foreach (var tpe in tenantProjectEnvironmentScope)
        {
            var tenant = tenants.FirstOrDefault(t => t.Id == tpe.TenantId.Value);
            // A tenant not returned by the store is skipped here, because tenant existence is
            // already enforced by ValidateEntityExistence.
            if (tenant == null) continue;

            var tenantProjectEnvironment = tenant.ProjectEnvironments.FirstOrDefault(pe => pe.ProjectId == tpe.ProjectId);
            // No project link means the tenant is not connected to the project at all, so its
            // environment is not checked.
            if (tenantProjectEnvironment == null)
            {
                invalidCombinations.Add($"Tenant '{tenant.Name}' is not connected to project '{tpe.ProjectId}'");
            }
            else if (!tenantProjectEnvironment.DeploymentEnvironmentIds.Contains(tpe.EnvironmentId))
            {
                // The tenant is linked to the project, but the entry's environment is not among
                // that link's deployment environments.
                invalidCombinations.Add($"Tenant '{tenant.Name}' is not connected to environment '{tpe.EnvironmentId}' for project '{tpe.ProjectId}'");
            }
        }
        
        // Every bad entry is gathered first, so one exception lists them all, joined with "; ".
        if (invalidCombinations.Any())
        {
            throw new DomainException($"Invalid tenant-project-environment combinations: {string.Join("; ", invalidCombinations)}");
        }
    }
}
