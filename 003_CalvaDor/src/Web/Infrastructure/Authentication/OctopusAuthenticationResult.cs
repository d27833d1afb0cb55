/*
 * Holds the outcome of authenticating a request in one of three states: authenticated with a user
 * and its source, rejected with an optional reason, or anonymous. The private constructors mean
 * instances come only from Authenticated, Rejected or the shared Anonymous value.
 */
using Octopus.Core.Model.Users;
using Octopus.Data.Model.User;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class OctopusAuthenticationResult
    {
        public static readonly OctopusAuthenticationResult Anonymous = new OctopusAuthenticationResult(rejected: false);

        OctopusAuthenticationResult(IUser user, AuthenticationSourceDescriptor sourceDescriptor)
        {
            User = user;
            SourceDescriptor = sourceDescriptor;
        }

        OctopusAuthenticationResult(bool rejected, string rejectedReason = null)
        {
            IsRejected = rejected;
            RejectedReason = rejectedReason;
        }

        public IUser User { get; }

        /// <summary>
        /// Computed rather than stored: true only when no user is set and the result is not
        /// rejected, so Authenticated with a null user also reads as anonymous.
        /// </summary>
        public bool IsAnonymous => User == null && IsRejected == false;

        public bool IsRejected { get; }

        public string RejectedReason { get; }

        public AuthenticationSourceDescriptor SourceDescriptor { get; }

        public static OctopusAuthenticationResult Authenticated(IUser user, AuthenticationSourceDescriptor sourceDescriptor)
        {
            return new OctopusAuthenticationResult(user, sourceDescriptor);
        }

        public static OctopusAuthenticationResult Rejected(string rejectedReason = null)
        {
            return new OctopusAuthenticationResult(rejected: true, rejectedReason);
        }
    }
}
