/*
 * Before each action runs, stores the matched endpoint's raw route pattern text in
 * HttpContext.Items under RouteTemplateKey. A non-route endpoint stores null.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Routing;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class RouteTemplateActionFilter : IAsyncActionFilter
    {
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            var currentEndpoint = context.HttpContext.GetEndpoint() as RouteEndpoint;
            var routeTemplate = currentEndpoint?.RoutePattern.RawText;

            context.HttpContext.Items[HttpContextKeys.RouteTemplateKey] = routeTemplate;

            await next();
        }
    }
}
