/*
 * Picks the token generator for a set of SMTP credentials by matching their runtime type: Google
 * credentials get the Google generator and Azure credentials get the Azure one.
 */
using System;
using Octopus.Core.Model.SmtpCredentials;

namespace Octopus.Core.Util.SmtpClient
{
    public class OAuthTokenGeneratorFactory
    {
        private readonly IOAuthTokenGenerator googleOAuthTokenGenerator;
        private readonly IOAuthTokenGenerator azureOAuthTokenGenerator;

        /// <summary>
        /// Takes the concrete generators but stores them as the interface.
        /// </summary>
        public OAuthTokenGeneratorFactory(GoogleOAuthTokenGenerator googleOAuthTokenGenerator, AzureOAuthTokenGenerator azureOAuthTokenGenerator)
        {
            this.googleOAuthTokenGenerator = googleOAuthTokenGenerator;
            this.azureOAuthTokenGenerator = azureOAuthTokenGenerator;
        }
        
        public IOAuthTokenGenerator GetOAuthTokenGenerator(SmtpCredentialDetails configurationCredentials)
        {
            // Type patterns never match null, so null credentials, like any other type, reach the
            // throwing arm.
            return configurationCredentials switch
            {
                GoogleOAuthSmtpCredentialDetails _ => googleOAuthTokenGenerator,
                AzureOAuthSmtpCredentialDetails _ => azureOAuthTokenGenerator,
                _ => throw new Exception("Could not get OAuth token generator because credentials are missing for an OAuth provider")
            };
        }
        
    }
}
