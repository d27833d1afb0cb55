/*
 * Applies the base tracker to username and password logins: a slowdown or ban depends on how many
 * recent failures from the IP address used the same username, and a ban is logged as a warning and
 * stored as an IP-banned event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Events;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Authentication.HostServices;
using HostServices = CalvaDor.Extensibility.Authentication.HostServices;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class FailedUsernamePasswordAuthenticationAttemptTracker(
        ILogger logger,
        IClock clock,
        IRawEventStore eventStore,
        IRawRelationalStore relationalStore)
        : FailedAuthenticationAttemptTrackerBase(logger, clock, eventStore, relationalStore),
            HostServices.IInvalidLoginTracker
    {
        /// <summary>
        /// Because ShouldBan is tested first, 2 to 8 matching failures in the window give GoSlow
        /// and 9 or more give Ban; after nine recorded failures, the next BeforeAttempt bans.
        /// </summary>
        const int AttemptsBeforeBan = 9;
        const int AttemptsBeforeSlowdown = 2;

        public async Task<HostServices.InvalidLoginAction> BeforeAttempt(string attemptedUsername, string ipAddress, CancellationToken cancellationToken)
        {
            // A null IP address becomes UnknownIpAddress both for the tracking lookup and in the
            // ban event.
            return (HostServices.InvalidLoginAction)await BeforeAttempt(ipAddress ?? UnknownIpAddress, attemptedUsername, (key, banUntil) => BuildEvent(ipAddress ?? UnknownIpAddress, key, banUntil), cancellationToken);
        }

        EventBuilder BuildEvent(string ipAddress, string key, DateTimeOffset banUntil)
        {
            logger.Warning(
                "Too many failed login attempts detected for username/IP address combo {Key}. This combination will be banned until {BanUntil}.",
                key, banUntil);

            return Event.Build(EventCategory.IpAddressBanned)
                .FromIpAddress(ipAddress)
                .Append($"Too many failed login attempts detected for username/IP address combo '{key}'. This combination will be banned until {banUntil:r}.");
        }

        /// <summary>
        /// String equality here is ordinal and case-sensitive, so usernames differing only in case
        /// are counted apart.
        /// </summary>
        protected override bool ShouldGoSlow(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow) =>
            attemptsWithinWindow.Count(x => x.Identifier == identifier) >= AttemptsBeforeSlowdown;

        protected override bool ShouldBan(string identifier, List<FailedAuthenticationAttempt> attemptsWithinWindow) =>
            attemptsWithinWindow.Count(x => x.Identifier == identifier) >= AttemptsBeforeBan;

        /// <summary>
        /// The base passes the IP address first and the identifier second, so IP address a with
        /// username " Alice" gives key "a|alice"; trimming and lowercasing merge variants that
        /// differ only in case or surrounding spaces.
        /// </summary>
        protected override string Key(string attemptedUsername, string ipAddress) =>
            (attemptedUsername.Trim() + "|" + ipAddress.Trim()).ToLowerInvariant();
    }
}
