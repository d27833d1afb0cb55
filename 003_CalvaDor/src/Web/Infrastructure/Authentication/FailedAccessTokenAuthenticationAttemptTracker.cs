/*
 * Slows and then bans client IPs that keep presenting access tokens that fail authentication.
 * Before authentication, BeforeAttemptingAuthentication passes the IP and the raw token to the
 * base class's BeforeAttempt, together with a callback that logs a warning and builds the
 * IP-banned event. After a failure, RecordFailureForAccessToken records the token's Id against the
 * IP. The ShouldBan, ShouldGoSlow and Key overrides give this tracker's thresholds and grouping.
 * Strings that cannot be read as JSON web tokens are neither checked nor recorded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.IdentityModel.JsonWebTokens;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class FailedAccessTokenAuthenticationAttemptTracker : FailedAuthenticationAttemptTrackerBase, IFailedAccessTokenAuthenticationAttemptTracker
    {
        /// <summary>
        /// Within one IP's attempts, a ban needs at least nine attempts covering at least five
        /// distinct identifiers. A slowdown needs five attempts regardless of identifier.
        /// </summary>
        const int DistinctAccessTokensBeforeWeThinkItsABruteForceAttack = 5;
        const int AttemptsBeforeBan = 9;
        const int AttemptsBeforeSlowdown = 5;

        readonly ILogger logger;

        public FailedAccessTokenAuthenticationAttemptTracker(
            ILogger logger,
            IClock clock,
            IRawEventStore eventStore,
            IRawRelationalStore relationalStore)
            : base(logger, clock, eventStore, relationalStore)
        {
            this.logger = logger;
        }

        public async Task<InvalidLoginAction> BeforeAttemptingAuthentication(
            string ipAddress,
            string accessToken,
            string userAgent,
            string httpClientIpHeader,
            string httpForwardedForHeader,
            string httpRemoteAddressHeader,
            CancellationToken cancellationToken)
        {
            // Without an IP there is no key to group attempts by, so the request proceeds with no
            // action.
            if (String.IsNullOrEmpty(ipAddress))
                return InvalidLoginAction.NoAction;

            // Only whether parsing succeeds matters here. The parsed token is discarded, and the
            // raw string is passed on as the identifier.
            if (!TryParseAccessToken(accessToken, out _))
                return InvalidLoginAction.NoAction;

            return await BeforeAttempt(
                    ipAddress,
                    accessToken,
                    (ip, banUntil) => BuildEvent(ip, userAgent, httpClientIpHeader, httpForwardedForHeader, httpRemoteAddressHeader, banUntil),
                    cancellationToken
                )
                .ConfigureAwait(false);
        }

        private EventBuilder BuildEvent(string ipAddress,
            string userAgent,
            string httpClientIpHeader,
            string httpForwardedForHeader,
            string httpRemoteAddressHeader,
            DateTimeOffset banUntil)
        {
            // Header values that are null are logged as "(not-set)" so the diagnostic line stays
            // readable.
            logger.Warning(
                "Too many failed api authentication attempts detected for IP address {IpAddress} and user agent {UserAgent}. " +
                "Access token logins from this IP address will be banned until {BanUntil}. " +
                "Diagnostic info: HTTP_CLIENT_IP was {HttpClientIpHeader}, HTTP_X_FORWARDED_FOR was {HttpForwardedForHeader}, REMOTE_ADDR was {HttpRemoteAddressHeader}.",
                ipAddress, userAgent, banUntil, httpClientIpHeader ?? "(not-set)", httpForwardedForHeader ?? "(not-set)", httpRemoteAddressHeader ?? "(not-set)");

            // The "r" format prints banUntil in RFC 1123 form.
            var message = $"Too many failed api authentication attempts detected for IP address '{ipAddress}' and user agent '{userAgent}'. " +
                          $"Access token logins from this IP address will be banned until {banUntil:r}.";

            return Event.Build(EventCategory.IpAddressBanned, null).FromIpAddress(ipAddress).Append(message);
        }


        protected override bool ShouldBan(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow)
        {
            // For example, ten failures from one IP using three distinct identifiers do not ban
            // but do slow (ten is at least five), while nine failures across five identifiers ban.
            if (attemptsWithinWindow.Count >= AttemptsBeforeBan)
            {
                //so we can lock people out if many invalid access tokens were attempted within the window
                //but if we only see a few distinct tokens we don't think its as big a concern as someone
                //is only using a few tokens
                var tokenCount = attemptsWithinWindow.Select(x => x.Identifier).Distinct().Count();
                if (tokenCount >= DistinctAccessTokensBeforeWeThinkItsABruteForceAttack)
                    return true;
            }

            return false;
        }

        protected override bool ShouldGoSlow(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow)
        {
            return attemptsWithinWindow.Count >= AttemptsBeforeSlowdown;
        }

        /// <summary>
        /// The identifier is ignored, so every token tried from one address counts toward the same
        /// totals.
        /// </summary>
        protected override string Key(string ipAddress, string identifier)
        {
            return ipAddress;
        }

        public void RecordFailureForAccessToken(string accessToken, string ipAddress)
        {
            // The failure is stored under the token's Id rather than the raw string, so
            // ShouldBan's distinct count counts token Ids.
            if (TryParseAccessToken(accessToken, out var token))
            {
                RecordFailure(token.Id, ipAddress);
            }
        }

        bool TryParseAccessToken(string accessToken, out JsonWebToken token)
        {
            // CanReadToken checks only that the string has a readable token format; no signature
            // or lifetime validation happens here.
            var handler = new JsonWebTokenHandler();
            if (!handler.CanReadToken(accessToken))
            {
                token = null;
                return false;
            }

            token = handler.ReadJsonWebToken(accessToken);
            return true;
        }
    }
}
