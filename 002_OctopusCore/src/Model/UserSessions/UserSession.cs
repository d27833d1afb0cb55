using System;
using Newtonsoft.Json;
using Octopus.Core.Features.UserSessions.MessageContracts;
using Octopus.Core.Persistence.Auditing;
using Octopus.Data.Model;
using Octopus.Data.Model.User;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Model.UserSessions
{
    /// <summary>
    /// A cookie-based user session. This is established when a user signs-in with a
    /// username and password, and the sign-in endpoint returns an authentication cookie.
    /// The cookie contains a nonce that binds it to a UserSession object stored in the
    /// database. The database object is what is used to verify that a request is indeed
    /// authenticated; it is the server side copy of the request, and can easily expire or
    /// be revoked server-side. Server-side sessions additionally allow features such as
    /// revoking all other user sessions on logout/sign-out. This is conceptually similar to a JWT,
    /// except since the backing token is a simple nonce and the object lives in the database,
    /// it is easy to remove and thus can revoke the session.
    /// </summary>
    [SkipAutomaticAuditing]
    public class UserSession : Aggregate, IDocument<UserSessionId>
    {
        /// <summary>
        /// Minimum gap between session extensions. It stops every request from writing a new
        /// expiry.
        /// </summary>
        public static readonly TimeSpan ResetTimeSpan = TimeSpan.FromMinutes(1);

        /// <summary>
        /// The session is tied to the user's id only, not to the user object.
        /// </summary>
        public UserSession(UserSessionId userSessionId, IUser user, DateTimeOffset validToDate)
        {
            Id = userSessionId;
            UserId = ((IId<UserId>)user).Id;
            ValidToDate = validToDate;
        }

        // For serialization using a private setter.
        [JsonConstructor]
        protected UserSession()
        {
            Id = null!;
            UserId = null!;
        }

        public UserSessionId Id { get; private set; }

        public string Name => string.Empty;

        public UserId UserId { get; private set; }

        public DateTimeOffset ValidToDate { get; private set; }

        /// <summary>
        /// No checks are made here. The date may move earlier or later.
        /// </summary>
        public void ChangeValidToDate(DateTimeOffset newExpiryDate)
        {
            ValidToDate = newExpiryDate;
        }

        /// <summary>
        /// Revoking pulls the expiry to now. IsExpired uses a strict comparison, so the session
        /// counts as expired only strictly after now.
        /// </summary>
        public void RevokeSession(DateTimeOffset now)
        {
            // No need to revoke if the session is already expired
            if (ValidToDate <= now) return;

            ChangeValidToDate(now);
        }

        /// <summary>
        /// A session whose ValidToDate equals now is not yet expired.
        /// </summary>
        public bool IsExpired(DateTimeOffset now)
        {
            return ValidToDate < now;
        }

        /// <summary>
        /// True if a session is within the ~last minute. We should not bother updating a session any
        /// more frequently than this.
        /// </summary>
        public bool ShouldRefresh(DateTimeOffset now, TimeSpan newSessionLifespan)
        {
            // An expired session is never revived by a refresh.
            if (IsExpired(now)) return false;

            // With a lifespan of one minute or less, subtracting the reset span would give a
            // threshold of now or earlier, so it is compared without the offset.
            if (newSessionLifespan <= ResetTimeSpan)
            {
                return ValidToDate < now.Add(newSessionLifespan);
            }

            // Example: with a 20-minute lifespan, refresh only if the expiry is before now plus 19
            // minutes, meaning at least a minute has passed since the last extension.
            return ValidToDate < now.Add(newSessionLifespan).Add(-ResetTimeSpan);
        }
    }
}
