/*
 * Response body for the authentication endpoint: the enabled provider elements, whether auto-login
 * is on, and whether any enabled provider supports password management.
 */
using System.Collections.Generic;
using Octopus.Data.Resources;
using CalvaDor.Extensibility.Authentication.Resources;

namespace CalvaDor.Web.Api.Actions.Authentication
{
    public class AuthenticationResource : Resource
    {
        public List<AuthenticationProviderElement> AuthenticationProviders { get; set; }
        public bool AutoLoginEnabled { get; set; }
        public bool AnyAuthenticationProvidersSupportPasswordManagement { get; set; }
    }
}
