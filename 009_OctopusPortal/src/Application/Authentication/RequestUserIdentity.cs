/*
 * Pairs a username with its authentication mode, which are fixed at construction and exposed
 * read-only.
 */
using Octopus.Core.Model.Security;

namespace Octopus.Portal.Application.Authentication
{
    public class RequestUserIdentity
    {
        private readonly string username;
        private readonly AuthenticationMode mode;

        public RequestUserIdentity(string username, AuthenticationMode mode)
        {
            this.username = username;
            this.mode = mode;
        }

        public string Username
        {
            get { return username; }
        }

        public AuthenticationMode Mode
        {
            get { return mode; }
        }

        public override string ToString()
        {
            // For example, the username "admin" renders as "admin|" followed by the mode's enum
            // name, and a null username leaves nothing before the bar.
            return username + "|" + mode;
        }
    }
}
