/*
 * Holds what a special rule receives. Scheduled subscription processing fills Principal and leaves
 * the request-related properties null.
 */
using Nancy;
using Octopus.Core.Model.Users;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Schedules.EventNotifications
{
    public class SubscriptionSpecialRuleContext : ISpecialRuleContext
    {
        public IOctopusPrincipalInternal Principal { get; set; }
        public Response VetoResponse { get; set; }
        public Request Request { get; set; }
        public object Parameters { get; set; }
        public NancyContext Context { get ; set ; }
    }
}
