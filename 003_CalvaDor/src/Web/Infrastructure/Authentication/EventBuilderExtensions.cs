/*
 * Adds an EventBuilder overload that records a principal's username and id as the actor and
 * returns the same builder, so calls can still be chained.
 */
using Octopus.Core.Model.Events;
using CalvaDor.Extensibility.Authentication.HostServices;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public static class EventBuilderExtensions
    {
        public static EventBuilder By(this EventBuilder builder, IOctopusPrincipal principal)
        {
            builder.By(principal.Username, principal.Id);
            return builder;
        }
    }
}
