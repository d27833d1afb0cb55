/*
 * Joins non-blank route segments with slashes, so ("api", "", "x") gives "api/x"; with none left,
 * Aggregate throws.
 */
using System.Linq;

namespace CalvaDor.Web.Infrastructure.Spaces
{
    public static class SpaceScopedRouteBuilder
    {
        public static string Route(params string[] segments)
        {
            return segments.Where(s => !string.IsNullOrWhiteSpace(s)).Aggregate((acc, next) => acc + "/" + next);
        }
    }
}
