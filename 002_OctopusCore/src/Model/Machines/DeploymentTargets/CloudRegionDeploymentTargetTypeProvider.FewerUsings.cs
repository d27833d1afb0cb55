/*
 * Describes the cloud region deployment target type: its target type, its API resource type, no
 * supported account types, and usage reported as the number of cloud region endpoints. The
 * constructor creates the one mapper and the validator, and the nested validator adds no rules.
 */
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets;

partial class CloudRegionDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
{
    public DeploymentTargetType DeploymentTargetType => CloudRegionEndpoint.CloudRegionDeploymentTargetType;

    public Type ApiType => typeof(CloudRegionEndpointResource);

    public IEnumerable<AccountType> SupportedAccountTypes
    {
        get { yield break; }
    }

    public IEnumerable<(string Feature, object Count)> GetFeatureUsage(IEndpointMetricContext context)
    {
        yield return ("cloudregions", context.GetEndpoints<CloudRegionEndpoint>().Count());
    }

    public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
    {
        // Every call returns the same mapper instance, and the lifetime scope is not used.
        return mapper;
    }

    public CloudRegionDeploymentTargetTypeProvider()
    {
        mapper = new CloudRegionEndpointMapper();
        Validator = new CloudRegionEndpointValidator();
    }

    class CloudRegionEndpointValidator : AbstractValidator<CloudRegionEndpoint>
    {
    }
}
