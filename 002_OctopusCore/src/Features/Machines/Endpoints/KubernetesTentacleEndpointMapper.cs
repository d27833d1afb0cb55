/*
 * Converts Kubernetes agent endpoints in both directions between the stored
 * KubernetesTentacleEndpoint model and KubernetesTentacleEndpointResource. MapToResource copies
 * the model's nested tentacle configuration and its optional agent details into resource objects.
 * CreateModel checks the requested communication mode against any existing endpoint, validates the
 * configuration, and then builds a fresh model. The two private
 * ConvertTentacleEndpointConfiguration overloads translate the nested listening or polling
 * configuration each way. The injected proxy store is used only while validating a listening
 * configuration.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.HostServices.Mapping;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class KubernetesTentacleEndpointMapper : IMapEndpoint
    {
        /// <summary>
        /// Read-only proxy lookups, passed to the validator so that a listening configuration's
        /// ProxyId can be checked.
        /// </summary>
        readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;

        public KubernetesTentacleEndpointMapper(IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore)
        {
            this.proxyDocumentStore = proxyDocumentStore;
        }

        public async ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken)
        {
            // Completes at once, because the method does no asynchronous work.
            await Task.CompletedTask;
            var kubernetesTentacleModel = (KubernetesTentacleEndpoint)model;
            // Agent details are optional, so a model without them gives a null in the resource. A
            // missing permissions controller version also maps to null through the conditional
            // ToString.
            var details = kubernetesTentacleModel.KubernetesAgentDetails != null ? new KubernetesAgentDetailsResource(
                    kubernetesTentacleModel.KubernetesAgentDetails.AgentVersion.ToString() ?? string.Empty,
                    kubernetesTentacleModel.KubernetesAgentDetails.TentacleVersion.ToString() ?? string.Empty,
                    kubernetesTentacleModel.KubernetesAgentDetails.UpgradeStatus,
                    kubernetesTentacleModel.KubernetesAgentDetails.PermissionsControllerUpgradeStatus,
                    kubernetesTentacleModel.KubernetesAgentDetails.HelmReleaseName,
                    kubernetesTentacleModel.KubernetesAgentDetails.KubernetesNamespace,
                    kubernetesTentacleModel.KubernetesAgentDetails.KubernetesMonitorEnabled,
                    kubernetesTentacleModel.KubernetesAgentDetails.KubernetesMonitorStatus
                        .ToKubernetesMonitorStatusResource(),
                    kubernetesTentacleModel.KubernetesAgentDetails.OctopusPermissionsControllerVersion
                        ?.ToString())
                : null;

            // ConvertTentacleEndpointConfiguration rebuilds the nested configuration as a
            // listening or polling resource, keeping the mode of the stored model.
            return new KubernetesTentacleEndpointResource(ConvertTentacleEndpointConfiguration(kubernetesTentacleModel.TentacleEndpointConfiguration))
            {
                DefaultNamespace = kubernetesTentacleModel.DefaultNamespace,
                KubernetesAgentDetails = details,
                UpgradeLocked = kubernetesTentacleModel.UpgradeLocked
            };
        }

        public async ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint existing, CancellationToken cancellationToken)
        {
            var kubernetesTentacleResource = resource.CastEndpointResource<KubernetesTentacleEndpointResource>();
            // On create, existing is null, so the mode check below is skipped and the new model
            // starts with no agent details.
            var modelToBeUpdated = existing is not null ? existing.CastEndpoint<KubernetesTentacleEndpoint>() : null;

            // Current check is Resource Polling vs Resource Listening ... from the UI there is no way to change between the 2.
            // This checks that the model is the same as the resource being created since we can't change the type of the endpoint.
            if (modelToBeUpdated is not null)
            {
                // Modes are compared by interface. A stored polling endpoint (false) with a
                // listening resource (true) differs and throws, while polling to polling passes
                // even if Uri or Thumbprint change.
                var isListeningResource = kubernetesTentacleResource.TentacleEndpointConfiguration is IListeningTentacleEndpointResource;
                var isListeningTentacle = modelToBeUpdated.TentacleEndpointConfiguration is IListeningTentacleEndpoint;
                if (isListeningResource != isListeningTentacle)
                {
                    throw new DomainException(
                        "Cannot change Kubernetes Tentacle communication mode from Polling to Listening and vice versa.");
                }
            }

            // Validation runs after the mode check and before any conversion, so a rejected
            // resource never reaches the Uri parsing in ConvertTentacleEndpointConfiguration.
            await ValidateTentacleConfiguration(kubernetesTentacleResource, cancellationToken);

            // A new model is built rather than the existing one being changed. Agent details are
            // copied from the stored model, not from the resource, so details sent in the resource
            // are ignored.
            return new KubernetesTentacleEndpoint(ConvertTentacleEndpointConfiguration(kubernetesTentacleResource.TentacleEndpointConfiguration))
            {
                DefaultNamespace = kubernetesTentacleResource.DefaultNamespace,
                KubernetesAgentDetails = modelToBeUpdated?.KubernetesAgentDetails,
                UpgradeLocked = kubernetesTentacleResource.UpgradeLocked
            };
        }

        /// <summary>
        /// Any configuration that is not IListeningTentacleEndpoint becomes a polling resource, and
        /// only the listening branch carries ProxyId. Uri is turned into text with ToString.
        /// </summary>
        static TentacleEndpointConfigurationResource ConvertTentacleEndpointConfiguration(ITentacleEndpoint source)
        {
            if (source is IListeningTentacleEndpoint listeningSource)
                return new ListeningTentacleEndpointConfigurationResource(listeningSource.Thumbprint, listeningSource.Uri.ToString())
                {
                    ProxyId = listeningSource.ProxyId
                };
            return new PollingTentacleEndpointConfigurationResource(source.Thumbprint, source.Uri.ToString());
        }

        TentacleEndpointConfiguration ConvertTentacleEndpointConfiguration(ITentacleEndpointResource source)
        {
            if (source is IListeningTentacleEndpointResource listeningSource)
                return new ListeningTentacleEndpointConfiguration
                {
                    Uri = new Uri(source.Uri.Trim()),
                    Thumbprint = source.Thumbprint.Trim(),
                    ProxyId = listeningSource.ProxyId
                };
            return new PollingTentacleEndpointConfiguration
            {
                Uri = new Uri(source.Uri.Trim()),
                Thumbprint = source.Thumbprint.Trim()
            };
        }

        async Task ValidateTentacleConfiguration(KubernetesTentacleEndpointResource resource, CancellationToken cancellationToken)
        {
            // Listening configurations are validated asynchronously, because that validator is
            // given the proxy store; polling ones are validated synchronously. A configuration
            // that matches neither case passes with no validation.
            switch (resource.TentacleEndpointConfiguration)
            {
                case IListeningTentacleEndpointResource listeningResource:
                    await TentacleEndpointResourceValidator.ValidateResourceAsync(proxyDocumentStore, listeningResource, cancellationToken);
                    break;
                case IPollingTentacleEndpointResource pollingResource:
                    TentacleEndpointResourceValidator.ValidateResource(pollingResource);
                    break;
            }
        }
    }
}
