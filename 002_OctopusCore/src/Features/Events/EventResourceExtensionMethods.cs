/*
 * Extension methods that fill in parts of an EventResource from its user or from a flag. Each one
 * changes the resource passed in and returns that same instance, so the calls can be chained.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Routes;

namespace Octopus.Core.Features.Events
{
    internal static class EventResourceExtensionMethods
    {
        public static EventResource MapAvatar(this EventResource e, User user)
        {
            // The null-conditional treats a null user like a user with no email, so no Avatar link
            // is added in either case.
            if (!string.IsNullOrEmpty(user?.EmailAddress))
            {
                e.Links.Add("Avatar", Route.External.Users.Gravatar(user.EmailAddress ?? string.Empty));
            }

            return e;
        }

        public static EventResource MapIsService(this EventResource e, User user)
        {
            if (user != null)
            {
                e.IsService = user.IsService;
            }

            return e;
        }

        public static EventResource MapChangeDetails(this EventResource e, bool excludeDifference)
        {
            if (excludeDifference)
            {
                e.ChangeDetails = new ChangeDetailsResource(null, null);
            }

            return e;
        }
    }
}
