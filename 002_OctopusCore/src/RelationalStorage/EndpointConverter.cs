/*
 * Configures the inherited-class converter for Endpoint, where the CommunicationStyle property
 * selects the concrete endpoint type through a static table of designator strings.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Security.MasterKey;

namespace Octopus.Core.RelationalStorage
{
    public class EndpointConverter : OctopusInheritedClassConverter<Endpoint>
    {
        /// <summary>
        /// Keys are designator values rather than class names: for example, None selects
        /// CloudRegionEndpoint and TentacleActive selects PollingTentacleEndpoint.
        /// </summary>
        static readonly IDictionary<string, Type> Mappings = new Dictionary<string, Type>
        {
            {"None", typeof(CloudRegionEndpoint)},
            {"TentaclePassive", typeof(ListeningTentacleEndpoint)},
            {"TentacleActive", typeof(PollingTentacleEndpoint) },
            {"Ssh", typeof(SshEndpoint) },
            {"OfflineDrop", typeof(OfflineDropEndpoint) },
            {"AzureWebApp", typeof(AzureWebAppEndpoint) },
            {"AzureCloudService", typeof(AzureCloudServiceEndpoint) },
            {"AzureServiceFabricCluster", typeof(AzureServiceFabricClusterEndpoint) },
            {"Kubernetes", typeof(KubernetesEndpoint) },
        };

        /// <summary>
        /// Passes null for the relational mappings, unlike FeedConverter.
        /// </summary>
        public EndpointConverter(IMasterKeyEncryption masterKey) : base(masterKey, null)
        {
        }

        protected override IDictionary<string, Type> DerivedTypeMappings => Mappings;
        protected override string TypeDesignatingPropertyName => "CommunicationStyle";
    }
}
