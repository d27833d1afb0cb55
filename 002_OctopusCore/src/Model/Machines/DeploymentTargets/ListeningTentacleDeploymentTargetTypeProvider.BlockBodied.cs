/*
 * Supplies the listening tentacle deployment target's type key, API resource type, validator,
 * endpoint mapper and feature-usage count. It follows the same shape as the Kubernetes tentacle
 * provider but uses listening tentacle endpoint types.
 */
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Validation;
using FluentValidation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    partial class ListeningTentacleDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        public DeploymentTargetType DeploymentTargetType => ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType;
        public Type ApiType => typeof(ListeningTentacleEndpointResource);
        /// <summary>
        /// Each read of this property creates a new validator instance.
        /// </summary>
        public IValidator Validator => new ListeningTentacleEndpointValidator();
        public IEnumerable<AccountType> SupportedAccountTypes
        {
            get
            {
                // An empty sequence means no account types are offered for this target type.
                yield break;
            }
        }

        public IEnumerable<(string Name, object Count)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // A single metric pair, with the endpoint count evaluated lazily when the sequence is
            // enumerated.
            yield return new(FeatureUsageKey, context.GetEndpoints<ListeningTentacleEndpoint>().Count());
        }

        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
        {
            // Builds a new mapper on every call, passing it the proxy store resolved from the
            // supplied lifetime scope.
            return new ListeningTentacleEndpointMapper(lifetimeScope.Resolve<Persistence.IReadOnlyDocumentStore<Proxy, string>>());
        }
    }
}
