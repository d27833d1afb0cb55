/*
 * Authenticates gRPC clients for ASP.NET Core from request headers. Endpoints marked
 * AllowAnonymous are skipped. Otherwise a bearer or legacy token and a client id are parsed and
 * handed to a validator, which returns the trusted client record or null. Any parse or trust
 * failure writes an Unauthenticated gRPC status and message into the response headers and fails
 * authentication. On success, the client's type selects the principal subclass, and the ArgoCD
 * gateway services test for that subclass before serving a call.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Octopus.Core.Model.Grpc;
using CalvaDor.MessageContracts.Grpc;
using CalvaDor.Observability.Authentication;

namespace CalvaDor.Grpc.Authentication
{
    public class GrpcClientAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
    {
        /// <summary>
        /// These names are looked up through IHeaderDictionary, whose keys match
        /// case-insensitively.
        /// </summary>
        public const string LegacyInstallationIdHeaderKey = "installation-id";
        public const string LegacyAuthenticationTokenHeaderKey = "authentication";

        public const string ClientIdHeaderKey = "client-id";
        public const string AuthorizationHeaderKey = "authorization";

        private readonly IGrpcClientAuthenticationValidator clientAuthenticationValidator;

        public GrpcClientAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options,
            ILoggerFactory logger, UrlEncoder encoder, IGrpcClientAuthenticationValidator clientAuthenticationValidator) : base(options, logger, encoder)
        {
            this.clientAuthenticationValidator = clientAuthenticationValidator;
        }

        protected override async Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            // Endpoints allowing anonymous access get NoResult, so they run with no principal and
            // no gRPC error headers are written.
            var allowAnonymous = Context.GetEndpoint()?.Metadata.GetMetadata<AllowAnonymousAttribute>();

            if (allowAnonymous != null)
            {
                return AuthenticateResult.NoResult();
            }

            var responseHeaders = Context.Response.Headers;

            // The token is parsed before the client id, so a request missing both reports the
            // token error.
            var tokenResult = TryParseAuthenticationToken(Context.Request.Headers);

            if (!tokenResult.IsSuccess)
            {
                return FailAuthentication(tokenResult.ErrorMessage, responseHeaders);
            }

            var clientIdHeaderResult = ParseClientId(Context.Request.Headers);

            if (!clientIdHeaderResult.IsSuccess)
            {
                return FailAuthentication(clientIdHeaderResult.ErrorMessage, responseHeaders);
            }

            // The request-aborted token is passed along, so a dropped client cancels the lookup.
            var trustedClient = await clientAuthenticationValidator.TryGetTrustedClient(clientIdHeaderResult.Value, tokenResult.Value, Context.RequestAborted);

            if (trustedClient is null)
            {
                return FailAuthentication("gRPC client is not trusted by server", responseHeaders);
            }

            // The same scheme name becomes the principal's AuthenticationType, which is what makes
            // its IsAuthenticated true.
            return AuthenticateResult.Success(new AuthenticationTicket(CreatePrincipal(trustedClient, clientIdHeaderResult.Value), "GrpcClientAuthenticationToken"));
        }

        /// <summary>
        /// Holds the result of parsing one header. Success is defined as Value being non-null, so
        /// Success must not be given null; otherwise IsSuccess would be false while ErrorMessage is
        /// also null.
        /// </summary>
        class HeaderParseResult<T>
        {
            HeaderParseResult(T value) => Value = value;
            HeaderParseResult(string errorMessage) => ErrorMessage = errorMessage;

            [MemberNotNullWhen(true, nameof(Value))]
            [MemberNotNullWhen(false, nameof(ErrorMessage))]
            public bool IsSuccess => Value is not null;
            public T? Value { get; }
            public string? ErrorMessage { get; }

            public static HeaderParseResult<T> Fail(string errorMessage) => new HeaderParseResult<T>(errorMessage);
            public static HeaderParseResult<T> Success(T value) => new HeaderParseResult<T>(value);
        }

        HeaderParseResult<string> TryParseAuthenticationToken(IHeaderDictionary requestHeaders)
        {
            // The authorization header takes precedence: if it is present but malformed, the
            // legacy authentication header is never consulted.
            if (requestHeaders.TryGetValue(AuthorizationHeaderKey, out var authorizationHeader))
            {
                if (!AuthenticationHeaderValue.TryParse(authorizationHeader, out var authorization))
                {
                    return HeaderParseResult<string>.Fail($"Could not parse the authorization header");
                }

                // The comparison is ordinal and case-sensitive, so a scheme of "bearer" is
                // rejected.
                if (authorization.Scheme != "Bearer")
                {
                    return HeaderParseResult<string>.Fail("The authorization header must use Bearer scheme");
                }

                if (authorization.Parameter is null)
                {
                    return HeaderParseResult<string>.Fail($"The authorization header does not include a token");
                }

                return HeaderParseResult<string>.Success(authorization.Parameter);
            }

            // The legacy value is used whole, with no scheme. Several values are joined by
            // StringValues.ToString into one comma-separated token.
            if (requestHeaders.TryGetValue(LegacyAuthenticationTokenHeaderKey, out var legacyAuthenticationTokenHeader))
            {
                return HeaderParseResult<string>.Success(legacyAuthenticationTokenHeader.ToString());
            }

            return HeaderParseResult<string>.Fail($"Missing {LegacyAuthenticationTokenHeaderKey} or {AuthorizationHeaderKey} in request headers");

        }

        static HeaderParseResult<GrpcClientId> ParseClientId(IHeaderDictionary requestHeaders)
        {
            var hasLegacyInstallationId = requestHeaders.TryGetValue(LegacyInstallationIdHeaderKey, out var legacyClientIdHeader);
            var hasClientId = requestHeaders.TryGetValue(ClientIdHeaderKey, out var clientIdHeader);

            if (!hasLegacyInstallationId && !hasClientId)
            {
                return HeaderParseResult<GrpcClientId>.Fail($"Missing {LegacyInstallationIdHeaderKey} or {ClientIdHeaderKey} in request headers");
            }

            // When both headers are sent, installation-id is used and client-id is ignored.
            var clientIdHeaderToApply = hasLegacyInstallationId || !hasClientId ? legacyClientIdHeader : clientIdHeader;

            var nameOfClientIdHeader = hasLegacyInstallationId || !hasClientId ? LegacyInstallationIdHeaderKey : ClientIdHeaderKey;

            // Rejects a repeated header and a single header holding a list; for example "a,b"
            // splits into two parts and fails.
            if (clientIdHeaderToApply.Count != 1 || clientIdHeaderToApply.ToString().Split(",").Length != 1)
            {
                return HeaderParseResult<GrpcClientId>.Fail($"Expected only one {nameOfClientIdHeader} in request headers");
            }

            // The value must parse as a GUID. It is then re-formatted by Guid.ToString, so braces
            // or upper case in the header become the lowercase hyphenated form.
            if (!Guid.TryParse(clientIdHeaderToApply.ToString(), out var clientIdAsGuid))
            {
                return HeaderParseResult<GrpcClientId>.Fail($"Invalid {nameOfClientIdHeader} in request headers");
            }

            return HeaderParseResult<GrpcClientId>.Success(clientIdAsGuid.ToString().ToGrpcClientId());
        }

        static AuthenticateResult FailAuthentication(string message, IHeaderDictionary responseHeaders)
        {
            // Return failure reason in grpc response headers.
            // Grpc clients do not have access to the 401 status code.
            responseHeaders.GrpcStatus = ((int)global::Grpc.Core.StatusCode.Unauthenticated).ToString();
            responseHeaders.GrpcMessage = message;

            return AuthenticateResult.Fail(message);
        }

        static GrpcClientPrincipal CreatePrincipal(GrpcClient trustedClient, GrpcClientId clientId)
        {
            // Only monitor and gateway client types map to principals; any other type throws
            // instead of authenticating.
            return trustedClient.ClientType switch
            {
                GrpcClientType.KubernetesMonitor => new KubernetesMonitorGrpcClientPrincipal(clientId, "GrpcClientAuthenticationToken"),
                GrpcClientType.ArgoCDGateway => new ArgoCDGateway.ArgoCDGatewayGrpcClientPrincipal(clientId, "GrpcClientAuthenticationToken"),
                _ => throw new ArgumentOutOfRangeException()
            };
        }
    }
}
