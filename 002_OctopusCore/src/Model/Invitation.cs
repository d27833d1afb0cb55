/*
 * Represents an invite code that expires 24 hours after it is generated.
 */
using System;

namespace Octopus.Core.Model
{
    public class Invitation
    {
        private const int HoursUntilExpiry = 24;

        public Invitation(string inviteCode, DateTimeOffset expires)
        {
            InviteCode = inviteCode;
            Expires = expires;
        }

        public string Id { get; protected set; }
        public string InviteCode { get; set; }
        public DateTimeOffset Expires { get; set; }

        public static Invitation GenerateNew(DateTimeOffset now)
        {
            // Gives 32 lowercase hexadecimal characters, the GUID without its hyphens.
            var guid = Guid.NewGuid().ToString().ToLowerInvariant().Replace("-", "");
            var invite = new Invitation(guid, now.AddHours(HoursUntilExpiry));
            return invite;
        }

        /// <summary>
        /// The comparison is strict, so at exactly Expires the invitation still counts as valid.
        /// </summary>
        public bool HasExpired(DateTimeOffset now)
        {
            return now > Expires;
        }
    }
}
