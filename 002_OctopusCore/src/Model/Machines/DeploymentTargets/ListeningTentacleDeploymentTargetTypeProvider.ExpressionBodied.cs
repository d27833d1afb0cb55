/*
 * Describes listening tentacle deployment targets to the host. It gives their target type, API
 * resource type and validator, lists no supported account types and reports one usage count.
 * Mappers are created per call, with a read-only proxy store resolved from the caller's lifetime
 * scope.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets;

internal partial class ListeningTentacleDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
{
    public DeploymentTargetType DeploymentTargetType => ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType;
    public System.Type ApiType => typeof(ListeningTentacleEndpointResource);
    /// <summary>
    /// Every access builds a fresh validator.
    /// </summary>
    public IValidator Validator => new ListeningTentacleEndpointValidator();
    public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes => [];

    public IEnumerable<(string Key, object Value)> GetFeatureUsage(IEndpointMetricContext context)
    {
        // Yields a single pair: the usage key and the count of listening tentacle endpoints.
        yield return (FeatureUsageKey, context.GetEndpoints<ListeningTentacleEndpoint>().Count());
    }

    /// <summary>
    /// Resolution fails if the given scope cannot supply the read-only proxy store.
    /// </summary>
    public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope) => new ListeningTentacleEndpointMapper(lifetimeScope.Resolve<IReadOnlyDocumentStore<Proxy, string>>());
}
