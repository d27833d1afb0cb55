/*
 * Supplies the listening tentacle target type's identifier, API resource type, validator, empty
 * account-type list and usage metric. It also supplies an endpoint mapper, which it builds from a
 * Proxy store resolved out of the caller's Autofac scope.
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
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    internal partial class ListeningTentacleDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        public DeploymentTargetType DeploymentTargetType => ListeningTentacleEndpoint.ListeningTentacleDeploymentTargetType;
        public Type ApiType => typeof(ListeningTentacleEndpointResource);
        /// <summary>
        /// A fresh validator is created on every read of this property.
        /// </summary>
        public IValidator Validator => new ListeningTentacleEndpointValidator();
        private const string FeatureUsageKey = "listeningtentacles";

        public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes
        {
            get { yield break; }
        }

        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // One pair per call; the count enumerates every listening tentacle endpoint the
            // context returns and is 0 if there are none.
            yield return (FeatureUsageKey, context.GetEndpoints<ListeningTentacleEndpoint>().Count());
        }

        /// <summary>
        /// A new mapper is created per call; the scope must be able to resolve the read-only Proxy
        /// store, or resolution fails.
        /// </summary>
        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope) =>
            new ListeningTentacleEndpointMapper(lifetimeScope.Resolve<IReadOnlyDocumentStore<Proxy, string>>());
    }
}
