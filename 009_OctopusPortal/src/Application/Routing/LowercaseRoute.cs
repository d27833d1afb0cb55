/*
 * Route that lowercases its generated URLs, and extension methods that register such routes.
 * LowercaseRoute changes only outgoing URL generation: controller, area and action values are
 * lowercased and every other key is lowercased with its value kept. The MapRouteLowercase
 * overloads funnel into the RouteCollection form with constraints and namespaces, which builds the
 * route with an MVC handler, defaults, constraints and optional namespaces and adds it under the
 * given name. The area overloads add area and namespace fallback tokens after that.
 */
using System.Linq;
using System.Web.Mvc;
using System.Web.Routing;

namespace Octopus.Portal.Application.Routing
{
    public class LowercaseRoute : Route
    {
        public LowercaseRoute(string url, IRouteHandler routeHandler)
            : base(url, routeHandler)
        {
        }

    public LowercaseRoute(string url, RouteValueDictionary defaults, IRouteHandler routeHandler)
            : base(url, defaults, routeHandler)
        {
        }

    public LowercaseRoute(string url, RouteValueDictionary defaults, RouteValueDictionary constraints, IRouteHandler routeHandler)
            : base(url, defaults, constraints, routeHandler)
        {
        }

    public LowercaseRoute(string url, RouteValueDictionary defaults, RouteValueDictionary constraints, RouteValueDictionary dataTokens, IRouteHandler routeHandler)
            : base(url, defaults, constraints, dataTokens, routeHandler)
        {
        }

    /// <summary>
    /// Incoming matching is left to the base route; only links built from route values are changed.
    /// </summary>
    public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            var lowerCaseValues = new RouteValueDictionary();
            foreach (var entry in values)
            {
                // Keys compare upper invariant, so "Action" and "action" both match.
                switch (entry.Key.ToUpperInvariant())
                {
                    case "ACTION":
                    case "AREA":
                    case "CONTROLLER":
                        //only lower case controller, area and action as these are most likely to contain uppercase chars
                        lowerCaseValues.Add(entry.Key, ((string)entry.Value ?? string.Empty).ToLowerInvariant());
                        break;

                    default:
                        // {Controller="Home", Id="ABC"} becomes {Controller="home", id="ABC"}: the
                        // key is lowercased, the value left as is.
                        lowerCaseValues.Add(entry.Key.ToLowerInvariant(), entry.Value);
                        break;
                }
            }

            return base.GetVirtualPath(requestContext, lowerCaseValues);
        }
    }

    public static class RouteCollectionExtension
    {
        public static Route MapRouteLowercase(this AreaRegistrationContext context, string name, string url, object defaults)
        {
           // Forwards with no constraints.
           return MapRouteLowercase(context, name, url, defaults, null);
        }

        public static Route MapRouteLowercase(this AreaRegistrationContext context, string name, string url, object defaults, object constraints)
        {
            // The area's registered namespaces limit where its controllers are looked up.
            string[] namespaces = context.Namespaces.ToArray();
            Route route = MapRouteLowercase(context.Routes, name, url, defaults, constraints, namespaces);
            // The area token ties the route to this area for controller lookup and link
            // generation.
            route.DataTokens["area"] = context.AreaName;

            // disabling the namespace lookup fallback mechanism keeps this areas from accidentally picking up
            // controllers belonging to other areas
            bool useNamespaceFallback = (namespaces == null || namespaces.Length == 0);
            // The fallback is kept only when the area gave no namespaces.
            route.DataTokens["UseNamespaceFallback"] = useNamespaceFallback;

            return route;
        }

        public static Route MapRouteLowercase(this RouteCollection routes, string name, string url, object defaults)
        {
           // The cast picks the namespaces overload rather than the constraints one.
           return MapRouteLowercase(routes, name, url, defaults, (string[])null);
        }

        public static Route MapRouteLowercase(this RouteCollection routes, string name, string url, object defaults, object constraints)
        {
            // An empty namespaces array means no Namespaces token is added.
            return MapRouteLowercase(routes, name, url, defaults, constraints, new string[] { });
        }

        public static Route MapRouteLowercase(this RouteCollection routes, string name, string url, object defaults, string[] namespaces)
        {
            return MapRouteLowercase(routes, name, url, defaults, null /* constraints */, namespaces);
        }

        public static Route MapRouteLowercase(this RouteCollection routes, string name, string url, object defaults, object constraints, string[] namespaces)
        {
            // A null defaults or constraints object yields an empty dictionary.
            var route = new LowercaseRoute(url, new MvcRouteHandler())
            {
                Defaults = new RouteValueDictionary(defaults),
                Constraints = new RouteValueDictionary(constraints)
            };

            // A fresh token dictionary lets the area overload set its tokens on the returned
            // route.
            route.DataTokens = new RouteValueDictionary();

            if ((namespaces != null) && (namespaces.Length > 0))
            {
                // The Namespaces token restricts which controller namespaces MVC searches for this
                // route.
                route.DataTokens["Namespaces"] = namespaces;
            }

            // RouteCollection rejects a name that is already registered by throwing.
            routes.Add(name, route);

            return route;
        }
    }
}
