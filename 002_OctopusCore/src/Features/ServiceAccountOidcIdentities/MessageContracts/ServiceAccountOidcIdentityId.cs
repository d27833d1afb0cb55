/*
 * Typed string id for OIDC identities, plus a helper that turns plain strings into it.
 */
using System.Diagnostics.CodeAnalysis;
using CalvaDor.MessageContracts;
using Octopus.Shared.Startup;
using Octopus.TinyTypes;

namespace Octopus.Core.Features.ServiceAccountOidcIdentities.MessageContracts
{
    public class ServiceAccountOidcIdentityId : CaseInsensitiveStringTinyType, IIdTinyType
    {
        public ServiceAccountOidcIdentityId(string value): base(value)
        {
        }
    }

    public static class ServiceAccountOidcIdentityIdExtensionMethods
    {
        [return: NotNullIfNotNull("value")]
        public static ServiceAccountOidcIdentityId? ToServiceAccountOidcIdentityId(this string value)
        {
            // Null, empty or whitespace-only input gives null; any other string is wrapped
            // unchanged, without trimming.
            return !string.IsNullOrWhiteSpace(value) ? new ServiceAccountOidcIdentityId(value) : null;
        }
    }
}
