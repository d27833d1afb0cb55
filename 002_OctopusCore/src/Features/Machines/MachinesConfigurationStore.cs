/*
 * Stores machine-related configuration as a document with the id "machines". It exposes whether
 * SHA-1 certificates are allowed.
 */
using Octopus.Core.Model.Machines;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Features.Machines
{
    public class MachinesConfigurationStore : ConfigurationDocumentStore<MachinesConfiguration>, IMachinesConfigurationStore
    {
        public MachinesConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }
        
        /// <summary>
        /// Reads the AllowSha1Certificates flag through the base store's GetProperty accessor.
        /// </summary>
        public bool GetAreSha1CertificatesAllowed()
        {
            return GetProperty(c => c
                .AllowSha1Certificates
            );
        }
        
        public override string Id => "machines";
    }
}
