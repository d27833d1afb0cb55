/*
 * Checks, for auto-deploy, whether a deployment target carries any role used by a given
 * deployment. The roles for each deployment are loaded inside a unit of work and cached by
 * deployment id in an instance dictionary, so repeated calls for the same deployment skip the
 * query. Unlike the other machine filters, it is asynchronous, does not derive from
 * AutoDeployMachineFilter, and takes its log on each call.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tags;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.AutoDeploy;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Projects;
using Octopus.Core.RelationalStorage;
using Octopus.Diagnostics;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ScheduledJobs.Jobs.AutoDeployments.MachineFilters;

public class MachineRolesApplicableToDeploymentMachineFilter
{
    private readonly TagTesterFactory tagTesterFactory;
    /// <summary>
    /// Entries are only added, never removed, so cached roles last as long as this instance.
    /// </summary>
    private readonly Dictionary<DeploymentId, ReferenceCollection> rolesInvolvedInDeployment = new();
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public MachineRolesApplicableToDeploymentMachineFilter(
        TagTesterFactory tagTesterFactory,
        IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.tagTesterFactory = tagTesterFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }
    
    /// <summary>
    /// Returns true when AppliesToRoles matches the deployment's roles. Otherwise it logs the
    /// target's name and id with the key and returns false.
    /// </summary>
    public async Task<bool> MeetsCriteria(DeploymentTarget deploymentTarget, AutoDeployKey key, Deployment deployment, ILog log, CancellationToken cancellationToken)
    {
        var rolesInvolvedInOriginalDeployment = await GetRolesInvolvedInDeployment(deployment, cancellationToken);

        if (deploymentTarget.AppliesToRoles(rolesInvolvedInOriginalDeployment))
            return true;

        LogFailedMatch(deploymentTarget, key, "the machine did not match any of the roles in the original deployment", log);
        return false;
    }

    async Task<ReferenceCollection> GetRolesInvolvedInDeployment(Deployment deployment, CancellationToken cancellationToken)
    {
        // A cache hit returns without opening a unit of work. On a miss, the roles are queried and
        // stored, so two calls with the same deployment id run one query.
        if (rolesInvolvedInDeployment.TryGetValue(deployment.Id, out var cachedRoles))
            return cachedRoles;
        
        var rolesInvolvedInOriginalDeployment = await unitOfWorkExecutor.Execute<IOctopusQueryExecutor, ReferenceCollection>(
            async (queryExecutor, ct) => await deployment.GetRolesInvolvedInDeployment(queryExecutor, tagTesterFactory, ct),
            cancellationToken,
            nameof(GetRolesInvolvedInDeployment));
        
        rolesInvolvedInDeployment[deployment.Id] = rolesInvolvedInOriginalDeployment;

        return rolesInvolvedInOriginalDeployment;
    }

    void LogFailedMatch(DeploymentTarget deploymentTarget, AutoDeployKey key, string because, ILog log)
    {
        log.Verbose($"The machine {deploymentTarget.Name} ({deploymentTarget.Id}) has been filtered out of the auto-deployment of ({key}) because {because}.");
    }
}
