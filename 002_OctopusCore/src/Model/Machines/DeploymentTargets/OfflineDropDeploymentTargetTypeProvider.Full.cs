/*
 * Describes offline drop deployment targets to the host. It gives their target type, API resource
 * type and validator, lists no supported account types and reports a usage count under
 * "offlinedrops". One mapper is created in the constructor and shared by every GetMapper call,
 * while the validator is rebuilt on each read.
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

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    internal class OfflineDropDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        /// <summary>
        /// This mapper is set once in the constructor and never replaced.
        /// </summary>
        private readonly IMapEndpoint mapper;

        public DeploymentTargetType DeploymentTargetType => OfflineDropEndpoint.OfflineDropDeploymentTargetType;
        public System.Type ApiType => typeof(OfflineDropEndpointResource);
        /// <summary>
        /// Unlike the mapper, a new validator is created each time this property is read.
        /// </summary>
        public IValidator Validator => new OfflineDropEndpointValidator();
        private const string FeatureUsageKey = "offlinedrops";
        
        public OfflineDropDeploymentTargetTypeProvider()
        {
            mapper = new OfflineDropEndpointMapper();
        }

        public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes => [];

        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // With two offline drop endpoints in the context, this yields ("offlinedrops", 2).
            yield return (FeatureUsageKey, context.GetEndpoints<OfflineDropEndpoint>().Count());
        }

        /// <summary>
        /// Ignores the lifetime scope and hands back the single shared mapper.
        /// </summary>
        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope) => mapper;
    }
}
