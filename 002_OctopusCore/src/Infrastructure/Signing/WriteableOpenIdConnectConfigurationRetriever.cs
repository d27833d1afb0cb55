using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.Protocols;
using Microsoft.IdentityModel.Protocols.OpenIdConnect;

namespace Octopus.Core.Infrastructure.Signing
{
    /// <summary>
    /// This implementation of IConfigurationRetriever allows key modifications at runtime.
    /// goal is to allow modification of keys once this value has been consumed by the JWT validation library
    /// </summary>
    public class WriteableOpenIdConnectConfigurationRetriever : IWriteableOpenIdConnectConfigurationRetriever, IConfigurationRetriever<OpenIdConnectConfiguration>
    {
        readonly IConfigurationRetriever<OpenIdConnectConfiguration> underlyingConfigurationRetriever = new OpenIdConnectConfigurationRetriever();
        /// <summary>
        /// Keyed by the exact address string, with no normalisation, so the lookup in
        /// GetConfigurationAsync must match the same text.
        /// </summary>
        readonly ConcurrentDictionary<string, OpenIdConnectConfiguration> explicitlySetConfigurationByMetadataAddress = new ();
        
        public void AddConfiguration(string issuerAddress, OpenIdConnectConfiguration configuration)
        {
            // Last write wins: a later call for the same address replaces the earlier
            // configuration.
            explicitlySetConfigurationByMetadataAddress.AddOrUpdate(issuerAddress, configuration, (_, _) =>  configuration);
        }

        public async Task<OpenIdConnectConfiguration> GetConfigurationAsync(string address, IDocumentRetriever retriever, CancellationToken cancel)
        {
            // if someone has been adding in memory configurations, we shortcut and return their configuration if it matches
            // the passed-in address
            if (explicitlySetConfigurationByMetadataAddress.TryGetValue(address, out OpenIdConnectConfiguration? explicitlySetConfiguration))
            {
                // Configurations set in memory always take precedence over fetching the metadata
                // document.
                return explicitlySetConfiguration;
            }

            // otherwise, defer to default behaviors
            return await underlyingConfigurationRetriever.GetConfigurationAsync(address, retriever, cancel);
        }
    }
}
