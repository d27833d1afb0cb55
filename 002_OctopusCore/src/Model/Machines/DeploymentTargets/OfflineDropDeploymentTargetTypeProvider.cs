/*
 * Supplies the offline drop target type's identifier, API resource type, validator, empty
 * account-type list and usage count. Its endpoint mapper takes no dependencies, so the constructor
 * builds it once and GetMapper hands back that instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Validation;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    internal partial class OfflineDropDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        public DeploymentTargetType DeploymentTargetType => OfflineDropEndpoint.OfflineDropDeploymentTargetType;
        public Type ApiType => typeof(OfflineDropEndpointResource);
        public IValidator Validator => new OfflineDropEndpointValidator();

        public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes
        {
            get { yield break; }
        }

        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // The metric key is written inline here, and one pair is yielded even when the count
            // is 0.
            yield return ("offlinedrops", context.GetEndpoints<OfflineDropEndpoint>().Count());
        }

        /// <summary>
        /// The lifetime scope is ignored; callers receive the mapper created in the constructor.
        /// </summary>
        public IMapEndpoint GetMapper(Autofac.ILifetimeScope lifetimeScope)
        {
            return this.mapper;
        }

        public OfflineDropDeploymentTargetTypeProvider()
        {
            this.mapper = new OfflineDropEndpointMapper();
        }
    }
}
