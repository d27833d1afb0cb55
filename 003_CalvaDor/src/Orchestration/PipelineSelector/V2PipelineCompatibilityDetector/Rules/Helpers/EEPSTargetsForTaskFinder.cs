using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables;
using Octopus.Variables.Special;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.Helpers;

public class EEPSTargetsForTaskFinder
{
    private readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
    private readonly BaseTagTesterFactory tagTesterFactory;

    public EEPSTargetsForTaskFinder(
        IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
        BaseTagTesterFactory tagTesterFactory)
    {
        this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
        this.tagTesterFactory = tagTesterFactory;
    }

    /// <summary>
    /// Returns a list of targets from the deployment target document store,
    /// Filtered to those that may have executed on this deployment (such as machines for steps, but not steps run on workers)
    /// </summary>
    public async Task<List<DeploymentTarget>> TargetsExecutedOnForDeployment(DeploymentEnvironmentBase environment,
        IProcess process,
        VariableSet manifest,
        CancellationToken cancellationToken)
    {
        var involvedEnvironments = GetInvolvedEnvironments(environment);
        var roles = RolesOfMachinesThatAreExecutedOnByThisTask(process);
        var deployToDisabledMachines = DeployToDisabledMachines(manifest);

        return await FindMatchingDeploymentTargets(cancellationToken, involvedEnvironments, roles,
            deployToDisabledMachines);
    }

    /// <summary>
    /// Returns a list of targets from the deployment target document store,
    /// Filtered to those that may be used on behalf of another deployment target (such as those involved in worker steps)
    /// </summary>
    public async Task<List<DeploymentTarget>> TargetsOfStepsWhichExecuteOnAWorkerOnBehalfOfTheTarget(
        DeploymentEnvironmentBase environment,
        IProcess process,
        VariableSet manifest,
        CancellationToken cancellationToken)
    {
        var involvedEnvironments = GetInvolvedEnvironments(environment);
        var roles = RolesOfMachinesThatExecuteOnAWorkerOnBehalfOfATarget(process);
        var deployToDisabledMachines = DeployToDisabledMachines(manifest);

        return await FindMatchingDeploymentTargets(cancellationToken, involvedEnvironments, roles,
            deployToDisabledMachines);
    }

    /// <summary>
    /// Gets all targets in the deployment target document store which match environment, roles, and disabled status
    /// This could be the union of the previous 2 methods, but this is simpler and does not require making a different query when to check if all targets are local or not
    /// The documentation on machine roles says "You can use any of the roles already applied to machines" to
    /// run a step on a machine target, other than when using the `Package` pseudo-machine to run a step on a worker,
    /// and the Manually Added Octopus Instance worker when a step specifies `$CalvaDor` as a target role.
    /// </summary>
    public async Task<List<DeploymentTarget>> TargetsInvolvedInTheDeployment(DeploymentEnvironmentBase environment,
        IProcess process,
        VariableSet manifest,
        CancellationToken cancellationToken)
    {
        var involvedEnvironments = GetInvolvedEnvironments(environment);
        var roles = RolesOfMachinesInvolvedInTheDeployment(process);
        var deployToDisabledMachines = DeployToDisabledMachines(manifest);

        return await FindMatchingDeploymentTargets(cancellationToken, involvedEnvironments, roles,
            deployToDisabledMachines);
    }

    private async Task<List<DeploymentTarget>> FindMatchingDeploymentTargets(CancellationToken cancellationToken,
        ReferenceCollection<DeploymentEnvironmentId> involvedEnvironments, ReferenceCollection<string> roles,
        bool deployToDisabledMachines)
    {
        // Filters the full cached table in memory with Matches rather than with a store query.
        return await deploymentTargetDocumentStore.WithFullTableCache(null,
                (deploymentTarget) => Matches(deploymentTarget, involvedEnvironments, roles, deployToDisabledMachines))
            .Query()
            .ToListAsync(cancellationToken);
    }

    bool Matches(DeploymentTarget deploymentTarget,
        ReferenceCollection<DeploymentEnvironmentId> involvedEnvironments, ReferenceCollection<string> roles,
        bool deployToDisabledMachines)
    {
        // A target must share at least one environment, at least one role and pass the disabled
        // check; any failed test rejects it, so an empty role or environment set matches nothing.
        if (!deploymentTarget.EnvironmentIds.Overlaps(involvedEnvironments))
        {
            return false;
        }

        if (!deploymentTarget.Roles.Overlaps(roles))
        {
            return false;
        }

        // Disabled targets are kept only when the manifest asks to deploy to disabled machines.
        if (!deployToDisabledMachines && deploymentTarget.IsDisabled)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// True as soon as any declaration of the special variable, in any scope, has a value that
    /// evaluates as a true flag; declarations with empty values are skipped, and a missing variable
    /// gives false.
    /// </summary>
    bool DeployToDisabledMachines(VariableSet manifest)
    {
        if (manifest.AllVariablesRegardlessOfScope().TryGetValue(SpecialVariables.Deployment.DeployToDisabledMachines,
                out var declarations))
        {
            foreach (var declaration in declarations)
            {
                if (!declaration.Value.IsNullOrEmpty() &&
                    declaration.EvaluateFlag(manifest.Variables, tagTesterFactory, true))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public ReferenceCollection<DeploymentEnvironmentId> GetInvolvedEnvironments(DeploymentEnvironmentBase environment)
    {
        // With no environment, the result is empty, so no target can match.
        if (environment == null) return [];

        var environments = new List<DeploymentEnvironmentId>();
        // A child environment also involves its parent, so targets in either one count.
        var (environmentId, parentId) = environment.GetEnvironmentIds();
        environments.Add(environmentId);
        if (parentId != null)
        {
            environments.Add(parentId);
        }

        return environments.ToReferenceCollection();
    }

    public ReferenceCollection<string> RolesOfMachinesThatAreExecutedOnByThisTask(IProcess process)
    {
        var roles = new HashSet<string>();
        foreach (var step in process.GetResolvedSteps())
        {
            if (TryGetRoles(step, out var foundRoles))
            {
                // A step counts here unless every action runs on a worker pool; one action without
                // a pool puts the step's target roles in the set.
                if (!step.Actions.All(a => a.HasWorkerPoolSet))
                {
                    roles.AddRange(foundRoles);
                }
            }
        }

        return roles.ToReferenceCollection<string>();
    }

    public ReferenceCollection<string> RolesOfMachinesThatExecuteOnAWorkerOnBehalfOfATarget(IProcess process)
    {
        var roles = new HashSet<string>();
        foreach (var step in process.GetResolvedSteps())
        {
            if (TryGetRoles(step, out var foundRoles))
            {
                // This is the mirror of the check above: one action with a worker pool is enough,
                // so a mixed step appears in both role sets.
                if (step.Actions.Any(a => a.HasWorkerPoolSet))
                {
                    roles.AddRange(foundRoles);
                }
            }
        }

        return roles.ToReferenceCollection<string>();
    }

    /// <summary>
    /// Roles from every step with target roles, whether or not it runs on a worker, so the result
    /// covers both narrower sets.
    /// </summary>
    public ReferenceCollection<string> RolesOfMachinesInvolvedInTheDeployment(IProcess process)
    {
        var roles = new HashSet<string>();
        foreach (var step in process.GetResolvedSteps())
        {
            if (TryGetRoles(step, out var foundRoles))
            {
                roles.AddRange(foundRoles);
            }
        }

        return roles.ToReferenceCollection<string>();
    }

    /// <summary>
    /// Splits the comma-separated target roles property and trims each entry, so "web, db" gives
    /// "web" and "db". A missing, null or blank property returns false.
    /// </summary>
    static bool TryGetRoles(
        DeploymentStep step,
        [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out string[]? roles)
    {
        if (step.Properties.TryGetValue(SpecialVariables.Action.TargetRoles, out var machineRoles) &&
            machineRoles.HasValue &&
            !string.IsNullOrWhiteSpace(machineRoles.Value))
        {
            // Inner empty entries from a value such as "a,,b" stay in the array as empty strings.
            roles = machineRoles.Value!.Split(",").Select(r => r.Trim()).ToArray();
            return true;
        }

        roles = null;
        return false;
    }
}
