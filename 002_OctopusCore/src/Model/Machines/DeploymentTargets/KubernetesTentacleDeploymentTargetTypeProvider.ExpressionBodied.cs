/*
 * Describes Kubernetes tentacle deployment targets to the host. It gives their target type, API
 * resource type and validator, lists no supported account types and reports a usage count. It
 * offers no health-check action handler. Each mapper is built per call from the caller's lifetime
 * scope, which must be able to resolve the read-only proxy store.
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
using Octopus.Kubernetes;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public partial class KubernetesTentacleDeploymentTargetTypeProvider: IDeploymentTargetTypeProvider
    {
        /// <summary>
        /// Returns null, so this type supplies no health-check action handler.
        /// </summary>
        public IActionHandler? HealthCheckActionHandlerForTargetType => null;
        public DeploymentTargetType DeploymentTargetType => KubernetesConstants.KubernetesTentacleDeploymentTargetType;
        public System.Type ApiType => typeof(KubernetesTentacleEndpointResource);
        /// <summary>
        /// Each read of this property creates a new validator instance.
        /// </summary>
        public IValidator Validator => new KubernetesTentacleEndpointValidator();

        public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes => [];

        public IEnumerable<(string Key, object Value)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Yields exactly one pair: the shared usage key and the number of Kubernetes tentacle
            // endpoints in the context.
            yield return (FeatureUsageKey, context.GetEndpoints<KubernetesTentacleEndpoint>().Count());
        }
        
        /// <summary>
        /// The proxy store is resolved from the given scope on every call, so each mapper is bound
        /// to that scope's store.
        /// </summary>
        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope) => new KubernetesTentacleEndpointMapper(lifetimeScope.Resolve<IReadOnlyDocumentStore<Proxy, string>>());
    }
}
