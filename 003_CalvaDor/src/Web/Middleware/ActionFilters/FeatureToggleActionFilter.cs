/*
 * Blocks controller actions whose feature toggles are off, acting as an MVC action filter. For
 * each controller action it gathers FeatureToggle attributes from both the method and its
 * controller class. It checks every attribute against the instance toggles and, asynchronously,
 * against the Octopus toggles. The action runs only if all checks pass; otherwise the filter logs
 * at Debug and sets a 404 result without calling next.
 */
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Filters;
using Octopus.FeatureToggles;
using Serilog;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    /// <summary>
    /// Prevent actions executing when the FT checks on the action / class return false.
    /// </summary>
    public class FeatureToggleActionFilter : IAsyncActionFilter
    {
        readonly ILogger logger;
        readonly InstanceFeatureToggle[] instanceFeatureToggles;
        readonly OctopusFeatureToggle[] octopusFeatureToggles;

        public FeatureToggleActionFilter(InstanceFeatureToggle[] instanceFeatureToggles,
            OctopusFeatureToggle[] octopusFeatureToggles,
            ILogger logger)
        {
            this.logger = logger;
            this.instanceFeatureToggles = instanceFeatureToggles;
            this.octopusFeatureToggles = octopusFeatureToggles;
        }

        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            // Actions that are not controller actions have no controller method or type to
            // inspect, so they pass straight through unchecked.
            if (context.ActionDescriptor is not ControllerActionDescriptor controllerActionDescriptor)
            {
                await next();
                return;
            }

            var attributes = GetFeatureToggleAttributes(controllerActionDescriptor).ToList();

            // An action with no toggle attributes on either the method or the class is never
            // gated.
            if (!attributes.Any())
            {
                await next();
                return;
            }

            // All Octopus checks run concurrently and receive the request's abort token. They are
            // all awaited before any instance check runs.
            var fromOctopus = await Task.WhenAll(attributes.Select(async a => await a.IsEnabledAsync(octopusFeatureToggles, context.HttpContext.RequestAborted)));
            // Every check from both sources must be true; a single false from either blocks the
            // action.
            if (attributes.All(a => a.IsEnabled(instanceFeatureToggles)) && fromOctopus.All(a => a))
            {
                await next();
                return;
            }

            logger.Debug("HTTP Controller call to {ControllerMethod} has been blocked due to FeatureToggles.",
                controllerActionDescriptor.MethodInfo.Name);

            // Setting Result without awaiting next short-circuits the filter pipeline, so the
            // action body never executes and the client receives 404.
            context.Result = new StatusCodeResult(404);
        }

        /// <summary>
        /// Union drops attributes that compare equal, so a toggle declared identically on the
        /// method and the class is evaluated only once.
        /// </summary>
        static FeatureToggleAttribute[] GetFeatureToggleAttributes(ControllerActionDescriptor controllerActionDescriptor)
        {
            // This will include any class/module level feature toggles, and union them with the method level FeatureToggleAttributes defined.
            return controllerActionDescriptor
                .MethodInfo
                .GetCustomAttributes<FeatureToggleAttribute>()
                .Union(controllerActionDescriptor.ControllerTypeInfo.GetCustomAttributes<FeatureToggleAttribute>())
                .ToArray();
        }
    }
}
