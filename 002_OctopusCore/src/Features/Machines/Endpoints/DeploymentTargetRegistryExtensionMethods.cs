/*
 * Finds the mapper for a deployment target type id. It takes the latest provider for that id, then
 * an optional fallback, and throws if neither yields a mapper.
 */
using System;
using Autofac;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    internal static class DeploymentTargetRegistryExtensionMethods
    {
        internal static IMapEndpoint MapperForTypeProviderId(
            this IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            ILifetimeScope lifetimeScope,
            string typeProviderId,
            Func<ILifetimeScope, IMapEndpoint>? fallback = null)
        {
            var deploymentTargetTypeProvider = deploymentTargetTypeRegistry.GetLatestTypeProviderById(typeProviderId);
            // A missing provider and a provider that returns no mapper both end up as null here.
            // Either case sends the lookup on to the fallback.
            var mapper = deploymentTargetTypeProvider?.GetMapper(lifetimeScope);
            if (mapper == null)
            {
                mapper = fallback?.Invoke(lifetimeScope);
            }

            // Because of this check, the method never returns null. Callers get either a mapper or
            // an InvalidOperationException.
            if (mapper == null)
            {
                throw new InvalidOperationException("No DeploymentTargetTypeProvider could be found for Id " + typeProviderId);
            }

            return mapper;
        }
    }
}
