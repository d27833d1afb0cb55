/*
 * Builds a client for the dynamic workers leasing service from stored configuration. Each call to
 * CreateDynamicWorkersClient reads the leaser host and API key from the configuration store and
 * the installation id from its provider. It then passes them to the client together with a
 * delegate over the shared HTTP client factory.
 */
using System;
using System.Net.Http;
using Octopus.Core.Extensions;
using Octopus.Core.Http;
using Octopus.Core.Features.Licensing;
using Octopus.DynamicWorkers.Client;

namespace Octopus.Core.DynamicWorkerPool
{
    public class DynamicWorkerClientFactory : IDynamicWorkerClientFactory
    {
        private readonly IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore;
        private readonly IOctopusHttpClientFactory httpClientFactory;
        private readonly IInstallationIdProvider installationIdProvider;

        public DynamicWorkerClientFactory(IDynamicWorkerPoolConfigurationStore dynamicWorkerConfigurationStore, IOctopusHttpClientFactory httpClientFactory,
            IInstallationIdProvider installationIdProvider)
        {
            this.dynamicWorkerConfigurationStore = dynamicWorkerConfigurationStore;
            this.httpClientFactory = httpClientFactory;
            this.installationIdProvider = installationIdProvider;
        }

        public IDynamicWorkersClient CreateDynamicWorkersClient()
        {
            // The host string is parsed as a Uri first, so a malformed host throws
            // UriFormatException here, and the client receives the Uri's normalized text rather
            // than the raw setting.
            var leaserHostUrl = new Uri(dynamicWorkerConfigurationStore.GetLeaserHost());
            var installationId = installationIdProvider.GetInstallationId();
            var leaserApiKey = dynamicWorkerConfigurationStore.GetApiKey();

            return new DynamicWorkersClient(() => httpClientFactory.CreateClient(), leaserHostUrl.ToString(), installationId.ToString(), leaserApiKey.Value, true);
        }
    }
}
