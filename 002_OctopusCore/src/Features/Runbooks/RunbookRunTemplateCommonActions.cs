/*
 * Shared helpers for runbook run templates: one pairs each tenant with its project-connected
 * environments and those the runbook also targets, and the other decides whether a given run may
 * be created.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Runbooks;

public static class RunbookRunTemplateCommonActions
{
    /// <summary>
    /// Returns one status per tenant in input order, built eagerly with ToList.
    /// </summary>
    public static IEnumerable<TenantEnvironmentStatus> GetRelevantTenants(IReadOnlyCollection<Tenant> tenants, IReadOnlyCollection<Model.Environments.DeploymentEnvironmentBase> runbookEnvironments, ProjectId projectId)
    {
        // A hash set keeps each per-tenant membership test constant time.
        var environmentIds = runbookEnvironments.Select(e => e.Id.ToDeploymentEnvironmentId()).ToHashSet();
        return tenants.Select(tenant =>
        {
            var connectedEnvironmentIds = tenant.GetConnectedEnvironmentIds(projectId).ToReferenceCollection();
            var filteredTenantEnvironmentStatus = new TenantEnvironmentStatus(tenant.Id.ToTenantId(), connectedEnvironmentIds);
            // Example: tenant connected to A and B, runbook environments B and C, so only B is
            // added.
            filteredTenantEnvironmentStatus.AllowedEnvironments.AddRange(connectedEnvironmentIds.Where(environmentId => environmentIds.Contains(environmentId)));
            return filteredTenantEnvironmentStatus;
        }).ToList();
    }

    public static bool CanPerformRun(IOctopusQueryExecutor queryExecutor, ReferenceCollection<DeploymentEnvironmentId> allowedEnvironments, RunbookRun runbookRun)
    {
        // The environment check runs first, so the access checker is skipped for runs outside the
        // allowed set.
        return allowedEnvironments.Contains(runbookRun.EnvironmentId) &&
               queryExecutor.GetAccessChecker<RunbookRun>()
                   .CanCreate(runbookRun)
                   .IsAllowed;
    }
}
