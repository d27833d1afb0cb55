/*
 * Message contract describing authentication settings: the provider list, switches for login and
 * API-key features, and the default and maximum API-key expiry in days.
 */
using System.Collections.Generic;
using CalvaDor.Extensibility.Authentication.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.Authentication
{
    [MessageContract]
    public class AuthenticationResource : Resource
    {
        /// <summary>
        /// Has no initialiser, so it stays null until it is assigned.
        /// </summary>
        public List<AuthenticationProviderElement> AuthenticationProviders { get; set; }
        public bool AutoLoginEnabled { get; set; }
        public bool AnyAuthenticationProvidersSupportPasswordManagement { get; set; }
        public bool RememberMeEnabled { get; set; }
        public bool UserApiKeysEnabled { get; set; }
        public int ApiKeyDefaultExpiryDays { get; set; }
        public int ApiKeyMaxExpiryDays { get; set; }
    }
}
