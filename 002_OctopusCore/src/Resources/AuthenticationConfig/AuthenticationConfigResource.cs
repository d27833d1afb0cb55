using CalvaDor.MessageContracts;

namespace Octopus.Core.Resources.AuthenticationConfig
{
    /// <summary>
    /// The API form of the authentication configuration document. The API key expiry days are
    /// nullable: a resource sent back without both leaves the stored expiry settings as they are.
    /// </summary>
    public class AuthenticationConfigResource : Resource
    {
        public AuthenticationConfigResource()
        {
        }

        public AuthenticationConfigResource(string id)
        {
            Id = id;
        }

        public string[] TrustedRedirectUrls { get; set; } = [];
        public bool AutoLoginEnabled { get; set; }
        public bool IsSelfServiceIdentityEditingEnabled { get; set; }
        public string? CookieDomain { get; set; }
        public int SessionTimeoutInSeconds { get; set; }
        public int MaximumSessionDurationInSeconds { get; set; }
        public bool RememberMeEnabled { get; set; }
        public bool UserApiKeysEnabled { get; set; }
        public int? ApiKeyDefaultExpiryDays { get; set; }
        public int? ApiKeyMaxExpiryDays { get; set; }
        public OidcConfigResource OidcConfigurationSettings { get; set; } = new();
    }
}
