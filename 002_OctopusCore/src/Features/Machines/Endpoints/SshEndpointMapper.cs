/*
 * Maps SSH endpoints between model and resource. CreateModel rejects an existing endpoint of
 * another type, then validates host, port and fingerprint locally. Next it checks through the two
 * document stores that the referenced account exists and that any given proxy exists. Finally it
 * builds a new model from trimmed strings, while MapToResource copies the stored fields straight
 * across.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.MessageContracts.Features.Machines;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class SshEndpointMapper : IMapEndpoint
    {
        /// <summary>
        /// Account lookups, because an SSH endpoint must reference an existing account.
        /// </summary>
        readonly IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore;
        /// <summary>
        /// Proxy lookups, used only when a ProxyId is supplied.
        /// </summary>
        readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;

        public SshEndpointMapper(IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore, IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore)
        {
            this.accountDocumentStore = accountDocumentStore;
            this.proxyDocumentStore = proxyDocumentStore;
        }

        public ValueTask<EndpointResource> MapToResource(Endpoint model, CancellationToken cancellationToken)
        {
            var castedModel = (SshEndpoint)model;
            return ValueTask.FromResult((EndpointResource)new SshEndpointResource()
            {
                Host = castedModel.Host,
                Port = castedModel.Port,
                Fingerprint = castedModel.Fingerprint,
                HostKeyAlgorithm = castedModel.HostKeyAlgorithm,
                AccountId = castedModel.AccountId,
                ProxyId = castedModel.ProxyId,
                DotNetCorePlatform = castedModel.DotNetCorePlatform
            });
        }

        public async ValueTask<Endpoint> CreateModel(EndpointResource resource, Endpoint existing, CancellationToken cancellationToken)
        {
            var castedResource = resource.CastEndpointResource<SshEndpointResource>();

            if (existing is not null)
                existing.AssertEndpointIsCorrectType<SshEndpoint>();

            // Any validation failure throws before a model is built, so a rejected request
            // produces no endpoint.
            await ValidateResource(castedResource, cancellationToken);

            return new SshEndpoint
            {
                Host = castedResource.Host.Trim(),
                Port = castedResource.Port,
                Fingerprint = castedResource.Fingerprint.Trim(),
                HostKeyAlgorithm = castedResource.HostKeyAlgorithm?.Trim(),
                AccountId = castedResource.AccountId,
                ProxyId = castedResource.ProxyId,
                DotNetCorePlatform = castedResource.DotNetCorePlatform?.Trim()
            };
        }

        async Task ValidateResource(SshEndpointResource resource, CancellationToken cancellationToken)
        {
            if (string.IsNullOrEmpty(resource.Host))
                throw new DomainException("Please provide host address.");

            if (resource.Host.Contains("://"))
                throw new DomainException("Host may not contain a protocol prefix (eg http://)");

            // A colon followed by digits anywhere in the host is rejected. So a port written into
            // the host, such as 'server:22', fails, and the port must go in Port instead.
            if (Regex.IsMatch(resource.Host, ":[0-9]+"))
                throw new DomainException("Host must be a valid hostname or IP Address");

            // Zero or negative ports fail; no upper bound is checked here.
            if (resource.Port <= 0)
                throw new DomainException("Port must be set (usually 22)");

            if (string.IsNullOrEmpty(resource.Fingerprint))
                throw new DomainException("Please provide the fingerprint for this machine.");

            // The account is checked before the proxy, so a request with a bad account fails on
            // the account even if its proxy is also bad.
            await ValidateAccount(resource, cancellationToken);
            await ValidateProxy(resource, cancellationToken);
        }

        async Task ValidateAccount(SshEndpointResource sshEndpoint, CancellationToken cancellationToken)
        {
            // Unlike the proxy, the account is required.
            if (string.IsNullOrEmpty(sshEndpoint.AccountId))
                throw new DomainException("Please specify an account.");

            // The lookup goes through AsUserWithAllPermissions and only tests existence. A missing
            // account throws EntityNotFoundException rather than DomainException.
            var account = await accountDocumentStore.AsUserWithAllPermissions()
                .GetOrNullAsync(sshEndpoint.AccountId, cancellationToken);
            if (account is null)
                throw new EntityNotFoundException($"Account with ID '{sshEndpoint.AccountId}' was not found.");
        }

        async Task ValidateProxy(SshEndpointResource resource, CancellationToken cancellationToken)
        {
            // A null or empty ProxyId means no proxy and skips the lookup.
            if (string.IsNullOrEmpty(resource.ProxyId))
            {
                return;
            }

            var proxy = await proxyDocumentStore.AsUserWithAllPermissions()
                .GetOrNullAsync(resource.ProxyId, cancellationToken);
            if (proxy is null)
                throw new EntityNotFoundException($"Proxy with ID '{resource.ProxyId}' was not found.");
        }
    }
}
