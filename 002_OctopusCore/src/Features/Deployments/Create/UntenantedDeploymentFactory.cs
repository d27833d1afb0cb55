/*
 * Creates one deployment for each target environment of a release when no tenants are involved.
 * DeployRelease asks the mediator which of the requested environments the release can be promoted
 * to. If any requested name is missing from that answer, it rejects the whole request. It then
 * resolves included and excluded machines once and creates the deployments one at a time. An empty
 * environment list returns an empty result without making any requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Deployments.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Octopus.Time;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Features.Deployments.Create;

class UntenantedDeploymentFactory : DeploymentFactoryBase
{
    public UntenantedDeploymentFactory(IMediator mediator, ILogger log, IClock clock) : base(mediator, log, clock)
    {
    }

#nullable enable
    public async Task<IReadOnlyList<DeploymentResource>> DeployRelease(CreateDeploymentUntenantedCommandV1 untenantedCommandV1,
        ProjectResource project, ReleaseId releaseId, CancellationToken cancellationToken)
    {
        // Returning early skips the version parse, the promotion-target request and both machine
        // lookups.
        if (untenantedCommandV1.EnvironmentNames.Length == 0)
        {
            return new List<DeploymentResource>();
        }

        var releaseVersion = new OctopusVersionParser().Parse(untenantedCommandV1.ReleaseVersion);
        var promotingEnvironments = await Mediator.Request<GetDeploymentPromotionTargetsRequestV1, GetDeploymentPromotionTargetsResponseV1>(
            new GetDeploymentPromotionTargetsRequestV1(untenantedCommandV1.EnvironmentNames, untenantedCommandV1.ProjectName, releaseVersion),
            cancellationToken);

        // Each requested name is checked against the returned targets, ignoring case. For example,
        // requesting 'Test' and 'Prod' when only 'test' comes back leaves 'Prod' as invalid.
        var invalidEnvs = untenantedCommandV1.EnvironmentNames
            .Where(e => promotingEnvironments.PromotionTargets.FirstOrDefault(p => string.Equals(p.Name, e.Value, StringComparison.OrdinalIgnoreCase)) == null).ToList();

        if (invalidEnvs.Count > 0)
        {
            // The message uses singular wording for one invalid environment and a quoted,
            // comma-separated list for several. No deployment has been created when this is
            // thrown.
            throw new ApplicationException($"Release '{untenantedCommandV1.ReleaseVersion}' of project '{project.Name}' cannot be deployed to {(invalidEnvs.Count == 1 ? $"environment '{invalidEnvs[0]}' because the environment is" : "environments " + string.Join(", ", invalidEnvs.Select(e => $"'{e}'")) + " because the environments are")} not in the list of environments that this release can be deployed to. This may be because a) the environment does not exist or is misspelled, b) The lifecycle has not reached this phase, possibly due to previous deployment failure, c) you don't have permission to deploy to this environment, or d) the environment is not in the list of environments defined by the lifecycle.");
        }

        LogScheduledDeployment(untenantedCommandV1.RunAt);
        var specificMachineIds = await GetSpecificMachines(untenantedCommandV1.SpecificMachineNames, cancellationToken);
        var excludedMachineIds = await GetExcludedMachines(untenantedCommandV1.ExcludedMachineNames, cancellationToken);


        var deployments = new List<DeploymentResource>();
        // Loops over the returned promotion targets rather than the requested names, so the
        // deployments follow the order of the mediator's response.
        foreach (var promotionTarget in promotingEnvironments.PromotionTargets)
        {
            // A null ForcePackageDownload becomes false. Unlike the tenanted path, no tenant
            // argument is passed.
            var deployment = await CreateDeploymentTask(project, releaseId, promotionTarget,
                specificMachineIds, excludedMachineIds,
                untenantedCommandV1.Variables, untenantedCommandV1.ForcePackageDownload.GetValueOrDefault(),
                untenantedCommandV1.ReleaseVersion, untenantedCommandV1.SkipStepNames,
                untenantedCommandV1.UseGuidedFailure,
                untenantedCommandV1.ForcePackageRedeployment,
                untenantedCommandV1.Priority, untenantedCommandV1.RunAt, untenantedCommandV1.NoRunAfter,
                untenantedCommandV1.DeploymentFreezeNames, untenantedCommandV1.DeploymentFreezeOverrideReason,
                cancellationToken);

            deployments.Add(deployment);
        }

        return deployments;
    }

#nullable disable
}
