/*
 * Reads and writes the signing-key configuration document, stored under a fixed singleton id
 * through the base document store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Signing;
using Octopus.Data.Storage.Configuration;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;

namespace Octopus.Core.Configuration
{
    public class SigningKeyConfigurationStore : ConfigurationDocumentStore<SigningKeyConfiguration>, ISigningKeyConfigurationStore
    {
        public const string SingletonId = "signing-key";

        public SigningKeyConfigurationStore(IConfigurationStore configurationStore) : base(configurationStore)
        {
        }

        public override string Id => SingletonId;

        /// <summary>
        /// Each getter reads one property of the stored document through GetProperty.
        /// </summary>
        public int GetExpireAfterDays() => GetProperty(c => c.ExpireAfterDays);

        public int GetRevokeAfterDays() => GetProperty(c => c.RevokeAfterDays);

        public PublicKeyHostingLocation GetPublicKeyHostingLocation() => GetProperty(c => c.PublicKeyHostingLocation);

        /// <summary>
        /// Unlike the property getters, Get throws when no document has been stored, so callers
        /// never receive null.
        /// </summary>
        public SigningKeyConfiguration Get() => GetConfiguration() ?? throw new System.Exception("Signing key configuration not found");

        /// <summary>
        /// Replaces the whole document, passing the caller's cancellation token through to the base
        /// store.
        /// </summary>
        public async Task Set(SigningKeyConfiguration configuration, CancellationToken cancellationToken) =>
            await SetConfiguration(configuration, cancellationToken);
    }
}
