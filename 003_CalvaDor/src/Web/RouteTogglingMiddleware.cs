/*
 * Hides one exact route behind a feature toggle. Other paths pass through untouched, and that
 * route continues only while the toggle is enabled, otherwise answering 404.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Octopus.FeatureToggles;

namespace CalvaDor.Web;

public class RouteTogglingMiddleware<TFeatureToggle> where TFeatureToggle : OctopusFeatureToggle
{
    private readonly RequestDelegate next;
    private readonly TFeatureToggle routeFeatureToggle;
    private readonly string route;

    public RouteTogglingMiddleware(RequestDelegate next, TFeatureToggle routeFeatureToggle, string route)
    {
        this.next = next;
        this.routeFeatureToggle = routeFeatureToggle;
        this.route = route;
    }

    public async Task InvokeAsync(HttpContext httpContext)
    {
        // The comparison is exact and case-sensitive, so a path that differs only by case or by a
        // trailing slash skips the toggle and passes through.
        var isRequestPermitted = httpContext.Request.Path.Value != route;
        if (!isRequestPermitted)
        {
            isRequestPermitted = await routeFeatureToggle.IsEnabled(httpContext.RequestAborted);
        }

        if (isRequestPermitted)
        {
            await next(httpContext);
        }
        else
        {
            httpContext.Response.StatusCode = 404;
        }
    }
}
