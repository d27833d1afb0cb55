/*
 * A mutable holder passed to rules: a rule vetoes by setting VetoResponse, and can read the
 * principal, the Nancy request, the route parameters and the Nancy context.
 */
using Nancy;
using Octopus.Core.Model.Users;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class SpecialRuleContext : ISpecialRuleContext
    {
        public IOctopusPrincipalInternal Principal { get; set; }

        public Response VetoResponse { get; set; }

        public Request Request { get; set; }

        public object Parameters { get; set; }

        public NancyContext NancyContext { get; set; }
    }
}
