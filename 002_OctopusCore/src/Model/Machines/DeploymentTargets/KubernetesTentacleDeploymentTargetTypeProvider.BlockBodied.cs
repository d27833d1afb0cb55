/*
 * Describes Kubernetes tentacle deployment targets to the deployment-target machinery: its type
 * key, API resource type, validator, endpoint mapper and an endpoint count for feature usage. It
 * offers no health-check action handler and no supported account types.
 */
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Validation;
using FluentValidation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Autofac;
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Kubernetes;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public partial class KubernetesTentacleDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        public IActionHandler HealthCheckActionHandlerForTargetType => null;

        public DeploymentTargetType DeploymentTargetType => Kubernetes.KubernetesConstants.KubernetesTentacleDeploymentTargetType;
        public Type ApiType => typeof(KubernetesTentacleEndpointResource);
        /// <summary>
        /// A fresh validator is built every time this property is read.
        /// </summary>
        public IValidator Validator => new KubernetesTentacleEndpointValidator();
        public IEnumerable<AccountType> SupportedAccountTypes
        {
            get
            {
                // Yielding nothing gives callers an empty sequence of account types.
                yield break;
            }
        }

        public IEnumerable<(string Name, object Count)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Yields one pair, and the endpoint count is taken only when the caller enumerates the
            // sequence.
            yield return new(FeatureUsageKey, context.GetEndpoints<KubernetesTentacleEndpoint>().Count());
        }

        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
        {
            // Each call builds a new mapper from the read-only proxy store resolved out of the
            // caller's lifetime scope, so the store comes from that scope.
            return new KubernetesTentacleEndpointMapper(lifetimeScope.Resolve<Persistence.IReadOnlyDocumentStore<Proxy, string>>());
        }
    }
}
