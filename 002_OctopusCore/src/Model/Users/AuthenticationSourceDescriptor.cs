/*
 * Describes how a request was authenticated: a type string, a human-readable note of what
 * established it, and an optional expiry. Static factories build one for each source (cookie,
 * access token, API key, external principal or none), and copy the expiry from the token or key
 * where there is one.
 */
using System;
using System.Security.Principal;
using Microsoft.IdentityModel.JsonWebTokens;

namespace Octopus.Core.Model.Users
{
    public class AuthenticationSourceDescriptor
    {
        public const string AccessTokenAuthenticationType = "AccessToken";
        public const string ApiKeyAuthenticationType = "ApiKey";
        public const string AuthCookieAuthenticationType = "Session cookie";

        public AuthenticationSourceDescriptor(string authenticationType, string establishedWith)
        {
            AuthenticationType = authenticationType;
            EstablishedWith = establishedWith;
        }

        /// <summary>
        /// EstablishedWith repeats the type, as the AuthCookie factory uses it.
        /// </summary>
        public AuthenticationSourceDescriptor(string authenticationType)
            : this(authenticationType, authenticationType)
        {
        }

        public string AuthenticationType { get; }

        public string EstablishedWith { get; }

        public DateTimeOffset? Expires { get; set; }

        public static AuthenticationSourceDescriptor AuthCookie => new(AuthCookieAuthenticationType);

        /// <summary>
        /// The "R" format writes the token's ValidTo in RFC 1123 form inside the description.
        /// </summary>
        public static AuthenticationSourceDescriptor AccessToken(JsonWebToken token)
            => new(AccessTokenAuthenticationType, $"Access Token '{token.Id}' created {token.ValidTo:R}") { Expires = new DateTimeOffset(token.ValidTo) };

        /// <summary>
        /// Only cookie-based requests need antiforgery checks. The test compares the type string,
        /// so every other type, including "None", is exempt.
        /// </summary>
        public bool IsSubjectToAntiforgeryValidation() => AuthenticationType == AuthCookieAuthenticationType;

        public static AuthenticationSourceDescriptor None(string reason)
        {
            return new AuthenticationSourceDescriptor("None", reason);
        }
        public static AuthenticationSourceDescriptor ApiKey(ApiKey apiKey)
        {
            return new AuthenticationSourceDescriptor(ApiKeyAuthenticationType, $"API key '{apiKey.Purpose}' created {apiKey.Created:R}")
            { Expires = apiKey.Expires };
        }

        public static AuthenticationSourceDescriptor SystemSecurityPrincipal(IPrincipal principal)
        {
            return new AuthenticationSourceDescriptor(principal.Identity.AuthenticationType,
                "External user '" + principal.Identity.Name + "'");
        }
    }
}
