/*
 * Describes the Kubernetes tentacle deployment target type to the host. It supplies the type
 * identifier, API resource type, validator, account types, an endpoint mapper and a usage count
 * for metrics. Callers read the properties and call GetFeatureUsage and GetMapper on their own,
 * and no state is kept between calls.
 */
using System;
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
using IActionHandler = CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers.IActionHandler;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    public partial class KubernetesTentacleDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        /// <summary>
        /// Null means no health-check action handler is supplied for this target type.
        /// </summary>
        public IActionHandler HealthCheckActionHandlerForTargetType => null;
        public DeploymentTargetType DeploymentTargetType => KubernetesConstants.KubernetesTentacleDeploymentTargetType;
        public Type ApiType => typeof(KubernetesTentacleEndpointResource);
        public IValidator Validator => new KubernetesTentacleEndpointValidator();
        private const string FeatureUsageKey = "kubernetestentacles";
        public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes
        {
            // Yields an empty sequence, so no account types are offered for this target type.
            get { yield break; }
        }

        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Yields exactly one pair even when the count is 0; with three such endpoints the pair
            // is ("kubernetestentacles", 3), the count boxed as object.
            yield return (FeatureUsageKey, context.GetEndpoints<KubernetesTentacleEndpoint>().Count());
        }

        /// <summary>
        /// Builds a new mapper on each call from the Proxy document store resolved out of the given
        /// scope; Autofac throws if that store is not registered.
        /// </summary>
        public IMapEndpoint GetMapper(Autofac.ILifetimeScope lifetimeScope) =>
            new KubernetesTentacleEndpointMapper(
                lifetimeScope.Resolve<IReadOnlyDocumentStore<Proxy, string>>());
    }
}
