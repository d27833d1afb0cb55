/*
 * Narrows all stored deployment targets down to the ones a deployment execution should run on. If
 * a narrowing step leaves nothing and the caller has not allowed empty deployments, it throws an
 * exception that the caller builds. Targets are loaded once and then filtered in stages: enabled,
 * in the environment or its parent, matching the roles, matching the execution's included and
 * excluded machines and target tags, and finally the tenant. One criteria object collects limits
 * as the stages go and is re-applied at each later stage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Deployments;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.DeploymentTargetTag;
using Octopus.Shared.Links;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy
{
    public class MachinesToDeployToFilterAndValidator
    {
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly TagTesterFactory tagTesterFactory;

        public MachinesToDeployToFilterAndValidator(IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore, TagTesterFactory tagTesterFactory)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.tagTesterFactory = tagTesterFactory;
        }

        /// <summary>
        /// TKey exists only to satisfy the IExecution&lt;TKey&gt; constraint, so the execution's
        /// machine and tag id lists can be read. createFailedException turns each failure message
        /// into the exception that is thrown, so the caller picks its type. When
        /// allowDeploymentsToNoTargets is true, no check throws and an empty list can be returned.
        /// </summary>
        public IReadOnlyList<DeploymentTarget> GetAndValidateMachinesToDeployTo<TExecution, TKey>(IOctopusQueryExecutor queryExecutor, Core.Model.Environments.DeploymentEnvironmentBase environment, TExecution execution, Tenant tenant, ReferenceCollection targetRoles, bool allowDeploymentsToNoTargets, Func<string, Exception> createFailedException)
            where TExecution : class, IExecution<TKey>
        {
            // This returns before any store query, and it returns an empty list without throwing
            // even when empty deployments are not allowed.
            if (targetRoles.None())
            {
                // We bail out early on the basis that if no target roles are specified, we
                // will have no machines to deploy to, so there is no point in executing any
                // of the other logic below
                return new List<DeploymentTarget>(0);
            }
            // parentEnvironmentId may be null, and both ids are used so that targets attached to
            // either the environment or its parent are accepted.
            var (environmentId, parentEnvironmentId) = environment.GetEnvironmentIds();

            // Reads the whole deployment target table through the query context's full table cache
            // and materialises it, so every later stage filters in memory.
            var allDeploymentTargets = deploymentTargetDocumentStore.WithQueryContext(queryExecutor.QueryContext)
                .WithFullTableCache()
                .Query()
                .ToList();
            
            // This first check is about the store being empty regardless of environment, which is
            // why its message says no machines were found.
            if (!allDeploymentTargets.Any() && !allowDeploymentsToNoTargets)
            {
                throw createFailedException($"There must be at least one enabled machine to deploy to in the environment, or the Project Deployment Target settings must be set to allow deployments to empty environments. No machines were found.");
            }

            var enabledDeploymentTargets = allDeploymentTargets
                .Where(d => !d.IsDisabled)
                .ToList();

            if (enabledDeploymentTargets.None() && !allowDeploymentsToNoTargets)
            {
                throw createFailedException($"There must be at least one enabled machine to deploy to in the environment, or the Project Deployment Target settings must be set to allow deployments to empty environments. No active machines were found.");
            }

            // A target attached only to the parent still counts, and the null guard avoids testing
            // Contains(null) when there is no parent. Example: 10 stored targets with 2 disabled
            // leave 8 enabled. If none of those 8 is in the environment or its parent, the check
            // below throws unless empty deployments are allowed.
            var deploymentTargetsInEnvironment = enabledDeploymentTargets
                .Where(d => d.EnvironmentIds.Contains(environmentId) || (parentEnvironmentId != null &&  d.EnvironmentIds.Contains(parentEnvironmentId)))
                .ToList();

            if (deploymentTargetsInEnvironment.None() && !allowDeploymentsToNoTargets)
            {
                throw createFailedException($"There must be at least one enabled machine to deploy to in the environment, or the Project Deployment Target settings must be set to allow deployments to empty environments. No active machines were found in the environment.");
            }

            // This list is built from environment.Id rather than the tuple's environmentId, plus
            // the parent when there is one, so the criteria cover the same pair of environments as
            // the filter above.
            var relevantEnvironmentIds = new List<DeploymentEnvironmentId> { environment.Id.ToDeploymentEnvironmentId() };
            if (parentEnvironmentId != null)
            {
                relevantEnvironmentIds.Add(parentEnvironmentId);
            }

            // The criteria object is mutable and kept for the whole method. Each later Limit call
            // adds to it, so every later IsMatch re-checks environments and roles along with the
            // newest limit.
            var targetCriteria = new DeploymentTargetCriteria()
                .LimitByEnvironments(relevantEnvironmentIds)
                .LimitByRolesUnlessEmpty(targetRoles);

            var deploymentTargetsInEnvironmentMatchingRoles = deploymentTargetsInEnvironment
                .Where(m => targetCriteria.IsMatch(m, tagTesterFactory))
                .ToList();

            if (deploymentTargetsInEnvironmentMatchingRoles.None() && !allowDeploymentsToNoTargets)
            {
                throw createFailedException($"There must be at least one enabled machine to deploy to in the environment with at least one of the required roles, or the Project Deployment Target settings must be set to allow deployments to empty environments.");
            }

            // The UnlessEmpty variants take the execution's id lists as given, so an execution
            // that names no specific, excluded or tag ids is left to the roles and environments
            // already set.
            targetCriteria.LimitByIncludedDeploymentTargetsUnlessEmpty(execution.SpecificMachineIds);
            targetCriteria.LimitByExcludedDeploymentTargetsUnlessEmpty(execution.ExcludedMachineIds);
            // Target tag ids are unwrapped to their string values before they are added to the
            // criteria.
            targetCriteria.LimitByIncludedTargetTagIdsUnlessEmpty(execution.SpecificTargetTagIds.Select(id => id.Value).ToList());

            var deploymentTargetMachines = deploymentTargetsInEnvironmentMatchingRoles
                .Where(m => targetCriteria.IsMatch(m, tagTesterFactory))
                .ToList();

            if (deploymentTargetMachines.None() && !allowDeploymentsToNoTargets)
            {
                throw createFailedException($"You must deploy to at least one machine in the environment.");
            }

            // The tenant limit is applied last, so a tenant mismatch gets its own messages below
            // instead of the generic ones. tenant may be null here and is still mapped and passed.
            targetCriteria.LimitByTenants([TenantMapper.Map(tenant)]);

            var machinesMatchingFinalRequirements = deploymentTargetMachines
                .Where(m => targetCriteria.IsMatch(m, tagTesterFactory))
                .ToList();

            if (machinesMatchingFinalRequirements.None() && !allowDeploymentsToNoTargets)
            {
                // A null tenant means an untenanted deployment and gets the untenanted message,
                // while a real tenant gets a message naming it and the environment.
                if (tenant is null)
                {
                    throw createFailedException(
                        $"There must be at least one untenanted deployment target in {environment.Name} to perform an untenanted deployment. {OctoLink.Create("MultiTenantUntenantedDeploymentTarget")}");
                }

                throw createFailedException(
                    $"{tenant.Name} has no deployment targets in {environment.Name}. " +
                    $"Untenanted targets cannot be used in tenanted deployments. Connect {tenant.Name} to a " +
                    $"deployment target in {environment.Name}.  {OctoLink.Create("MultiTenantHostingModel")}");
            }

            // Only this final filtered list is returned, and the intermediate lists are discarded.
            return machinesMatchingFinalRequirements;
        }
    }
}
