/*
 * Checks Tentacle endpoint resources before they are accepted, throwing DomainException on the
 * first failed rule. Listening and polling endpoints both must have a thumbprint made only of
 * hexadecimal characters. A listening endpoint's trimmed URI must start with "https", and any
 * proxy id it names must exist in the proxy store, or EntityNotFoundException is thrown. A polling
 * endpoint's trimmed URI must start with "poll". Only the URI prefix is checked; the rest of the
 * URI is not parsed.
 */
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Persistence;
using Octopus.Core.Resources.Endpoints;

namespace Octopus.Core.Features.Machines.Endpoints
{
    public class TentacleEndpointResourceValidator
    {
        public static async Task ValidateResourceAsync(IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore, IListeningTentacleEndpointResource resource, CancellationToken cancellationToken)
        {
            ValidateResourceThumbprint(resource);

            if (string.IsNullOrEmpty(resource.Uri))
            {
                throw new DomainException(
                    "Please specify the URI for this listening Tentacle which should look like 'https://hostname:10933/'");
            }

            if (!resource.Uri.Trim().StartsWith("https"))
            {
                throw new DomainException("An HTTPS address must be supplied for the machines's URI");
            }

            // An empty or null proxy id skips the lookup, so proxies are optional.
            if (!string.IsNullOrEmpty(resource.ProxyId))
            {
                // The lookup goes through AsUserWithAllPermissions, so its result is not narrowed
                // by the calling user's permissions.
                if (await proxyDocumentStore.AsUserWithAllPermissions().GetOrNullAsync(resource.ProxyId, cancellationToken) == null)
                {
                    throw new EntityNotFoundException($"Proxy with ID '{resource.ProxyId}' was not found.");
                }
            }
        }

        public static void ValidateResource(IPollingTentacleEndpointResource resource)
        {
            ValidateResourceThumbprint(resource);

            if (string.IsNullOrEmpty(resource.Uri))
            {
                throw new DomainException("Please specify the URI for this polling Tentacle which should look like 'poll://nvpv4doqf2f3id45t1xn/'");
            }

            // Same check as the listening case but with the "poll" prefix, so an https URI is
            // rejected here.
            if (!resource.Uri.Trim().StartsWith("poll"))
            {
                throw new DomainException("A polling tentacle URI should look like 'poll://nvpv4doqf2f3id45t1xn/'");
            }
        }

        static void ValidateResourceThumbprint(ITentacleEndpointResource resource)
        {
            if (string.IsNullOrEmpty(resource.Thumbprint))
            {
                throw new DomainException("Please provide a thumbprint for this machine.");
            }

            // Any length of hex digits passes, for example "AB12cd", while separators such as
            // "AB:12" or spaces fail.
            if (!Regex.IsMatch(resource.Thumbprint, "^[A-Fa-f0-9]+$"))
            {
                throw new DomainException("Thumbprints must only contain letters A to F and numbers.");
            }
        }
    }
}
