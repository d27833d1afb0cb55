/*
 * Collects identity metadata from every registered IUseAuthenticationIdentities and returns it as
 * the Providers array of one resource, one entry per provider in enumeration order.
 */
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Octopus.Core.Resources;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.Authentication.Extensions.Identities;
using CalvaDor.Extensibility.Authentication.Resources.Identities;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserIdentityMetadataAction : CustomActionResponder<UserIdentityMetadataAction>
    {
        readonly IEnumerable<IUseAuthenticationIdentities> externalIdentityProviders;

        public UserIdentityMetadataAction(IEnumerable<IUseAuthenticationIdentities> externalIdentityProviders)
        {
            this.externalIdentityProviders = externalIdentityProviders;
        }

        protected override Permission ActionLevelPermission => Permission.None;

        protected override Response Execute()
        {
            // ToArray calls every provider's GetMetadata here, so a failure in any one of them
            // fails the request before a response is built, not during serialization.
            var metadata = externalIdentityProviders.Select(p => p.GetMetadata()).ToArray();
            return Response.AsOctopusJson(new UserIdentityMetadataResource { Providers = metadata });
        }
    }

    public class UserIdentityMetadataResource : Resource
    {
        public IdentityMetadataResource[] Providers { get; set; }
    }
}
