/*
 * Issues, reads, refreshes and revokes the two cookies behind a browser session: an HttpOnly auth
 * cookie and a script-readable anti-forgery cookie. Each carries the same encrypted JSON payload
 * of identification token, expiry and version. Login calls CreateAuthCookies; on each request
 * TryGetAuthCookiePayload decodes the auth cookie, and PerformAntiforgeryValidationIfRequired
 * checks the anti-forgery header and stores the result in NancyContext.Items for
 * TryGetAntiforgeryValidationResult. At the end of the pipeline
 * RevokeOrRefreshAuthCookiesAsNecessary clears the cookies on a 401, or reissues them when the
 * payload is inside its reset period. Cookie names carry the installation id, so every read and
 * write depends on it.
 */
using System;
using System.Linq;
using Newtonsoft.Json;
using Nancy;
using Nancy.Cookies;
using Octopus.Core.Features.Licensing;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.MasterKey;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Web.Api;
using CalvaDor.Web.Controllers;
using Octopus.Time;
using SessionExpiry = CalvaDor.Extensibility.Authentication.HostServices.SessionExpiry;
using IUser = Octopus.Data.Model.User.IUser;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class AuthCookieService : IAuthCookieService, IAuthCookieCreator
    {
        /// <summary>
        /// Supplies the installation id that suffixes both cookie names.
        /// </summary>
        private readonly IInstallationIdProvider installationIdProvider;
        /// <summary>
        /// Encrypts payloads when cookies are built and decrypts them when cookie or header values
        /// are read; a value encrypted under a different key cannot be read back into a payload.
        /// </summary>
        readonly IMasterKeyEncryption masterKeyEncryption;
        /// <summary>
        /// Source of the current UTC time for computing expiry, checking expiry and testing the
        /// refresh window.
        /// </summary>
        private readonly IClock clock;

        /// <summary>
        /// Key for the anti-forgery result in NancyContext.Items.
        /// PerformAntiforgeryValidationIfRequired writes it and TryGetAntiforgeryValidationResult
        /// reads it, so the write must happen earlier in the same request.
        /// </summary>
        private static readonly string AntiforgeryTokenValidationResultKey =
            "Octopus-Antiforgery-Token-Validation-Result";

        public AuthCookieService(
            IInstallationIdProvider installationIdProvider,
            IMasterKeyEncryption masterKeyEncryption,
            IClock clock)
        {
            this.installationIdProvider = installationIdProvider;
            this.masterKeyEncryption = masterKeyEncryption;
            this.clock = clock;
        }

        /// <summary>
        /// Both cookies share the token and expiry time. For AtEndOfSession, CalculateExpiry gives
        /// now plus OctopusCookie.ExpiryMinutes, which stays inside the encrypted payload, while
        /// Expires is cleared on both cookies so the browser treats them as session cookies.
        /// </summary>
        public OctoCookie[] CreateAuthCookies(Guid token, SessionExpiry expiry, bool requestAppearsToBeHttps, bool? forceSecureCookie = null)
        {
            var expiryTime = CalculateExpiry(expiry);
            var authCookie = BuildAuthCookie(token, expiryTime, requestAppearsToBeHttps, forceSecureCookie);
            var antiForgeryCookie = BuildAntiforgeryCookie(token, expiryTime, requestAppearsToBeHttps, forceSecureCookie);

            if (expiry == SessionExpiry.AtEndOfSession)
            {
                authCookie.Expires = null;
                antiForgeryCookie.Expires = null;
            }

            return new[] { authCookie, antiForgeryCookie };
        }

        /// <summary>
        /// HttpOnly keeps the session payload out of page scripts. The expiry is written inside the
        /// encrypted payload and, unless the session ends with the browser, on the cookie, so a
        /// replayed cookie is still rejected after its time.
        /// </summary>
        private OctoCookie BuildAuthCookie(Guid token, DateTimeOffset expiry, bool requestAppearsToBeHttps, bool? usingSecureConnection)
        {
            var octopusCookie = new OctopusCookie
            {
                Token = token,
                Expiry = expiry,
                Version = OctopusCookie.ExpectedVersion
            };

            // The payload is serialised to JSON, encrypted with the master key and Base64-encoded
            // into the cookie value.
            var encryptedBytes = masterKeyEncryption.StringToCiphertext(JsonConvert.SerializeObject(octopusCookie));

            return new OctoCookie
            {
                Name = CalculateCookieName(ApiConstants.AuthenticationCookiePrefix),
                Value = encryptedBytes.ToBase64(),
                HttpOnly = true,
                Secure = ShouldSetSecureCookie(requestAppearsToBeHttps, usingSecureConnection),
                Expires = octopusCookie.Expiry
            };
        }

        /// <summary>
        /// Builds a cookie with the same encrypted payload as the auth cookie. HttpOnly is false so
        /// client code can read it and send it back in the anti-forgery header, which
        /// ValidateAntiforgeryTokenIfRequired decodes with the same routine.
        /// </summary>
        private OctoCookie BuildAntiforgeryCookie(Guid token, DateTimeOffset expiry,
            bool requestAppearsToBeHttps, bool? usingSecureConnection)
        {
            var octopusCookie = new OctopusCookie
            {
                Token = token,
                Expiry = expiry,
                Version = OctopusCookie.ExpectedVersion
            };

            var encryptedBytes = masterKeyEncryption.StringToCiphertext(JsonConvert.SerializeObject(octopusCookie));

            return new OctoCookie
            {
                Name = CalculateCookieName(ApiConstants.AntiforgeryTokenCookiePrefix),
                Value = encryptedBytes.ToBase64(),
                HttpOnly = false,
                Secure = ShouldSetSecureCookie(requestAppearsToBeHttps, usingSecureConnection),
                Expires = octopusCookie.Expiry
            };
        }

        /// <summary>
        /// An explicit usingSecureConnection wins over detection: false on an HTTPS request gives a
        /// non-Secure cookie, and true on plain HTTP gives a Secure one.
        /// </summary>
        public bool ShouldSetSecureCookie(bool requestAppearsToBeHttps, bool? usingSecureConnection = null)
        {
            if (usingSecureConnection != null)
                return (bool)usingSecureConnection;
            return requestAppearsToBeHttps;
        }

        /// <summary>
        /// Returns false with a null payload when the cookie is absent, blank, cannot be decrypted,
        /// is not valid JSON or has expired at the clock's current time.
        /// </summary>
        public bool TryGetAuthCookiePayload(Request request, out OctopusCookie authCookiePayload)
        {
            authCookiePayload = null;

            if (!TryInterpretCookiePayloadFromRequest(request, ApiConstants.AuthenticationCookiePrefix, out var cookiePayload))
                return false;

            if (cookiePayload.IsExpired(clock.GetUtcTime()))
                return false;

            authCookiePayload = cookiePayload;
            return true;
        }

        /// <summary>
        /// Stores the result instead of returning it, so later pipeline stages can act on it
        /// through TryGetAntiforgeryValidationResult.
        /// </summary>
        public void PerformAntiforgeryValidationIfRequired(NancyContext context, IUser user, Core.Model.Users.AuthenticationSourceDescriptor sourceDescriptor)
        {
            context.Items[AntiforgeryTokenValidationResultKey] =
                ValidateAntiforgeryTokenIfRequired(context.Request, user, sourceDescriptor);
        }
        
        public AntiforgeryValidationResult ValidateAntiforgeryTokenIfRequired(Request request, IUser user, Core.Model.Users.AuthenticationSourceDescriptor sourceDescriptor)
        {
            // If the user is null, or the authentication method does not use cookies, there is no need to check for an anti-forgery cookie
            if (user == null || !sourceDescriptor.IsSubjectToAntiforgeryValidation())
                return AntiforgeryValidationResult.NotRequired;

            // Only check for an anti-forgery token on mutating requests
            if (!request.IsMutatingRequest())
                return AntiforgeryValidationResult.NotRequired; 
            
            // From this point forward an anti-forgery header is required - if it is missing, invalid, or incorrect the
            // request fails.
            if (!TryInterpretAntiforgeryTokenFromRequestHeader(request, ApiConstants.AntiforgeryTokenHttpHeaderName, out var cookiePayload))
                return AntiforgeryValidationResult.Failed("The required anti-forgery token was not supplied or was invalid.");

            // The header carries the same kind of encrypted payload as the anti-forgery cookie, so
            // it holds its own expiry, which is checked against the clock.
            if (cookiePayload.IsExpired(clock.GetUtcTime()))
                return AntiforgeryValidationResult.Failed("The provided anti-forgery token has expired.");

            // Comparing with user.IdentificationToken ties the token to one account, so a token
            // issued for one user fails for another.
            if (cookiePayload.Token != user.IdentificationToken)
                return AntiforgeryValidationResult.Failed("The provided anti-forgery token is for a different user account.");
 
            return AntiforgeryValidationResult.Successful(user.IdentificationToken);
        }

        /// <summary>
        /// Succeeds only when the named cookie is present and non-blank and its value decodes to a
        /// payload; expiry is not checked here.
        /// </summary>
        private bool TryInterpretCookiePayloadFromRequest(Request request, string cookiePrefix, out OctopusCookie payload)
        {
            payload = null;

            return TryGetCookieFromRequest(request, cookiePrefix, out var rawPayload)
                && TryInterpretRawPayload(rawPayload, out payload);
        }

        private bool TryGetCookieFromRequest(Request request, string cookiePrefix, out string cookie)
        {
            var name = CalculateCookieName(cookiePrefix);
            // A missing cookie becomes null, and the whitespace check then turns null, empty and
            // blank values into false.
            cookie = request.Cookies.ContainsKey(name) ? request.Cookies[name] : null;
            return !String.IsNullOrWhiteSpace(cookie);
        }

        private bool TryInterpretAntiforgeryTokenFromRequestHeader(Request request, string headerName, out OctopusCookie payload)
        {
            // Only the first value of the header is used, and it goes through the same decoding as
            // cookie values.
            return TryInterpretRawPayload(request.Headers[headerName].FirstOrDefault(), out payload);
        }

        /// <summary>
        /// Decoding runs URL-decode, then Base64, then decrypt, then JSON-deserialise. Empty input
        /// or empty plaintext returns false, and any exception thrown along the way is turned into
        /// false instead of propagating.
        /// </summary>
        private bool TryInterpretRawPayload(string rawPayload, out OctopusCookie payload)
        {
            payload = null;

            try
            {
                if (String.IsNullOrEmpty(rawPayload))
                    return false;

                var encrypted = EncryptedBytes.FromBase64(Extensions.UrlDecode(rawPayload));
                var unencryptedTokenString = masterKeyEncryption.ToPlaintextString(encrypted);

                if (string.IsNullOrEmpty(unencryptedTokenString))
                    return false;

                payload = JsonConvert.DeserializeObject<OctopusCookie>(unencryptedTokenString);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// A 401 response revokes the cookies and returns at once, so a revoked session is never
        /// refreshed in the same response.
        /// </summary>
        public void RevokeOrRefreshAuthCookiesAsNecessary(NancyContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            var response = context.Response;
            if (response == null)
                throw new InvalidOperationException("This method is supposed to be called at the end of the request pipeline where the NancyContext has a Response.");

            if (ShouldRevokeCookies(response))
            {
                response.WithCookies(CreateAuthRevocationCookies(context.Request));
                return;
            }

            if (ShouldRefreshAuthCookies(context, out var identificationToken))
            {
                // This creates a new session cookie, which keeps a current session alive. The user must have logged
                // out and in again to get a persistent auth cookie.
                var octoCookie =
                    CreateAuthCookies(identificationToken, SessionExpiry.AtEndOfSession, context.Request.Url.IsSecure);

                // Note, we deliberately do not just return the original cookie the user sent.
                // This allows us to update the cookie payload expiry and version.
                var cookieRefresh = octoCookie.Select(cookieOption => (cookieOption).ConvertToNancyCookie()).ToArray();
                // Refreshed cookies get the Secure flag only when the request URL is HTTPS, with
                // no forced override, and are converted to Nancy cookies before being attached.
                response.WithCookies(cookieRefresh);
            }
        }

        /// <summary>
        /// Revoke-only variant that takes the response explicitly instead of reading
        /// context.Response; it never refreshes.
        /// </summary>
        public void RevokeAuthCookiesAsNecessary(NancyContext context, Response response)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));
            if (response == null)
                throw new ArgumentNullException(nameof(response));

            if (ShouldRevokeCookies(response))
            {
                response.WithCookies(CreateAuthRevocationCookies(context.Request));
            }
        }

        /// <summary>
        /// Only a 401 triggers revocation; other error codes, including 403, leave the cookies
        /// untouched.
        /// </summary>
        private static bool ShouldRevokeCookies(Response response)
        {
            return response.StatusCode == HttpStatusCode.Unauthorized;
        }

        /// <summary>
        /// Refresh happens only when the auth cookie decodes, is unexpired and IsInsideResetPeriod
        /// holds for the current time. Otherwise the token stays Guid.Empty and nothing is
        /// reissued.
        /// </summary>
        private bool ShouldRefreshAuthCookies(NancyContext context, out Guid identificationToken)
        {
            identificationToken = default(Guid);

            if (TryGetAuthCookiePayload(context.Request, out var authCookiePayload) &&
                !authCookiePayload.IsExpired(clock.GetUtcTime()) &&
                authCookiePayload.IsInsideResetPeriod(clock.GetUtcTime()))
            {
                identificationToken = authCookiePayload.Token;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns false when PerformAntiforgeryValidationIfRequired has not run for this context,
        /// or when it stored null.
        /// </summary>
        public static bool TryGetAntiforgeryValidationResult(NancyContext context,
            out AntiforgeryValidationResult result)
        {
            result = context.Items.ContainsKey(AntiforgeryTokenValidationResultKey)
                ? (AntiforgeryValidationResult) context.Items[AntiforgeryTokenValidationResultKey]
                : null;

            return result != null;
        }
        
        /// <summary>
        /// Only cookies the request actually sent are overwritten, each with an empty value,
        /// HttpOnly on and Secure off. When neither cookie is present the array is empty.
        /// </summary>
        public INancyCookie[] CreateAuthRevocationCookies(Request request)
        {
            return new[]
                {
                    CalculateCookieName(ApiConstants.AuthenticationCookiePrefix),
                    CalculateCookieName(ApiConstants.AntiforgeryTokenCookiePrefix)
                }
                .Where(name => request.Cookies.ContainsKey(name))
                .Select(name => new NancyCookie(name, String.Empty, true, false))
                .ToArray();
        }

        /// <summary>
        /// OneMonth gives now plus 20 days; every other value, including AtEndOfSession, gives now
        /// plus OctopusCookie.ExpiryMinutes.
        /// </summary>
        public DateTimeOffset CalculateExpiry(SessionExpiry expiry)
        {
            return expiry == SessionExpiry.OneMonth
                ? clock.GetUtcTime().AddDays(20)
                : clock.GetUtcTime().AddMinutes(OctopusCookie.ExpiryMinutes);
        }

        /// <summary>
        /// For a prefix P and installation id I, the name is "P_I".
        /// </summary>
        private string CalculateCookieName(string cookiePrefix)
        {
            //Cookies are isolated by path (http://www.ietf.org/rfc/rfc2109.txt; Section 4.3.1).
            //Cookies are also isolated by name (http://www.ietf.org/rfc/rfc2109.txt; Section 4.3.3)
            //purposely do not include port in the cookiename. When HSTS is enabled, the browser will redirect from port 80 --> 443
            //The combination below identifies an individual octopus installation
            return $"{cookiePrefix}_{installationIdProvider.GetInstallationId()}";
        }
    }
}
