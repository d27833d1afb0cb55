/*
 * Obtains a Gmail SMTP access token through three chained HTTP calls, each consuming the previous
 * result. An OIDC token from the injected generator is exchanged at Google STS for a federated
 * access token. That token authorises the IAM credentials signJwt call, which signs a claim set
 * for the service account. The signed JWT is then exchanged at the OAuth2 token endpoint for the
 * final access token. Each call uses its own client from the factory and disposes it. Any
 * non-success status, or a response missing its token, throws with the status and body.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Http;
using Octopus.Core.Authentication;
using Octopus.Core.Model.Smtp;
using Octopus.Core.Model.SmtpCredentials;
using Octopus.Time;


namespace Octopus.Core.Util.SmtpClient
{ 
    public class GoogleOAuthTokenGenerator: IOAuthTokenGenerator
    {
        private readonly IClock clock;
        private readonly IOctopusHttpClientFactory httpClientFactory;
        private readonly IOidcTokenGenerator oidcTokenGenerator;
        
        public GoogleOAuthTokenGenerator(IClock clock, IOidcTokenGenerator oidcTokenGenerator, IOctopusHttpClientFactory httpClientFactory)
        {
            this.clock = clock;
            this.httpClientFactory = httpClientFactory;
            this.oidcTokenGenerator = oidcTokenGenerator;
        }

        public async Task<string> GenerateOAuthToken(SmtpConfiguration configuration, CancellationToken cancellationToken)
        {
            // Null or non-Google credentials fail here, before any network call.
            var googleOAuthDetails = configuration.Credentials as GoogleOAuthSmtpCredentialDetails;
            if (googleOAuthDetails == null)
            {
                throw new Exception("Could not generate OAuth token because Google OAuth credentials are missing");
            }
            var audience = googleOAuthDetails.Audience.Replace("https:", "");
            var oidcContext = new SmtpOpenIdConnectContext(audience);
            var serviceAccountEmail = googleOAuthDetails.ServiceAccount;
            // The sender address becomes the JWT subject; a null sender becomes an empty subject.
            var userEmail = configuration.SendEmailFrom ?? string.Empty;
            var serviceEndpoint = "https://iamcredentials.googleapis.com/v1/projects/-/serviceAccounts/" + serviceAccountEmail + ":signJwt";
            var subjectToken = string.Empty;
            var oidcTokenResult = oidcTokenGenerator.GenerateOidcToken(oidcContext);
            // Only a successful OIDC result supplies the subject token; otherwise the empty string
            // set above is sent to STS.
            if (oidcTokenResult.IsSuccess)
            {
                subjectToken = oidcTokenResult.Value.Token;
            }
            var federatedAccessToken = await GetFederatedAccessToken(audience, "https://www.googleapis.com/auth/cloud-platform", "https://sts.googleapis.com/v1/token", subjectToken, cancellationToken);
            // The JWT audience is the same OAuth2 endpoint that later redeems it, and its scope is
            // the mail scope.
            var signedJwt = await GetSignedJwt(serviceAccountEmail, userEmail, serviceEndpoint, 
                                "https://oauth2.googleapis.com/token", "https://mail.google.com/", federatedAccessToken, cancellationToken);
            return await GetOAuthAccessToken(signedJwt, "https://oauth2.googleapis.com/token", cancellationToken);
        }

        /// <summary>
        /// Performs the token exchange grant: the OIDC JWT is the subject token and an access token
        /// is requested. The scope argument becomes the scope of the returned token.
        /// </summary>
        async Task<string> GetFederatedAccessToken(string audience, string cloudPlatformScope, string stsEndpoint, 
                                                string jwt, CancellationToken cancellationToken)
        {
            var stsParameters = new Dictionary<string, string>
            {
                { "grant_type", "urn:ietf:params:oauth:grant-type:token-exchange" },
                { "audience", audience },
                { "scope", cloudPlatformScope },
                { "requested_token_type", "urn:ietf:params:oauth:token-type:access_token" },
                { "subject_token", jwt },
                { "subject_token_type", "urn:ietf:params:oauth:token-type:jwt" }
            };
            var stsContent = new FormUrlEncodedContent(stsParameters);
            using var httpClient = httpClientFactory.CreateClient();
            
            var stsResponse = await httpClient.PostAsync(stsEndpoint, stsContent, cancellationToken);
            if (!stsResponse.IsSuccessStatusCode)
            {
                var stsErrorContent = await stsResponse.Content.ReadAsStringAsync(cancellationToken);
                throw new Exception($"Failed to get STS token. Status: {stsResponse.StatusCode}, Error: {stsErrorContent}");
            }
            
            var stsResponseContent = await stsResponse.Content.ReadAsStringAsync(cancellationToken);
            // A body that deserialises to null, or lacks access_token, is reported as a missing
            // token rather than a parse failure.
            var stsTokenResponse = JsonSerializer.Deserialize<TokenResponse>(stsResponseContent);
            var federatedAccessToken = stsTokenResponse?.AccessToken;
            if (string.IsNullOrEmpty(federatedAccessToken))
            {
                throw new Exception("STS token was not present in the response");
            }
            return federatedAccessToken;
        }

        /// <summary>
        /// Asks IAM credentials to sign a claim set as the service account, authenticating with the
        /// federated access token as a Bearer credential.
        /// </summary>
        async Task<string> GetSignedJwt(string serviceAccountEmail, string userEmail, string serviceEndpoint, 
                                        string audience, string scope, string accessToken, CancellationToken cancellationToken)
        {
            var now = clock.GetUtcTime().UtcDateTime;
            // The JWT is valid for one hour from the clock's current UTC time; an iat of 1000
            // gives an exp of 4600.
            var expirationTime = now.AddHours(1);
            // The claims are first serialised to a JSON string, which is wrapped in
            // Payload<string>, and the wrapper is serialised again for the request body.
            var jwtClaimSet = JsonSerializer.Serialize(new Payload<string>(JsonSerializer.Serialize(new Dictionary<string, object>
            {
                { "iss", serviceAccountEmail },
                { "sub", userEmail },
                { "aud", audience },
                { "scope", scope },
                { "iat", new DateTimeOffset(now).ToUnixTimeSeconds() },
                { "exp", new DateTimeOffset(expirationTime).ToUnixTimeSeconds() }
            })));
            var jwtRequestContent = new StringContent(jwtClaimSet, Encoding.UTF8, "application/json");

            using (jwtRequestContent)
            {
                var httpClient = httpClientFactory.CreateClient();
                using (httpClient)
                {
                    // The header is set on this client's default headers, so it applies to the
                    // single POST made with this client.
                    httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
                    var jwtResponse = await httpClient.PostAsync(serviceEndpoint, jwtRequestContent, cancellationToken);
                    if (!jwtResponse.IsSuccessStatusCode)
                    {
                        var jwtErrorContent = await jwtResponse.Content.ReadAsStringAsync(cancellationToken);
                        throw new Exception($"Failed to sign JWT. Status: {jwtResponse.StatusCode}, Error: {jwtErrorContent}");
                    }
                    var jwtResponseContent = await jwtResponse.Content.ReadAsStringAsync(cancellationToken);
                    // Reads the "signedJwt" field; an empty or absent value throws below.
                    var signedJwtResponse = JsonSerializer.Deserialize<SignedJwtResponse>(jwtResponseContent);
                    var signedJwt = signedJwtResponse?.SignedJwt;

                    if (string.IsNullOrEmpty(signedJwt))
                    {
                        throw new Exception("Signed JWT was not present in the response");
                    }

                    return signedJwt;
                }
            }
        }

        /// <summary>
        /// Redeems the signed JWT with the jwt-bearer grant and returns the access_token from the
        /// JSON response.
        /// </summary>
        async Task<string> GetOAuthAccessToken(string signedJwt, string oauth2Endpoint, CancellationToken cancellationToken)
        {
            var oauth2Parameters = new Dictionary<string, string>
            {
                { "grant_type", "urn:ietf:params:oauth:grant-type:jwt-bearer" },
                { "assertion", signedJwt }
            };
            var oauth2Content = new FormUrlEncodedContent(oauth2Parameters);
            using var httpClient = httpClientFactory.CreateClient();
            
            var oauth2Response = await httpClient.PostAsync(oauth2Endpoint, oauth2Content, cancellationToken);
            if (!oauth2Response.IsSuccessStatusCode)
            {
                var oauth2ErrorContent = await oauth2Response.Content.ReadAsStringAsync(cancellationToken);
                throw new Exception($"Failed to get OAuth2 token. Status: {oauth2Response.StatusCode}, Error: {oauth2ErrorContent}");
            }
            var oauth2ResponseContent = await oauth2Response.Content.ReadAsStringAsync(cancellationToken);
            var oauth2TokenResponse = JsonSerializer.Deserialize<TokenResponse>(oauth2ResponseContent);
            var accessToken = oauth2TokenResponse?.AccessToken;
            if (string.IsNullOrEmpty(accessToken))
            {
                throw new Exception("OAuth2 token was not present in the response");
            }
            return accessToken;
        }

        /// <summary>
        /// Maps the "signedJwt" field of the signJwt response.
        /// </summary>
        public class SignedJwtResponse
        {
            [JsonPropertyName("signedJwt")]
            public string SignedJwt { get; set; }
        }

        /// <summary>
        /// Shared by the STS and OAuth2 responses; only AccessToken is read in this class.
        /// </summary>
        public class TokenResponse
        {
            [JsonPropertyName("access_token")]
            public string AccessToken { get; set; }

            [JsonPropertyName("token_type")]
            public string TokenType { get; set; }

            [JsonPropertyName("expires_in")]
            public int? ExpiresIn { get; set; }

            [JsonPropertyName("refresh_token")]
            public string RefreshToken { get; set; }

            [JsonPropertyName("scope")]
            public string Scope { get; set; }

            [JsonPropertyName("id_token")]
            public string IdToken { get; set; }
        }
    }
}
