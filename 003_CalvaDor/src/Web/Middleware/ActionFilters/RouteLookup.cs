/*
 * For a controller action, returns the template of the first HTTP-method route attribute whose
 * template contains "{gitRef}", ignoring case, or null if none does.
 */
using System;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Abstractions;
using Microsoft.AspNetCore.Mvc.Controllers;
using Microsoft.AspNetCore.Mvc.Routing;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public class RouteLookup : IRouteLookup
    {
        public string? GitRouteForAction(ActionDescriptor actionDescriptor)
        {
            // The cast throws InvalidCastException for descriptors that are not controller
            // actions.
            var actionControllerDescriptor = (ControllerActionDescriptor)actionDescriptor;

            var actionName = actionControllerDescriptor.ActionName;

            // Only the first declared method with the action's name is inspected. DeclaredMethods
            // excludes inherited methods.
            return actionControllerDescriptor.ControllerTypeInfo.DeclaredMethods
                .FirstOrDefault(m => m.Name == actionName)!
                .GetCustomAttributes(false)
                .OfType<HttpMethodAttribute>()
                .Select(a => a.Template)
                .FirstOrDefault(r => r!.Contains("{gitRef}", StringComparison.OrdinalIgnoreCase));
        }
    }
}
