/*
 * Holds the response contract for the OpenID discovery document. Each property is serialized under
 * the snake_case key given in its JsonProperty attribute and is marked Required. It is built from
 * an OpenIdConfiguration by the extension methods, and can be turned back into one.
 */
using System.ComponentModel.DataAnnotations;
using Newtonsoft.Json;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.OpenIdConfigurations.MessageContracts
{
    [MessageContract]
    public class GetOpenIdConfigurationResponse
    {
        /// <summary>
        /// This constructor is not public, so outside code must use the full constructor below or
        /// derive from this class.
        /// </summary>
        protected GetOpenIdConfigurationResponse()
        {
        }

        /// <summary>
        /// The arrays are stored by reference, so later changes to the caller's arrays show up in
        /// the serialized response.
        /// </summary>
        public GetOpenIdConfigurationResponse(string issuer,
            string tokenEndpoint,
            string jwksUri,
            string[] subjectTypesSupported,
            string[] responseTypesSupported,
            string[] claimsSupported,
            string[] idTokenSigningAlgorithmValuesSupported,
            string[] scopesSupported)
        {
            Issuer = issuer;
            TokenEndpoint = tokenEndpoint;
            JwksUri = jwksUri;
            SubjectTypesSupported = subjectTypesSupported;
            ResponseTypesSupported = responseTypesSupported;
            ClaimsSupported = claimsSupported;
            IdTokenSigningAlgorithmValuesSupported = idTokenSigningAlgorithmValuesSupported;
            ScopesSupported = scopesSupported;
        }

        /// <summary>
        /// The key names follow the field names of the OpenID discovery document. Required marks
        /// each property as mandatory for data annotation validation.
        /// </summary>
        [JsonProperty("issuer")]
        [Required]
        public string Issuer { get; set; }

        [JsonProperty("token_endpoint")]
        [Required]
        public string TokenEndpoint { get; set; }

        [JsonProperty("jwks_uri")]
        [Required]
        public string JwksUri { get; set; }

        [JsonProperty("subject_types_supported")]
        [Required]
        public string[] SubjectTypesSupported { get; set; }

        [JsonProperty("response_types_supported")]
        [Required]
        public string[] ResponseTypesSupported { get; set; }

        [JsonProperty("claims_supported")]
        [Required]
        public string[] ClaimsSupported { get; set; }

        /// <summary>
        /// The key is "alg", not the longer C# property name.
        /// </summary>
        [JsonProperty("id_token_signing_alg_values_supported")]
        [Required]
        public string[] IdTokenSigningAlgorithmValuesSupported { get; set; }

        [JsonProperty("scopes_supported")]
        [Required]
        public string[] ScopesSupported { get; set; }
    }
}
