/*
 * Records route registrations for one HTTP method. Assigning builder[route] = factory hands the
 * method, the route and the descriptor factory to the handler. The indexer can only be set.
 */
using System;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ConventionalRouteBuilder
    {
        private readonly string method;

        private readonly CaptureResponderDelegate handler;

        public ConventionalRouteBuilder(string method, CaptureResponderDelegate handler)
        {
            this.method = method;
            this.handler = handler;
        }

        public Func<IResponseDescriptor> this[string route]
        {
            set => handler(method, route, value);
        }
    }
}
