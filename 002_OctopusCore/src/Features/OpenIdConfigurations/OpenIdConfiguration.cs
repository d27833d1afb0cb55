/*
 * Holds the internal, read-only form of the OpenID discovery settings. OpenIdConfigurationProvider
 * builds it, and the extension methods convert it to and from the response contract. Its
 * getter-only properties are set once in the constructor.
 */
using JetBrains.Annotations;

namespace Octopus.Core.Features.OpenIdConfigurations
{
    public class OpenIdConfiguration
    {
        /// <summary>
        /// The NotNull attributes are annotations for code analysis. Nothing here checks the
        /// arguments at run time, so a null passed in is stored as is.
        /// </summary>
        public OpenIdConfiguration([NotNull] string issuer,
            [NotNull] string tokenEndpoint,
            [NotNull] string jwksUri,
            [NotNull] string[] subjectTypesSupported,
            [NotNull] string[] responseTypesSupported,
            [NotNull] string[] claimsSupported,
            [NotNull] string[] idTokenSigningAlgorithmValuesSupported,
            [NotNull] string[] scopesSupported)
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

        [NotNull]
        public string Issuer { get; }

        [NotNull]
        public string TokenEndpoint { get; }

        [NotNull]
        public string JwksUri { get; }

        /// <summary>
        /// Only the array reference is read-only. Its elements can still be changed by anyone
        /// holding the array.
        /// </summary>
        [NotNull]
        public string[] SubjectTypesSupported { get; }

        [NotNull]
        public string[] ResponseTypesSupported { get; }

        [NotNull]
        public string[] ClaimsSupported { get; }

        [NotNull]
        public string[] IdTokenSigningAlgorithmValuesSupported { get; }

        [NotNull]
        public string[] ScopesSupported { get; }
    }
}
