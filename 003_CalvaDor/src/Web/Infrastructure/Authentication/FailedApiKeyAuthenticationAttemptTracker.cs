/*
 * Slows and then bans client IPs that keep failing authentication with API keys.
 * BeforeAttemptingAuthentication passes the IP and the raw key to the base class's BeforeAttempt,
 * together with a callback that logs a warning and builds the IP-banned event. The ShouldBan,
 * ShouldGoSlow and Key overrides give the thresholds and group attempts by IP alone. Unlike the
 * access-token path, the key is passed on without any format check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Authentication
{

    public class FailedApiKeyAuthenticationAttemptTracker : FailedAuthenticationAttemptTrackerBase, IFailedApiKeyAuthenticationAttemptTracker
    {
        /// <summary>
        /// A ban needs at least nine attempts from one IP covering at least five distinct keys. A
        /// slowdown needs five attempts regardless of which keys were used.
        /// </summary>
        const int DistinctApiKeysBeforeWeThinkItsABruteForceAttack = 5;
        const int AttemptsBeforeBan = 9;
        const int AttemptsBeforeSlowdown = 5;

        readonly ILogger logger;

        public FailedApiKeyAuthenticationAttemptTracker(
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
            string apiKey,
            string userAgent,
            string httpClientIpHeader,
            string httpForwardedForHeader,
            string httpRemoteAddressHeader,
            CancellationToken cancellationToken)
        {
            // An empty or null IP gives no key to track, so the attempt goes ahead with no action.
            if (string.IsNullOrEmpty(ipAddress))
                return InvalidLoginAction.NoAction;

            return await BeforeAttempt(
                ipAddress,
                apiKey,
                (ip, banUntil) => BuildEvent(ip, userAgent, httpClientIpHeader, httpForwardedForHeader, httpRemoteAddressHeader, banUntil),
                cancellationToken
            ).ConfigureAwait(false);
        }

        EventBuilder BuildEvent(string ipAddress,
            string userAgent,
            string httpClientIpHeader,
            string httpForwardedForHeader,
            string httpRemoteAddressHeader,
            DateTimeOffset banUntil)
        {
            // The warning includes the raw client-IP, forwarded-for and remote-address headers, so
            // a ban on a proxy's address can be diagnosed. Null values are shown as "(not-set)".
            logger.Warning(
                "Too many failed api authentication attempts detected for IP address {IpAddress} and user agent {UserAgent}. " +
                "ApiKey logins from this IP address will be banned until {BanUntil}. " +
                "Diagnostic info: HTTP_CLIENT_IP was {HttpClientIpHeader}, HTTP_X_FORWARDED_FOR was {HttpForwardedForHeader}, REMOTE_ADDR was {HttpRemoteAddressHeader}.",
                ipAddress, userAgent, banUntil, httpClientIpHeader ?? "(not-set)", httpForwardedForHeader ?? "(not-set)", httpRemoteAddressHeader ?? "(not-set)");

            // The event message is built separately from the structured log, with banUntil in RFC
            // 1123 form through the "r" format.
            var message = $"Too many failed api authentication attempts detected for IP address '{ipAddress}' and user agent '{userAgent}'. " +
                          $"ApiKey logins from this IP address will be banned until {banUntil:r}.";

            return Event.Build(EventCategory.IpAddressBanned, null).FromIpAddress(ipAddress).Append(message);
        }

        protected override bool ShouldBan(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow)
        {
            // For example, twelve failures from one IP that reuse the same two keys are slowed but
            // never banned, because the distinct count stays at two.
            if (attemptsWithinWindow.Count >= AttemptsBeforeBan)
            {
                //so we can lock people out if many invalid api keys were attempted within the window
                //but if we only see a few distinct keys we don't think its as big a concern as someone
                //is only using a few keys
                var apiKeyCount = attemptsWithinWindow.Select(x => x.Identifier).Distinct().Count();
                if (apiKeyCount >= DistinctApiKeysBeforeWeThinkItsABruteForceAttack)
                    return true;
            }

            return false;
        }

        protected override bool ShouldGoSlow(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow)
        {
            return attemptsWithinWindow.Count >= AttemptsBeforeSlowdown;
        }

        /// <summary>
        /// Returning only the IP means all keys tried from one address share the same attempt list.
        /// </summary>
        protected override string Key(string ipAddress, string identifier)
        {
            return ipAddress;
        }
    }
}
