/*
 * Describes cloud region deployment targets to the host. It gives their target type, their API
 * resource type and a validator with no rules. It lists no supported account types and reports a
 * usage count. The mapper and validator are created once in the constructor and reused, so
 * GetMapper ignores the lifetime scope it is given.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets;

partial class CloudRegionDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
{
    private readonly IMapEndpoint mapper;

    public DeploymentTargetType DeploymentTargetType => CloudRegionEndpoint.CloudRegionDeploymentTargetType;

    public System.Type ApiType => typeof(CloudRegionEndpointResource);

    public IValidator Validator { get; }

    /// <summary>
    /// This key labels the single usage metric reported by GetFeatureUsage.
    /// </summary>
    private const string FeatureUsageKey = "cloudregions";
    public CloudRegionDeploymentTargetTypeProvider()
    {
        mapper = new CloudRegionEndpointMapper();
        // The validator declares no rules, so every CloudRegionEndpoint passes validation.
        Validator = new CloudRegionEndpointValidator();
    }

    public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes => [];

    public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
    {
        // With three cloud region endpoints in the context, this yields the single pair
        // ("cloudregions", 3).
        yield return (FeatureUsageKey, context.GetEndpoints<CloudRegionEndpoint>().Count());
    }

    /// <summary>
    /// Returns the same mapper instance for every scope.
    /// </summary>
    public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope) => mapper;

    private class CloudRegionEndpointValidator : AbstractValidator<CloudRegionEndpoint>
    {
        public CloudRegionEndpointValidator() { }
    }
}
