/*
 * Reads the raw request body into ModelAccessor.Model as a UTF-8 string before an extensibility
 * controller action runs, so the request wrapper can reach the payload.
 */
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Autofac;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using CalvaDor.Web.Middleware.ActionFilters;

namespace CalvaDor.Web.Controllers.LegacyExtensibility
{
    public class LegacyExtensibilityModelAccessorActionFilter : IAsyncActionFilter
    {
        readonly ModelAccessor modelAccessor;

        public LegacyExtensibilityModelAccessorActionFilter(ModelAccessor modelAccessor)
        {
            this.modelAccessor = modelAccessor;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Global controllers always read the body. Space-scoped ones read it only when
            // ContentLength is above zero, and a null ContentLength counts as no body.
            if (context.Controller.GetType().IsClosedTypeOf(typeof(ExtensibilityController<>)) ||
                (context.Controller.GetType().IsClosedTypeOf(typeof(SpaceScopedExtensibilityController<>)) &&
                context.HttpContext.Request.ContentLength > 0))
            {
                // Buffering and leaveOpen keep the body stream usable after this read.
                context.HttpContext.Request.EnableBuffering();
                var reader = new StreamReader(context.HttpContext.Request.Body, Encoding.UTF8, false, bufferSize: 8192, leaveOpen: true);
                modelAccessor.Model = await reader.ReadToEndAsync();
            }

            await next();
        }
    }
}
