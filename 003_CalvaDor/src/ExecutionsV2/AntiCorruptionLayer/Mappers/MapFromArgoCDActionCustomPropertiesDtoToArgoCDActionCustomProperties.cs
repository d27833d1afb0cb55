/*
 * Converts an ArgoCD custom-properties message DTO into the domain ArgoCDActionCustomProperties.
 * It projects the gateways, the applications and the undeployable application/gateway pairs
 * through two local helper functions.
 */
using System.Linq;
using Octopus.Core.Features.Kubernetes.ArgoCD.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.StartExecution.ActionCustomProperties;

namespace CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;

public class MapFromArgoCDActionCustomPropertiesDtoToArgoCDActionCustomProperties
{
    public static ArgoCDActionCustomProperties MapArgoCDActionCustomProperties(ArgoCDActionCustomPropertiesDto argoCDActionCustomProperties)
    {
        // Each collection becomes a new array. Undeployable entries map both halves of each tuple
        // with the same helpers, so a gateway converts the same way on its own or in a pair.
        return new ArgoCDActionCustomProperties
        {
            Gateways = argoCDActionCustomProperties.Gateways.Select(MapGateway).ToArray(),
            Applications = argoCDActionCustomProperties.Applications.Select(MapApplication).ToArray(),
            UndeployableApplications = argoCDActionCustomProperties.UndeployableApplications.Select(tuple => (MapApplication(tuple.Application), MapGateway(tuple.Gateway))).ToArray()
        };

        // Only Id and Name are carried over, and Id is unwrapped through its Value property.
        ArgoCDGateway MapGateway(ExecutionsArgoCDGatewayDto gateway)
        {
            return new ArgoCDGateway
            {
                Id = gateway.Id.Value,
                Name = gateway.Name
            };
        }

        // Passes nine DTO fields to the constructor, with RepoUrls copied into a new array.
        // WebUIUri is set afterwards through an object initializer.
        ArgoCDApplication MapApplication(ExecutionsArgoCDApplicationDto application)
        {
            return new ArgoCDApplication(application.Id, application.Name, application.RepoUrls.ToArray(), application.ArgoCDGatewayId, application.KubernetesNamespace, application.Manifest, application.DefaultRegistry, application.IsStale, application.SourceCount)
            {
                WebUIUri = application.WebUIUri
            };
        }
    }
}
