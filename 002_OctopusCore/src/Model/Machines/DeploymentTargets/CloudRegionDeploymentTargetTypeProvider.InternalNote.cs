using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Model.Machines.DeploymentTargets;

/// <summary>
/// This is internal on purpose because we don't really support custom clouds at this stage... we need to see some evidence of customers
/// actually needing this to enable us to re-work it to be compatible with the next version of our API
/// </summary>
partial class CloudRegionDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
{
    public DeploymentTargetType DeploymentTargetType => CloudRegionEndpoint.CloudRegionDeploymentTargetType;
    public Type ApiType => typeof(CloudRegionEndpointResource);
    /// <summary>
    /// Cloud region targets take no account, so this always yields an empty sequence.
    /// </summary>
    public IEnumerable<AccountType> SupportedAccountTypes
    {
        get
        {
            yield break;
        }
    }
    public IEnumerable<(string Name, object Count)> GetFeatureUsage(IEndpointMetricContext context)
    {
        // Reports the number of cloud region endpoints under the fixed key "cloudregions".
        yield return new("cloudregions", context.GetEndpoints<CloudRegionEndpoint>().Count());
    }
    /// <summary>
    /// Returns the single mapper built in the constructor; the lifetime scope is ignored, so the
    /// mapper must not hold per-scope state.
    /// </summary>
    public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
    {
        return mapper;
    }
    public CloudRegionDeploymentTargetTypeProvider()
    {
        this.mapper = new CloudRegionEndpointMapper();
        this.Validator = new CloudRegionEndpointValidator();
    }
    class CloudRegionEndpointValidator : AbstractValidator<CloudRegionEndpoint>
    {
        /// <summary>
        /// No rules are defined, so every cloud region endpoint passes validation.
        /// </summary>
        public CloudRegionEndpointValidator()
        {
        }
    }
}
