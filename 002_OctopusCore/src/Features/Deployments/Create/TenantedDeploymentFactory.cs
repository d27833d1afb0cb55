/*
 * Creates one deployment per selected tenant for a single release and environment. DeployRelease
 * parses the release version and fetches the environment and the release's deployment template
 * through the mediator. It then selects tenants from the named tenants and tags, and resolves
 * included and excluded machines once, shared by all tenants. For each tenant it takes the
 * promotion target from the template and passes it, with the command's options, to
 * CreateDeploymentTask. The deployments are created one after another and returned in tenant
 * order.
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
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Time;
using Octopus.Versioning.Octopus;
using Serilog;

namespace Octopus.Core.Features.Deployments.Create;

class TenantedDeploymentFactory : DeploymentFactoryBase
{
    public TenantedDeploymentFactory(IMediator mediator, ILogger log, IClock clock)
        : base(mediator, log, clock)
    {
    }

#nullable enable
    public async Task<IReadOnlyList<DeploymentResource>> DeployRelease(CreateDeploymentTenantedCommandV1 tenantedCommandV1,
        ProjectResource project, ReleaseId releaseId, CancellationToken cancellationToken)
    {
        // The parsed version is used only for the template request; tenant selection and each
        // deployment receive the raw version string.
        var releaseVersion = new OctopusVersionParser().Parse(tenantedCommandV1.ReleaseVersion);
        var environmentName = tenantedCommandV1.EnvironmentName;
        var environment = (await Mediator.Request<GetDeploymentEnvironmentByNameRequest, GetDeploymentEnvironmentByNameResponse>(new GetDeploymentEnvironmentByNameRequest(environmentName), cancellationToken)).Resource;
        var releaseTemplate = (await Mediator.Request<GetTemplateRequest, GetTemplateResponse>(new GetTemplateRequest(tenantedCommandV1.ProjectName, releaseVersion), cancellationToken)).DeploymentTemplate;
        // Tenant tags are converted to canonical id-or-name values; a null tag list stays null.
        var deploymentTenants = await GetTenants(project, environment.Name, releaseTemplate, tenantedCommandV1.ReleaseVersion, tenantedCommandV1.Tenants, tenantedCommandV1.TenantTags?.Select(tag => tag.Value.ToTagCanonicalIdOrName()).ToArray(), cancellationToken);

        var specificMachineIds = await GetSpecificMachines(tenantedCommandV1.SpecificMachineNames, cancellationToken).ConfigureAwait(false);
        var excludedMachineIds = await GetExcludedMachines(tenantedCommandV1.ExcludedMachineNames, cancellationToken).ConfigureAwait(false);

        LogScheduledDeployment(tenantedCommandV1.RunAt);

        var deployments = new List<DeploymentResource>();
        foreach (var tenant in deploymentTenants)
        {
            // First throws if the template has no promotion entry for the tenant, or if that
            // tenant cannot be promoted to this environment. The environment name match ignores
            // case, so 'production' matches 'Production'.
            var promotionTarget = releaseTemplate.TenantPromotions
                .First(t => t.Id == tenant.Id)
                .PromoteTo
                .First(tt => tt.Name.Equals(environment.Name, StringComparison.OrdinalIgnoreCase));

            // Each call is awaited in turn, so an exception stops the loop and no list is
            // returned. A null ForcePackageDownload becomes false, and the tenant is passed as the
            // final argument.
            var deployment = await CreateDeploymentTask(project, releaseId, promotionTarget,
                specificMachineIds, excludedMachineIds,
                tenantedCommandV1.Variables, tenantedCommandV1.ForcePackageDownload.GetValueOrDefault(),
                tenantedCommandV1.ReleaseVersion, tenantedCommandV1.SkipStepNames,
                tenantedCommandV1.UseGuidedFailure,
                tenantedCommandV1.ForcePackageRedeployment,
                tenantedCommandV1.Priority, tenantedCommandV1.RunAt, tenantedCommandV1.NoRunAfter,
                tenantedCommandV1.DeploymentFreezeNames, tenantedCommandV1.DeploymentFreezeOverrideReason,
                cancellationToken, tenant);

            deployments.Add(deployment);
        }

        return deployments;
    }

#nullable disable
}
