/*
 * Converts between the internal OpenIdConfiguration and the GetOpenIdConfigurationResponse
 * contract, in both directions. Each of the eight values is copied field for field, and the arrays
 * are shared rather than cloned.
 */
using Octopus.Core.Features.OpenIdConfigurations.MessageContracts;

namespace Octopus.Core.Features.OpenIdConfigurations
{
    public static class OpenIdConfigurationExtensionMethods
    {
        /// <summary>
        /// The request handler uses this to build its reply. Nothing is validated or transformed
        /// along the way.
        /// </summary>
        public static GetOpenIdConfigurationResponse ToGetOpenIdConfigurationResponse(this OpenIdConfiguration openIdConfiguration) =>
            new GetOpenIdConfigurationResponse(
                openIdConfiguration.Issuer,
                openIdConfiguration.TokenEndpoint,
                openIdConfiguration.JwksUri,
                openIdConfiguration.SubjectTypesSupported,
                openIdConfiguration.ResponseTypesSupported,
                openIdConfiguration.ClaimsSupported,
                openIdConfiguration.IdTokenSigningAlgorithmValuesSupported,
                openIdConfiguration.ScopesSupported);

        /// <summary>
        /// The response's properties are settable, so they may hold null after deserialization. No
        /// check happens here, so any null carries over into the OpenIdConfiguration despite its
        /// NotNull annotations.
        /// </summary>
        public static OpenIdConfiguration ToOpenIdConfiguration(this GetOpenIdConfigurationResponse getOpenIdConfigurationResponse) =>
            new OpenIdConfiguration(
                getOpenIdConfigurationResponse.Issuer,
                getOpenIdConfigurationResponse.TokenEndpoint,
                getOpenIdConfigurationResponse.JwksUri,
                getOpenIdConfigurationResponse.SubjectTypesSupported,
                getOpenIdConfigurationResponse.ResponseTypesSupported,
                getOpenIdConfigurationResponse.ClaimsSupported,
                getOpenIdConfigurationResponse.IdTokenSigningAlgorithmValuesSupported,
                getOpenIdConfigurationResponse.ScopesSupported);
    }
}
