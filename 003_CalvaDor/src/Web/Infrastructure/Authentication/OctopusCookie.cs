/*
 * Carries the fields of a session cookie for one purpose and session, and answers whether it has
 * expired, has the wrong version or is close enough to expiry to be reissued.
 */
using System;
using Octopus.Core.Features.UserSessions.MessageContracts;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class OctopusCookie
    {
        public static readonly int ResetMinutes = 1;
        public static readonly int ExpectedVersion = 3;

        public OctopusCookie(CookiePurpose purpose, UserSessionId sessionId)
        {
            Purpose = purpose;
            // A fresh Guid per instance, so two cookies for the same session and purpose still
            // differ in this field.
            Randomizer = Guid.NewGuid();
            SessionId = sessionId;
        }

        public Guid Randomizer { get; set; }
        public Guid Token { get; set; }
        public UserSessionId SessionId { get; private set; }
        public DateTimeOffset IssuedAt { get; set; }
        public int? Version { get; set; }
        public DateTimeOffset Expiry { get; set; }
        public bool Secure { get; set; }
        public CookiePurpose Purpose { get; }

        /// <summary>
        /// A null Version never equals ExpectedVersion, so it counts as a mismatch.
        /// </summary>
        public bool HasVersionMismatch() => Version != ExpectedVersion;

        public bool IsExpired(DateTimeOffset now)
        {
            return Expiry <= now;
        }

        /// <summary>
        /// With a 20-minute lifespan and now at 10:00, the test is Expiry before 10:19, so an
        /// expiry of 10:18 returns true; a lifespan of 1 minute or less compares against now plus
        /// the lifespan, without the 1-minute reduction.
        /// </summary>
        public bool IsInsideResetPeriod(DateTimeOffset now, TimeSpan newTokenLifespan)
        {
            var resetPeriod = TimeSpan.FromMinutes(ResetMinutes);

            return newTokenLifespan <= resetPeriod
                ? Expiry < now.Add(newTokenLifespan)
                : Expiry < now.Add(newTokenLifespan).Add(-resetPeriod);
        }
    }
}
