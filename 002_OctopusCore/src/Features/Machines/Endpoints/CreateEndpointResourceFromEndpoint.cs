/*
 * Turns a domain endpoint into an endpoint resource. The mapper is chosen by the endpoint's own
 * deployment target type id, not by a communication style. When the registry supplies no mapper
 * for that id, the step package mapper is used instead of throwing.
 */
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Model.Machines.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    /// <summary>
    /// Represents the mapping functionality to convert a domain endpoint to an endpoint resource
    /// </summary>
    public interface ICreateEndpointResourceFromEndpoint
    {
         ValueTask<EndpointResource> Create(Endpoint source, CancellationToken cancellationToken);
    }

    public class CreateEndpointResourceFromEndpoint : ICreateEndpointResourceFromEndpoint
    {
        readonly IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry;
        readonly ILifetimeScope lifetimeScope;

        public CreateEndpointResourceFromEndpoint(
            IDeploymentTargetTypeRegistry deploymentTargetTypeRegistry,
            ILifetimeScope lifetimeScope)
        {
            this.deploymentTargetTypeRegistry = deploymentTargetTypeRegistry;
            this.lifetimeScope = lifetimeScope;
        }

        public async ValueTask<EndpointResource> Create(Endpoint source, CancellationToken cancellationToken)
        {
            // The fallback runs only when the registry returns no provider, or a provider whose
            // GetMapper returns null. Because of this, every deployment target type without its
            // own mapper is handled by StepPackageEndpointMapper.
            return await deploymentTargetTypeRegistry.MapperForTypeProviderId(
                lifetimeScope,
                source.DeploymentTargetType.Id,
                scope => scope.Resolve<StepPackageEndpointMapper>()).MapToResource(source, cancellationToken);
        }
    }
}
