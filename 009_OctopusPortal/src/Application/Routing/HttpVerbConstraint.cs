/*
 * Route constraint that accepts a route only for a listed set of HTTP verbs. Incoming requests are
 * matched on the X-HTTP-Method-Override header when present, else on the real method; URL
 * generation is matched on a route value named by the constraint's parameter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Routing;

namespace Octopus.Portal.Application.Routing
{
    public class HttpVerbConstraint : IRouteConstraint
    {
        /// <summary>
        /// A null array throws; an empty list matches no incoming request.
        /// </summary>
        public HttpVerbConstraint(params string[] allowedMethods)
        {
            if (allowedMethods == null)
            {
                throw new ArgumentNullException("allowedMethods");
            }

            AllowedMethods = allowedMethods.ToList().AsReadOnly();
        }

        public ICollection<string> AllowedMethods { get; set; }

        protected virtual bool Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            if (httpContext == null)
            {
                throw new ArgumentNullException("httpContext");
            }

            if (route == null)
            {
                throw new ArgumentNullException("route");
            }

            if (parameterName == null)
            {
                throw new ArgumentNullException("parameterName");
            }

            if (values == null)
            {
                throw new ArgumentNullException("values");
            }

            // The override header wins over the real method, so a POST sent with override DELETE
            // matches a DELETE-only route.
            string method = httpContext.Request.Headers["X-HTTP-Method-Override"] ?? httpContext.Request.HttpMethod;

            switch (routeDirection)
            {
                case RouteDirection.IncomingRequest:
                    // Verb names compare case-insensitively, so "get" matches "GET".
                    return AllowedMethods.Any(v => v.Equals(method, StringComparison.OrdinalIgnoreCase));

                case RouteDirection.UrlGeneration:
                    // With no route value for the parameter the verb counts as GET, so such a
                    // route is only generated when GET is allowed.
                    string verb = "GET";
                    if (values.ContainsKey(parameterName))
                    {
                        verb = values[parameterName].ToString();
                    }
                    return AllowedMethods.Any(v => v.Equals(verb, StringComparison.OrdinalIgnoreCase));
            }

            // Any other direction is accepted.
            return true;
        }

        /// <summary>
        /// Explicit interface form forwards to the protected virtual method so subclasses can
        /// override matching.
        /// </summary>
        bool IRouteConstraint.Match(HttpContextBase httpContext, Route route, string parameterName, RouteValueDictionary values, RouteDirection routeDirection)
        {
            return Match(httpContext, route, parameterName, values, routeDirection);
        }
    }
}
