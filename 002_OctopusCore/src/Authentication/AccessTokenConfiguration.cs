/*
 * Supplies access token settings. The issuer is the configured OpenID Connect issuer URL, or the
 * server base URL when none is set. The audience repeats the issuer. Tokens last one hour, are
 * signed with PS256, and tolerate two minutes of clock skew.
 */
using System;
using Octopus.Core.Configuration;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace Octopus.Core.Authentication
{
    public class AccessTokenConfiguration : IAccessTokenConfiguration
    {
        readonly IServerUrlConfiguration serverUrlConfiguration;
        readonly IAuthenticationConfigurationStore authenticationConfigurationStore;

        public AccessTokenConfiguration(IServerUrlConfiguration serverUrlConfiguration,
            IAuthenticationConfigurationStore authenticationConfigurationStore)
        {
            this.serverUrlConfiguration = serverUrlConfiguration;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
        }

        public string Issuer
        {
            get
            {
                var issuer = authenticationConfigurationStore.GetOpenIdConnectIssuerUrl();
                if (string.IsNullOrWhiteSpace(issuer))
                {
                    issuer = serverUrlConfiguration.BaseUrl.AbsoluteUri;
                }
            
                return issuer.TrimEnd('/');
            }
        }

        public string Audience => Issuer;

        public TimeSpan ExpiryTime => TimeSpan.FromHours(1);

        public string SigningAlgorithm => "PS256";

        public TimeSpan MaximumClockSkew => TimeSpan.FromMinutes(2);
    }
}
