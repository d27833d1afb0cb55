/*
 * Obtains an SMTP access token from Microsoft identity. An OIDC token from the injected generator
 * serves as the client assertion of a confidential client. GenerateOAuthToken checks the
 * credential type, builds the tenant authority, gets the assertion and parses the scopes, then
 * runs a client-credentials request through MSAL.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Identity.Client;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.SmtpCredentials;


namespace Octopus.Core.Util.SmtpClient
{ 
   public class AzureOAuthTokenGenerator: IOAuthTokenGenerator
    {
        /// <summary>
        /// Used whenever the configured scope string yields no usable scope.
        /// </summary>
        const string DefaultScope = "https://outlook.office365.com/.default";
        private readonly IOidcTokenGenerator oidcTokenGenerator;
        public AzureOAuthTokenGenerator(IOidcTokenGenerator oidcTokenGenerator)
        {
            this.oidcTokenGenerator = oidcTokenGenerator;
        }

        public async Task<string> GenerateOAuthToken(SmtpConfiguration configuration, CancellationToken cancellationToken)
        {
            var azureOAuthDetails = configuration.Credentials as AzureOAuthSmtpCredentialDetails;
            if (azureOAuthDetails == null)
            {
                throw new Exception("Could not generate OAuth token because Azure OAuth credentials are missing");
            }
            var oidcContext = new SmtpOpenIdConnectContext(azureOAuthDetails.Audience);
            var authority = "https://login.microsoftonline.com/" + azureOAuthDetails.TenantId;
            var clientAssertion = string.Empty;
            var oidcTokenResult = oidcTokenGenerator.GenerateOidcToken(oidcContext);
            // Only a successful OIDC result fills the assertion; otherwise the empty string set
            // above reaches the builder.
            if (oidcTokenResult.IsSuccess)
            {
                clientAssertion = oidcTokenResult.Value.Token;
            }
            var parsedScopes = ParseScopes(azureOAuthDetails.Scopes);

            // The second WithAuthority argument asks MSAL to validate the authority.
            var app = ConfidentialClientApplicationBuilder.Create(azureOAuthDetails.ClientId)
                .WithAuthority(authority,true)
                .WithClientAssertion(clientAssertion)
                .Build();
            var result = await app.AcquireTokenForClient(parsedScopes).ExecuteAsync(cancellationToken);
            return result.AccessToken;
        }

        static  List<string> ParseScopes(string scopeString)
        {
            if (string.IsNullOrWhiteSpace(scopeString))
            {
                return [DefaultScope];
            }

            // Example: " a, ,b " becomes ["a", "b"]; a string of only commas leaves an empty list,
            // which falls back to the default.
            var scopes = scopeString
                .Split(',')
                .Select(scope => scope.Trim())
                .Where(scope => !string.IsNullOrWhiteSpace(scope))
                .ToList();
            
            return scopes.Count > 0 ? scopes : [DefaultScope];
        }

    }
}
