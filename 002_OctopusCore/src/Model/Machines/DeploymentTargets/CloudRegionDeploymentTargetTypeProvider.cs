/*
 * Plugs the cloud region target type into the endpoint framework. It names the endpoint model and
 * the API resource, and accepts no account types. It reports a count of cloud region endpoints and
 * serves one mapper and a rule-free validator, both made in the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Autofac;
using FluentValidation;
using Octopus.Core.Features.Machines.Endpoints;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Model.Machines.DeploymentTargets
{
    internal partial class CloudRegionDeploymentTargetTypeProvider : IDeploymentTargetTypeProvider
    {
        public DeploymentTargetType DeploymentTargetType => CloudRegionEndpoint.CloudRegionDeploymentTargetType;
        public System.Type ApiType => typeof(CloudRegionEndpointResource);

        public IEnumerable<AccountType> SupportedAccountTypes
        {
            get
            {
                // yield break makes this an empty sequence, so no account type is ever accepted
                // here.
                yield break;
            }
        }

        public IEnumerable<(string Name, object Value)> GetFeatureUsage(IEndpointMetricContext context)
        {
            // Reports one metric pair; Count() walks every cloud region endpoint the context
            // returns, so three endpoints give ("cloudregions", 3).
            yield return ("cloudregions", context.GetEndpoints<CloudRegionEndpoint>().Count());
        }

        public IMapEndpoint GetMapper(ILifetimeScope lifetimeScope)
        {
            // Ignores the lifetime scope and returns the same mapper instance on every call.
            return mapper;
        }

        public CloudRegionDeploymentTargetTypeProvider()
        {
            mapper = new CloudRegionEndpointMapper();
            Validator = new CloudRegionEndpointValidator();
        }

        private class CloudRegionEndpointValidator : AbstractValidator<CloudRegionEndpoint>
        {
            public CloudRegionEndpointValidator()
            {
            }
        }
    }
}
