/*
 * Action filter that, before an MVC action runs, finds bound arguments whose runtime type carries
 * [Obsolete]. For each one with a registered deprecation, it awaits that deprecation's Enforce.
 * Deprecations come from an Autofac index keyed by model type and wrapped in Lazy, so only the
 * ones actually matched are built. If Enforce throws, the action is never invoked.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Octopus.Core.Features.Deprecations;
using Autofac.Features.Indexed;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Filters;
using ActionDescriptor = Microsoft.AspNetCore.Mvc.Abstractions.ActionDescriptor;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class DeprecationActionFilter : IAsyncActionFilter
    {
        /// <summary>
        /// Keyed by the concrete argument type; a lookup with a base type or interface won't find
        /// an entry.
        /// </summary>
        private readonly IIndex<Type, Lazy<IDeprecation>> deprecationsByType;

        public DeprecationActionFilter(IIndex<Type, Lazy<IDeprecation>> deprecationsByType)
        {
            this.deprecationsByType = deprecationsByType;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Null arguments are dropped, and the attribute is checked on each value's runtime
            // type, not on the parameter's declared type.
            var possibleModels = context.ActionArguments.Select(x => x.Value).Where(t => t != null && t.GetType().GetCustomAttribute<ObsoleteAttribute>() != null).ToList();

            // Obsolete types with no registered deprecation are skipped; enforcements run one
            // after another, in argument order.
            foreach (var model in possibleModels)
                if (deprecationsByType.TryGetValue(model.GetType(), out var deprecation))
                    await deprecation.Value.Enforce(model, context.HttpContext.RequestAborted);

            // Reached only after every matching Enforce has completed.
            await next.Invoke();
        }

    }
}
