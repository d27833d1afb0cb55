/*
 * Builds a domain endpoint from an endpoint resource by choosing a mapper from the resource's
 * communication style and handing the work to that mapper's CreateModel. Every style except
 * StepPackage is looked up in the deployment target type registry by a provider id, within the
 * injected lifetime scope. StepPackage is resolved straight from the container.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Resources.Endpoints;
using Octopus.Core.Resources.Proxies;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public interface ICreateEndpointFromEndpointResource
    {
         ValueTask<Endpoint> Create(EndpointResource resource, Endpoint? existing, CancellationToken cancellationToken);
         /// <summary>
         /// This overload is a default interface method, so it can only be called through an
         /// ICreateEndpointFromEndpointResource reference. It passes a null existing endpoint,
         /// which means no type check on a previous endpoint.
         /// </summary>
         public ValueTask<Endpoint> Create(EndpointResource resource, CancellationToken cancellationToken) => Create(resource, null, cancellationToken);
    }

    public class CreateEndpointFromEndpointResource : ICreateEndpointFromEndpointResource
    {
        readonly IDeploymentTargetTypeRegistry registry;

        readonly ILifetimeScope lifetimeScope;

        public CreateEndpointFromEndpointResource(IDeploymentTargetTypeRegistry registry, ILifetimeScope lifetimeScope)
        {
            this.registry = registry;
            this.lifetimeScope = lifetimeScope;
        }

        public async ValueTask<Endpoint> Create(EndpointResource resource, Endpoint? existing, CancellationToken cancellationToken)
        {
            // The mapper is chosen before CreateModel runs. An unknown style, or a provider id
            // that has no mapper, throws before any mapping happens.
            return await GetEndpointMapper(resource.CommunicationStyle).CreateModel(resource, existing, cancellationToken);
        }

        IMapEndpoint GetEndpointMapper(CommunicationStyle style)
        {
            // CloudRegion takes its id from the endpoint type's own constant, while the other
            // registry-backed styles use string ids that must match the registered provider ids,
            // ignoring case. No fallback is given here, so a style without a registered mapper
            // makes MapperForTypeProviderId throw InvalidOperationException. Any enum value not
            // listed throws ArgumentOutOfRangeException.
            return style switch
            {
                CommunicationStyle.CloudRegion => registry.MapperForTypeProviderId(lifetimeScope, CloudRegionEndpoint.CloudRegionDeploymentTargetType.Id),
                CommunicationStyle.TentaclePassive => registry.MapperForTypeProviderId(lifetimeScope, "TentaclePassive"),
                CommunicationStyle.TentacleActive => registry.MapperForTypeProviderId(lifetimeScope, "TentacleActive"),
                CommunicationStyle.KubernetesTentacle => registry.MapperForTypeProviderId(lifetimeScope, "KubernetesTentacle"),
                CommunicationStyle.Ssh => registry.MapperForTypeProviderId(lifetimeScope, "Ssh"),
                CommunicationStyle.OfflineDrop => registry.MapperForTypeProviderId(lifetimeScope, "OfflineDrop"),
                CommunicationStyle.AzureWebApp => registry.MapperForTypeProviderId(lifetimeScope, "AzureWebApp"),
                CommunicationStyle.Ftp => registry.MapperForTypeProviderId(lifetimeScope, "Ftp"),
                CommunicationStyle.AzureCloudService => registry.MapperForTypeProviderId(lifetimeScope, "AzureCloudService"),
                CommunicationStyle.AzureServiceFabricCluster => registry.MapperForTypeProviderId(lifetimeScope, "AzureServiceFabricCluster"),
                CommunicationStyle.Kubernetes => registry.MapperForTypeProviderId(lifetimeScope, "Kubernetes"),
                CommunicationStyle.AwsEcsCluster => registry.MapperForTypeProviderId(lifetimeScope, "AwsEcsCluster"),
                CommunicationStyle.StepPackage => lifetimeScope.Resolve<StepPackageEndpointMapper>(),
                _ => throw new ArgumentOutOfRangeException(nameof(style), style, "Unhandled CommunicationStyle enum value")
            };
        }
    }
}
