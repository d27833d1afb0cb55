/*
 * Stamps an event builder with a principal's username and id; ByCurrentPrincipal passes the
 * current principal through the same By overload.
 */
using Octopus.Core.Model.Events;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Security
{
    public static class EventBuilderExtensions
    {
        public static EventBuilder By(this EventBuilder builder, IOctopusPrincipal principal)
        {
            return builder.By(principal.Username, principal.Id);
        }

        public static EventBuilder ByCurrentPrincipal(this EventBuilder builder)
        {
            return builder.By(OctopusPrincipal.Current);
        }
    }
}
