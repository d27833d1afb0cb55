/*
 * Describes the cloud region deployment target type to the server: its type identifier, its API
 * resource type, its endpoint mapper and validator, and a usage count for feature telemetry. It
 * supports no account types, and its validator adds no rules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets;

internal partial class CloudRegionDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
{
    /// <summary>
    /// The mapper is built once here, and GetMapper returns this same instance whatever lifetime
    /// scope it is given.
    /// </summary>
    public CloudRegionDeploymentTargetTypeProvider()
    {
        mapper = new CloudRegionEndpointMapper();
        Validator = new CloudRegionEndpointValidator();
    }

    public DeploymentTargetType DeploymentTargetType => CloudRegionEndpoint.CloudRegionDeploymentTargetType;

    public Type ApiType => typeof(CloudRegionEndpointResource);

    public IEnumerable<AccountType> SupportedAccountTypes
    {
        get { yield break; }
    }

    public IEnumerable<(string Name, object Value)> GetFeatureUsage(IEndpointMetricContext context)
    {
        // Yields one pair, named cloudregions, holding the number of cloud region endpoints in the
        // context.
        yield return ("cloudregions", context.GetEndpoints<CloudRegionEndpoint>().Count());
    }

    public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
    {
        return mapper;
    }

    private class CloudRegionEndpointValidator : AbstractValidator<CloudRegionEndpoint>
    {
    }
}
