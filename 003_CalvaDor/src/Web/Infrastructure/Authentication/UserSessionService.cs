/*
 * Issues, checks, refreshes and revokes the encrypted authentication and anti-forgery cookies that
 * tie a browser to a stored user session. Issuing cookies either creates a session for the user
 * behind a token or reuses an existing one. It then builds two cookies whose JSON payloads carry
 * the token, session id, issue time and expiry; each payload is encrypted with the cookie key and
 * base64 encoded. Incoming requests are accepted only if the authentication cookie decrypts, has
 * the expected version and purpose, and points to a live session. Mutating requests must also send
 * a matching anti-forgery token in a header. At the end of a request,
 * RevokeOrRefreshUserSessionAsNecessary revokes everything on a 401, or extends the session and
 * reissues cookies when they are due. Every expiry goes through CalculateExpiry, which rejects
 * durations above the configured maximum session duration.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using Octopus.Core.Authentication;
using Octopus.Core.Features.Authentication;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.UserSessions;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Repositories;
using Octopus.Core.Resources;
using Octopus.Core.Security.MasterKey;
using Octopus.Data.Model.User;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using Octopus.Core.Features.Licensing;
using Octopus.Time;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class UserSessionService : IUserSessionService, IAuthCookieCreator
    {
        readonly IInstallationIdProvider installationIdProvider;
        readonly ICookieKeyEncryption cookieKeyEncryption;
        readonly IOctopusAuthenticationConfigurationStore authenticationConfigurationStore;
        readonly IUserSessionStore userSessionStore;
        readonly IWebAuthCache webAuthCache;
        readonly IClock clock;

        /// <summary>
        /// Key for the anti-forgery result in HttpContext.Items, so later stages can read the
        /// outcome through TryGetAntiforgeryValidationResult without checking the token again.
        /// </summary>
        static readonly string AntiforgeryTokenValidationResultKey = "Octopus-Antiforgery-Token-Validation-Result";

        public UserSessionService(
            IInstallationIdProvider installationIdProvider,
            ICookieKeyEncryption cookieKeyEncryption,
            IOctopusAuthenticationConfigurationStore authenticationConfigurationStore,
            IUserSessionStore userSessionStore,
            IClock clock,
            IWebAuthCache webAuthCache)
        {
            this.installationIdProvider = installationIdProvider;
            this.cookieKeyEncryption = cookieKeyEncryption;
            this.authenticationConfigurationStore = authenticationConfigurationStore;
            this.userSessionStore = userSessionStore;
            this.clock = clock;
            this.webAuthCache = webAuthCache;
        }

        /// <summary>
        /// With no session id, resolves the user from the token and creates a new session that ends
        /// at now plus sessionDuration. With a session id, reuses that session and lets the cookies
        /// expire with its ValidToDate, falling back to the computed expiry if the session is not
        /// found. Throws DomainException if sessionDuration exceeds the maximum session duration.
        /// Returns the authentication cookie first and the anti-forgery cookie second.
        /// </summary>
        public async Task<OctoCookie[]> CreateAuthCookiesAndUserSession(Guid token,
            TimeSpan sessionDuration,
            bool requestAppearsToBeHttps,
            bool? forceSecureCookie = null,
            string? userSessionId = null,
            CancellationToken cancellationToken = default)
        {
            var sessionExpiry = CalculateSessionExpiry(sessionDuration);
            // The cookie expiry starts equal to the session expiry and changes only when an
            // existing session is reused.
            var cookieExpiry = sessionExpiry;
            UserSessionId sessionId;

            if (string.IsNullOrEmpty(userSessionId))
            {
                var user = await webAuthCache.GetUserForIdentificationToken(token, cancellationToken);
                var session = await userSessionStore.CreateUserSession(user, sessionExpiry, cancellationToken);
                sessionId = session.Id;
            }
            else
            {
                sessionId = userSessionId.ToUserSessionId();

                var existingSession = await userSessionStore.GetUserSessionOrDefault(sessionId, cancellationToken);
                cookieExpiry = existingSession?.ValidToDate ?? sessionExpiry;
            }

            // The token expiry ignores sessionDuration and is always now plus the configured
            // session timeout. For example, a 20-day session with a 1-hour timeout gives cookies
            // that live 20 days but carry payloads that expire after one hour, which
            // ShouldRefreshAuthCookies later renews.
            var tokenExpiry = CalculateTokenExpiry(sessionDuration);
            // The issue time comes from local time while the expiries come from UTC time;
            // DateTimeOffset comparisons use the UTC instant, so the checks that compare them
            // still line up.
            var tokenIssuedAt = clock.GetLocalTime();

            var authCookieToReturn = BuildAuthCookie(token,
                tokenIssuedAt,
                tokenExpiry,
                cookieExpiry,
                requestAppearsToBeHttps,
                forceSecureCookie,
                sessionId);
            var antiforgeryCookieToReturn = BuildAntiforgeryCookie(token,
                tokenIssuedAt,
                tokenExpiry,
                cookieExpiry,
                requestAppearsToBeHttps,
                forceSecureCookie,
                sessionId);
            return [authCookieToReturn, antiforgeryCookieToReturn];
        }

        /// <summary>
        /// HttpOnly keeps the authentication cookie out of page script. A blank configured domain
        /// becomes null, so the browser scopes the cookie to the request host.
        /// </summary>
        OctoCookie BuildAuthCookie(Guid token,
            DateTimeOffset issuedAt,
            DateTimeOffset tokenExpiry,
            DateTimeOffset cookieExpiry,
            bool requestAppearsToBeHttps,
            bool? usingSecureConnection,
            UserSessionId userSessionId)
        {
            var secure = ShouldSetSecureCookie(requestAppearsToBeHttps, usingSecureConnection);
            var authCookiePayload = new OctopusCookie(CookiePurpose.Authentication, userSessionId)
            {
                Token = token,
                IssuedAt = issuedAt,
                Expiry = tokenExpiry,
                Version = OctopusCookie.ExpectedVersion,
                Secure = secure
            };
            // The payload is serialized to JSON, encrypted and base64 encoded;
            // TryInterpretRawPayload reverses these steps in the opposite order.
            var encryptedPayload = cookieKeyEncryption.StringToCiphertext(JsonConvert.SerializeObject(authCookiePayload));
            var cookieDomain = authenticationConfigurationStore.GetCookieDomain();
            var authCookieToReturn = new OctoCookie(CalculateCookieName(ApiConstants.AuthenticationCookiePrefix), encryptedPayload.ToBase64())
            {
                HttpOnly = true,
                Secure = secure,
                Expires = cookieExpiry,
                Domain = string.IsNullOrWhiteSpace(cookieDomain) ? null : cookieDomain
            };

            return authCookieToReturn;
        }

        /// <summary>
        /// Same payload as the authentication cookie except for its purpose, but not HttpOnly, so
        /// page script can read it. Validation expects this kind of encrypted payload back in a
        /// request header rather than a cookie.
        /// </summary>
        OctoCookie BuildAntiforgeryCookie(Guid token,
            DateTimeOffset issuedAt,
            DateTimeOffset tokenExpiry,
            DateTimeOffset cookieExpiry,
            bool requestAppearsToBeHttps,
            bool? usingSecureConnection,
            UserSessionId userSessionId)
        {
            var secure = ShouldSetSecureCookie(requestAppearsToBeHttps, usingSecureConnection);
            var antiforgeryCookiePayload =
                new OctopusCookie(CookiePurpose.AntiforgeryToken, userSessionId)
                {
                    Token = token,
                    IssuedAt = issuedAt,
                    Expiry = tokenExpiry,
                    Version = OctopusCookie.ExpectedVersion,
                    Secure = secure
                };
            var encryptedPayload = cookieKeyEncryption.StringToCiphertext(JsonConvert.SerializeObject(antiforgeryCookiePayload));
            var cookieDomain = authenticationConfigurationStore.GetCookieDomain();
            var antiforgeryCookieToReturn = new OctoCookie(CalculateCookieName(ApiConstants.AntiforgeryTokenCookiePrefix), encryptedPayload.ToBase64())
            {
                HttpOnly = false,
                Secure = secure,
                Expires = cookieExpiry,
                Domain = string.IsNullOrWhiteSpace(cookieDomain) ? null : cookieDomain
            };

            return antiforgeryCookieToReturn;
        }

        /// <summary>
        /// An explicit value wins over what the request looks like, even when it is false. For
        /// example, an HTTPS request with usingSecureConnection false gives a non-secure cookie,
        /// and a null value with an HTTPS request gives a secure one.
        /// </summary>
        bool ShouldSetSecureCookie(bool requestAppearsToBeHttps, bool? usingSecureConnection = null)
        {
            if (usingSecureConnection is { })
            {
                return usingSecureConnection.Value;
            }

            return requestAppearsToBeHttps;
        }

        /// <summary>
        /// Returns null if the cookie is missing, cannot be decrypted, has the wrong purpose or
        /// version, or its session is missing or expired. The payload's own Expiry is not checked
        /// here, so an expired token in a live session still passes and can be renewed by the
        /// refresh path.
        /// </summary>
        public async Task<OctopusCookie?> TryGetAndValidateAuthCookiePayload(HttpRequest request, CancellationToken cancellationToken)
        {
            if (!TryInterpretAuthCookiePayloadFromRequest(request, ApiConstants.AuthenticationCookiePrefix, out var candidatePayload))
            {
                return null;
            }

            if (candidatePayload.HasVersionMismatch())
            {
                return null;
            }

            var session = await userSessionStore.GetUserSessionOrDefault(candidatePayload.SessionId, cancellationToken);
            if (session is null || session.IsExpired(clock.GetUtcTime()))
            {
                return null;
            }

            // Rejects payloads whose lifetime is longer than the maximum session duration. For
            // example, issued at 10:00 with an 8-hour maximum, an expiry of 19:00 is rejected
            // while 18:00 passes.
            if (candidatePayload.Expiry > candidatePayload.IssuedAt.Add(authenticationConfigurationStore.GetMaximumSessionDuration()))
            {
                return null;
            }

            return candidatePayload;
        }

        /// <summary>
        /// Runs the check once per request and stores the result in context.Items for later
        /// readers.
        /// </summary>
        public void PerformAntiforgeryValidationIfRequired(HttpContext context, IUser? user, AuthenticationSourceDescriptor sourceDescriptor)
        {
            context.Items[AntiforgeryTokenValidationResultKey] = ValidateAntiforgeryTokenIfRequired(context.Request, user, sourceDescriptor);
        }

        /// <summary>
        /// Anonymous users, exempt authentication sources and non-mutating methods get NotRequired.
        /// Otherwise the header token must decode to an anti-forgery payload, must not be expired,
        /// and must carry the user's IdentificationToken. The session id inside the anti-forgery
        /// payload is not compared.
        /// </summary>
        public AntiforgeryValidationResult ValidateAntiforgeryTokenIfRequired(HttpRequest request, IUser? user, AuthenticationSourceDescriptor sourceDescriptor)
        {
            if (user is null || !sourceDescriptor.IsSubjectToAntiforgeryValidation())
            {
                return AntiforgeryValidationResult.NotRequired;
            }

            if (!RequestExtensions.IsMutatingRequest(request.Method))
            {
                return AntiforgeryValidationResult.NotRequired;
            }

            if (!TryInterpretAntiforgeryTokenFromRequestHeader(request, ApiConstants.AntiforgeryTokenHttpHeaderName, out var antiforgeryPayload))
            {
                return AntiforgeryValidationResult.Failed("The required anti-forgery token was not supplied or was invalid.");
            }

            if (antiforgeryPayload.IsExpired(clock.GetUtcTime()))
            {
                return AntiforgeryValidationResult.Failed("The provided anti-forgery token has expired.");
            }

            if (antiforgeryPayload.Token != user.IdentificationToken)
            {
                return AntiforgeryValidationResult.Failed("The provided anti-forgery token is for a different user account.");
            }

            return AntiforgeryValidationResult.Successful(user.IdentificationToken);
        }

        bool TryInterpretAuthCookiePayloadFromRequest(HttpRequest request, string cookiePrefix, [NotNullWhen(true)] out OctopusCookie? payload)
        {
            payload = null;
            // Short-circuits, so decryption is only tried when a non-blank cookie with the
            // installation-specific name exists.
            return TryGetCookieFromRequest(request, cookiePrefix, out var rawPayload) && TryInterpretRawPayload(rawPayload, CookiePurpose.Authentication, out payload);
        }

        bool TryGetCookieFromRequest(HttpRequest request, string cookiePrefix, [NotNullWhen(true)] out string? cookie)
        {
            var cookieName = CalculateCookieName(cookiePrefix);
            // A present but whitespace-only cookie counts as absent.
            cookie = request.Cookies.ContainsKey(cookieName) ? request.Cookies[cookieName] : null;
            return !string.IsNullOrWhiteSpace(cookie);
        }

        bool TryInterpretAntiforgeryTokenFromRequestHeader(HttpRequest request, string headerName, out OctopusCookie? payload)
        {
            // Only the first header value is used, and it is URL-decoded before base64 parsing. A
            // missing header gives null, which TryInterpretRawPayload rejects.
            var rawPayload = request.Headers[headerName].FirstOrDefault()?.UrlDecode();
            return TryInterpretRawPayload(rawPayload, CookiePurpose.AntiforgeryToken, out payload);
        }

        /// <summary>
        /// Any exception, such as bad base64, a decryption failure or malformed JSON, turns into
        /// false, so callers see only present-and-valid or absent. On a purpose mismatch, payload
        /// is left set even though the method returns false.
        /// </summary>
        internal bool TryInterpretRawPayload(string? rawPayload, CookiePurpose expectedPurpose, [NotNullWhen(true)] out OctopusCookie? payload)
        {
            payload = null;
            try
            {
                if (string.IsNullOrEmpty(rawPayload))
                {
                    return false;
                }

                var encryptedCookie = EncryptedBytes.FromBase64(rawPayload);
                var decryptedCookie = cookieKeyEncryption.ToPlaintextString(encryptedCookie);
                if (string.IsNullOrEmpty(decryptedCookie))
                {
                    return false;
                }

                payload = JsonConvert.DeserializeObject<OctopusCookie>(decryptedCookie)!;
                // The purpose check stops an anti-forgery token from being accepted as an
                // authentication cookie, and the reverse.
                return payload.Purpose == expectedPurpose;
            }
            catch (Exception)
            {
                return false;
            }
        }

        // Refreshing user sessions: once this method is called at the end of a request pipeline, it will either:
        //  - Refresh the existing user session, plus update cookies so the session is accessible across browsers and uses a longer cookie expiry OR
        //  - Revoke the user session (and associated cookies), if the request was unauthorized
        public async Task RevokeOrRefreshUserSessionAsNecessary(HttpContext context, CancellationToken cancellationToken)
        {
            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // This method should be called at the end of a request pipeline where the NancyContext has a Response
            if (context.Response is null)
            {
                throw new InvalidOperationException("This method is supposed to be called at the end of the request pipeline where the NancyContext has a Response.");
            }

            // Do not extend sessions if the outcome was not authorized
            if (ShouldRevokeCookies(context.Response))
            {
                await RevokeUserSession(context, cancellationToken);
                return;
            }

            // Do not extend sessions if the cookies were just issued
            if (HaveCookiesBeenIssued(context.Response))
            {
                // Skips the refresh when this response already sets both cookies with values, for
                // example right after sign-in, so freshly issued cookies are not overwritten.
                return;
            }

            var authCookiePayload = await TryGetAndValidateAuthCookiePayload(context.Request, cancellationToken);

            // Do not extend sessions if auth cookies were not found
            if (authCookiePayload is null)
            {
                return;
            }

            // Refreshing the session and refreshing the cookies are decided separately, so either
            // one can happen without the other.
            if (await ShouldRefreshSession(authCookiePayload.SessionId, cancellationToken))
            {
                // Moves the session end to now plus the session timeout; CalculateExpiry throws if
                // the timeout exceeds the maximum session duration.
                await userSessionStore.TryRefreshUserSession(authCookiePayload.SessionId, CalculateSessionExpiry(authenticationConfigurationStore.GetSessionTimeout()), cancellationToken);
            }

            if (await ShouldRefreshAuthCookies(authCookiePayload, cancellationToken))
            {
                // Passes the existing token, session id and the payload's Secure flag. No new
                // session is created, the cookies expire with the session's ValidToDate, and the
                // reissued cookies keep their earlier secure setting.
                await CreateAndApplyAuthCookies(context,
                    authCookiePayload.Token,
                    authenticationConfigurationStore.GetSessionTimeout(),
                    context.Request.IsHttps,
                    cancellationToken,
                    forceSecureCookie: authCookiePayload.Secure,
                    userSessionId: authCookiePayload.SessionId.ToString());
            }
        }

        public async Task CreateAndApplyAuthCookies(Microsoft.AspNetCore.Http.HttpContext context,
            Guid token,
            TimeSpan sessionDuration,
            bool requestAppearsToBeHttps,
            CancellationToken cancellationToken,
            bool? forceSecureCookie = null,
            string? userSessionId = null)
        {
            // The cookies are built and mapped to ASP.NET Core options before any are appended.
            // Any SameSite value other than Lax or None maps to Strict.
            foreach (var cookieToAppend in (await CreateAuthCookiesAndUserSession(token, sessionDuration, requestAppearsToBeHttps, forceSecureCookie, userSessionId, cancellationToken))
                     .Select(cookieOption =>
                     {
                         var name = cookieOption.Name;
                         var value = cookieOption.Value;
                         var cookieOptions = new CookieOptions()
                         {
                             HttpOnly = cookieOption.HttpOnly,
                             Secure = cookieOption.Secure,
                             Domain = cookieOption.Domain,
                             Expires = cookieOption.Expires,
                             Path = cookieOption.Path,
                             MaxAge = cookieOption.MaxAge,
                             SameSite = cookieOption.SameSite switch
                             {
                                 CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.SameSiteMode.Lax => Microsoft.AspNetCore.Http.SameSiteMode.Lax,
                                 CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api.SameSiteMode.None => Microsoft.AspNetCore.Http.SameSiteMode.None,
                                 _ => Microsoft.AspNetCore.Http.SameSiteMode.Strict
                             }
                         };
                         return (name, value, cookieOptions);
                     })
                     .ToArray())
            {
                context.Response.Cookies.Append(cookieToAppend.name, cookieToAppend.value, cookieToAppend.cookieOptions);
            }
        }

        /// <summary>
        /// Deletes each cookie by name using its options; the value in the tuple is ignored.
        /// </summary>
        void SetExpiredCookies(HttpResponse response, (string name, string value, CookieOptions cookieOptions)[] cookies)
        {
            foreach (var (cookieName, _, cookieOptions) in cookies)
            {
                response.Cookies.Delete(cookieName, cookieOptions);
            }
        }

        /// <summary>
        /// Unlike RevokeOrRefreshUserSessionAsNecessary, this method never refreshes; only a 401
        /// response leads to revocation.
        /// </summary>
        public async Task RevokeUserSessionIfUnauthorized(HttpContext context, CancellationToken cancellationToken)
        {
            if (context is null)
            {
                throw new ArgumentNullException(nameof(context));
            }

            // Do not revoke the session if the outcome was authorized
            if (!ShouldRevokeCookies(context.Response))
            {
                return;
            }

            await RevokeUserSession(context, cancellationToken);
        }

        /// <summary>
        /// Revokes the stored session whenever the authentication cookie decrypts with the right
        /// purpose, with no version or expiry check. It then expires whichever of the two cookies
        /// the request carried, even if no session was revoked.
        /// </summary>
        public async Task RevokeUserSession(HttpContext context, CancellationToken cancellationToken)
        {
            if (TryInterpretAuthCookiePayloadFromRequest(context.Request, ApiConstants.AuthenticationCookiePrefix, out var authCookiePayload))
            {
                await userSessionStore.TryRevokeUserSession(authCookiePayload.SessionId, clock.GetUtcTime(), cancellationToken);
            }

            var revokedCookies = CreateAuthRevocationCookies(context.Request);
            SetExpiredCookies(context.Response, revokedCookies);
        }

        /// <summary>
        /// Only status 401 counts as unauthorized here; other error codes leave the session alone.
        /// </summary>
        static bool ShouldRevokeCookies(HttpResponse response)
        {
            return response.StatusCode == 401;
        }

        /// <summary>
        /// Covers only cookies present on the request, each with an empty value and Path "/", for
        /// SetExpiredCookies to delete.
        /// </summary>
        public (string name, string value, CookieOptions cookieOptions)[] CreateAuthRevocationCookies(HttpRequest request)
        {
            // via https://stackoverflow.com/a/23437065
            return new[] { CalculateCookieName(ApiConstants.AuthenticationCookiePrefix), CalculateCookieName(ApiConstants.AntiforgeryTokenCookiePrefix) }
                .Where(name => request.Cookies.ContainsKey(name))
                .Select(name => (name, string.Empty, new CookieOptions()
                {
                    HttpOnly = true,
                    Secure = false,
                    Path = "/",
                }))
                .ToArray();
        }

        /// <summary>
        /// A missing session gives false, so nothing is refreshed for sessions the store no longer
        /// has.
        /// </summary>
        async Task<bool> ShouldRefreshSession(UserSessionId userSessionId, CancellationToken cancellationToken)
        {
            var userSession = await userSessionStore.GetUserSessionOrDefault(userSessionId, cancellationToken);
            return userSession?.ShouldRefresh(clock.GetUtcTime(), authenticationConfigurationStore.GetSessionTimeout()) ?? false;
        }

        /// <summary>
        /// Returns true for an unexpired payload inside its reset period, false for an unexpired
        /// payload outside it, and true for an expired payload whose session is still live. For
        /// example, an expired one-hour token in a 20-day session gets new cookies.
        /// </summary>
        async Task<bool> ShouldRefreshAuthCookies(OctopusCookie authCookiePayload, CancellationToken cancellationToken)
        {
            var dateTimeOffset = clock.GetUtcTime();
            if (!authCookiePayload.IsExpired(dateTimeOffset) && authCookiePayload.IsInsideResetPeriod(dateTimeOffset, authenticationConfigurationStore.GetSessionTimeout()))
            {
                return true;
            }

            if (!authCookiePayload.IsExpired(dateTimeOffset))
            {
                return false;
            }

            var session = await userSessionStore.GetUserSessionOrDefault(authCookiePayload.SessionId, cancellationToken);
            return !session.IsExpired(dateTimeOffset); // if session isn't expired
        }

        /// <summary>
        /// Returns true only when both installation-specific cookie names appear in Set-Cookie with
        /// values. A deletion of either cookie, or setting only one of them, gives false.
        /// </summary>
        bool HaveCookiesBeenIssued(HttpResponse response)
        {
            var typedHeaders = response.GetTypedHeaders();
            var authCookieName = CalculateCookieName(ApiConstants.AuthenticationCookiePrefix);
            var antiforgeryCookieName = CalculateCookieName(ApiConstants.AntiforgeryTokenCookiePrefix);

            var requiredCookieNames = new[] { authCookieName, antiforgeryCookieName };

            // Note: Cookies that don't have a value have already been deleted.
            var cookieNames = typedHeaders.SetCookie
                .Where(h => h.Name.HasValue && h.Value.HasValue)
                .Select(h => h.Name.Value)
                .ToHashSet();

            return cookieNames.IsSupersetOf(requiredCookieNames);
        }

        /// <summary>
        /// Returns false when PerformAntiforgeryValidationIfRequired has not run for this context.
        /// </summary>
        public static bool TryGetAntiforgeryValidationResult(HttpContext context, [NotNullWhen(true)] out AntiforgeryValidationResult? result)
        {
            result = context.Items.ContainsKey(AntiforgeryTokenValidationResultKey)
                ? (AntiforgeryValidationResult)context.Items[AntiforgeryTokenValidationResultKey]!
                : null;
            return result != null;
        }

        /// <summary>
        /// A duration equal to the maximum is allowed; one above it throws. For example, with a
        /// 30-day maximum, 30 days gives now plus 30 days in UTC and 31 days throws
        /// DomainException.
        /// </summary>
        internal DateTimeOffset CalculateExpiry(TimeSpan expiry)
        {
            if (expiry > authenticationConfigurationStore.GetMaximumSessionDuration())
            {
                throw new DomainException("Expiration cannot exceed maximum session duration");
            }
            return clock.GetUtcTime().Add(expiry);
        }

        DateTimeOffset CalculateSessionExpiry(TimeSpan expiry) => CalculateExpiry(expiry);

        /// <summary>
        /// Returns now plus the configured session timeout whatever expiry is passed, and is
        /// subject to the same maximum check.
        /// </summary>
        DateTimeOffset CalculateTokenExpiry(TimeSpan expiry) => CalculateExpiry(authenticationConfigurationStore.GetSessionTimeout());

        /// <summary>
        /// Appending the installation id keeps cookies from different installations that share a
        /// domain apart, so each one reads only its own cookies.
        /// </summary>
        string CalculateCookieName(string cookiePrefix)
        {
            return $"{cookiePrefix}_{installationIdProvider.GetInstallationId()}";
        }
    }
}
