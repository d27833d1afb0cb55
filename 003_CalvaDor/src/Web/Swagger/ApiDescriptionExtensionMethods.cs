/*
 * Chooses the Swagger tags for an API action. Tags set through SwaggerOperation come first, then
 * the last segment of the controller's namespace, then a shared default.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.AspNetCore.Mvc.ApiExplorer;
using Microsoft.AspNetCore.Mvc.Controllers;
using Swashbuckle.AspNetCore.Annotations;

namespace CalvaDor.Web.Swagger
{
    public static class ApiDescriptionExtensionMethods
    {
        private static readonly IList<string> DefaultTags = new List<string> { string.Empty };  // placing everything into the default (unnamed) tag is what we want because there is an unavoidable issue with nswag and overridden methods
        
        public static IList<string> GetControllerActionTags(this ApiDescription apiDescription)
        {
            if (apiDescription.ActionDescriptor is ControllerActionDescriptor controllerActionDescriptor)
            {
                var swaggerOperationAttribute = controllerActionDescriptor.MethodInfo.GetCustomAttribute<SwaggerOperationAttribute>();
                // An empty Tags array counts as unset and falls through to the namespace rule.
                if (swaggerOperationAttribute?.Tags is { } tags && tags.Any())
                {
                    return tags;
                }

                var @namespace = controllerActionDescriptor.ControllerTypeInfo.Namespace;

                if (!string.IsNullOrWhiteSpace(@namespace))
                {
                    // For a namespace such as A.B.Projects, this yields the single tag Projects.
                    var tag = @namespace!.Split('.').Last();
                    return new List<string> { tag };
                }
            }
            
            // Reached for non-controller actions and for controllers without a namespace. Every
            // such caller gets the same list instance, which holds one empty string.
            return DefaultTags;
        }
    }
}
