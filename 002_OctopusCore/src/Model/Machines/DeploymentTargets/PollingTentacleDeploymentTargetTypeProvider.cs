/*
 * Supplies the polling tentacle target type's identifier, API resource type, validator, empty
 * account-type list and usage count. The constructor creates one endpoint mapper, and GetMapper
 * returns it without using the scope it is given.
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
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    internal partial class PollingTentacleDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        public DeploymentTargetType DeploymentTargetType => PollingTentacleEndpoint.PollingTentacleDeploymentTargetType;
        public Type ApiType => typeof(PollingTentacleEndpointResource);
        /// <summary>
        /// Each read of Validator constructs a new validator.
        /// </summary>
        public IValidator Validator => new PollingTentacleEndpointValidator();

        public IEnumerable<CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountType> SupportedAccountTypes
        {
            get { yield break; }
        }

        public IEnumerable<(string, object)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Yields a single (key, count) pair; with two polling tentacle endpoints in the
            // context, the count is 2.
            yield return (FeatureUsageKey, context.GetEndpoints<PollingTentacleEndpoint>().Count());
        }

        public IMapEndpoint GetMapper(Autofac.ILifetimeScope lifetimeScope)
        {
            return this.mapper;
        }

        /// <summary>
        /// The mapper must be created here because GetMapper returns the field without building
        /// one.
        /// </summary>
        public PollingTentacleDeploymentTargetTypeProvider()
        {
            this.mapper = new PollingTentacleEndpointMapper();
        }
    }
}
