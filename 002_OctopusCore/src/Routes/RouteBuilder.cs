using System.Linq;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Routes
{
    /// <summary>
    /// Assists with building routes
    /// </summary>
    public readonly struct RouteBuilder
    {
        /// <summary>
        /// When null, routes are built with no space segment at all.
        /// </summary>
        public readonly SpaceId? SpaceId;

        /// <param name="spaceId">If specified, the route should only be accessed inside the context of a given space</param>
        public RouteBuilder(SpaceId? spaceId = null)
        {
            SpaceId = spaceId;
        }

        public string RouteForApi(string template)
        {
            // A null space or a blank template is dropped by Route, e.g. "~/api/Spaces-1/x" or
            // "~/api/x".
            return Route("~/api", SpaceId?.Value, template);
        }

        public string RouteForApi(string baseRoute, string template)
        {
            return Route("~/api", SpaceId?.Value, baseRoute, template);
        }

        public string RouteForWeb(string template)
        {
            // Web routes use the "#" fragment base, so the space and page follow the hash.
            return Route("~/app#", SpaceId?.Value, template);
        }

        public static string Route(params string[] segments)
        {
            // Blank segments are skipped so no "//" appears; e.g. ("~/api", null, "tasks") gives
            // "~/api/tasks".
            return string.Join("/", segments.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }
}
