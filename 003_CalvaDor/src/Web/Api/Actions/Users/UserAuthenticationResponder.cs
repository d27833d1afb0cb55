/*
 * Tells the caller which authentication providers are on and whether the caller may edit the login
 * identities of a given user. The user id comes from the route, the edit right comes from the
 * caller's permissions and the self-service setting, and the provider list comes from the injected
 * providers. Both are returned in a UserAuthenticationResource with status OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Authentication.Extensions;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions.Users
{
    public class UserAuthenticationResponder : CustomActionResponder<UserAuthenticationResponder>
    {
        /// <summary>
        /// The userId parameter is registered as not required, so the id can be null here.
        /// </summary>
        private static readonly ParameterProperty<string> UserIdParameter = RegisterParameter<string>("userId", "ID of the resource being edited", false);
        private static readonly OctopusJsonRegistration<UserAuthenticationResource> ResultRegistration = RegisterReturnedResponse<UserAuthenticationResource>(Nancy.HttpStatusCode.OK);

        private readonly IEnumerable<IAuthenticationProvider> authenticationProviders;
        private readonly IOctopusAuthenticationConfigurationStore authenticationConfigurationStore;
        private readonly ISinglePartitionPrincipal singlePartitionPrincipal;

        public UserAuthenticationResponder(IEnumerable<IAuthenticationProvider> authenticationProviders,
            IOctopusAuthenticationConfigurationStore authenticationConfigurationStore,
            ISinglePartitionPrincipal singlePartitionPrincipal)
        {
            this.authenticationProviders = authenticationProviders;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
            this.singlePartitionPrincipal = singlePartitionPrincipal;
        }

        /// <summary>
        /// The action declares no specific permission, and the edit right is worked out inside
        /// ExecuteRegistered from the caller and the target id.
        /// </summary>
        protected override Permission? ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered()
        {
            var id = UserIdParameter.GetValue(this);
            // Ids are compared case-insensitively. A null id gives false, so only the permission
            // paths can grant editing.
            var doesCurrentUserMatchTheId = OctopusPrincipal.Id.Equals(id, StringComparison.OrdinalIgnoreCase);
            
            // UserEdit or ConfigureSecurity lets the caller edit identities for any user; UserModifyOwn
            // only counts when the id is the caller's own.
            var hasUserModifyPrivileges = singlePartitionPrincipal.IsAuthorizedFor(Permission.UserEdit)
                                          || (doesCurrentUserMatchTheId && singlePartitionPrincipal.IsAuthorizedFor(Permission.UserModifyOwn))
                                          || singlePartitionPrincipal.IsAuthorizedFor(Permission.ConfigureSecurity);

            // Only enabled providers are listed. Providers for user identities come first
            // (descending on a bool puts true first), then providers without forms login before
            // those with it, then by name. Self-service editing, when enabled in configuration,
            // only helps when the target id is the caller's own.
            var result = new UserAuthenticationResource
            {
                AuthenticationProviders = authenticationProviders
                    .Where(p => p.IsEnabled)
                    .Select(p => p.GetAuthenticationProviderElement())
                    .OrderByDescending(p => p.IdentityType == IdentityType.User)
                    .ThenBy(p => p.FormsLoginEnabled)
                    .ThenBy(p => p.Name).ToList(),

                CanCurrentUserEditIdentitiesForUser = hasUserModifyPrivileges || (authenticationConfigurationStore.GetIsSelfServiceIdentityEditingEnabled() && doesCurrentUserMatchTheId)
            };

            return ResultRegistration.ReturnOctopusJson(this, result);

        }
    }

    /// <summary>
    /// Response body: the ordered provider elements and the single edit flag computed above.
    /// </summary>
    public class UserAuthenticationResource : Data.Resources.Resource
    {
        public List<AuthenticationProviderElement> AuthenticationProviders { get; set; }
        public bool CanCurrentUserEditIdentitiesForUser { get; set; }
    }
}
