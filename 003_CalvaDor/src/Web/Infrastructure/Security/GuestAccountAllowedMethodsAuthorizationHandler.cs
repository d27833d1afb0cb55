/*
 * Lets guest users through this requirement only for allowed HTTP methods or for actions marked
 * with AllowGuestAttribute, while every other principal passes it.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Controllers;
using Octopus.Core.Security;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class GuestAccountAllowedMethodsAuthorizationHandler : AuthorizationHandler<GuestAccountAllowedMethodsRequirement>
    {
        protected override async Task HandleRequirementAsync(AuthorizationHandlerContext context, GuestAccountAllowedMethodsRequirement requirement)
        {
            await Task.CompletedTask;

            var currentUser = context.User as OctopusPrincipal;
            // context.Resource must be the HttpContext; any other resource throws instead of
            // denying.
            var httpContext = context.Resource as HttpContext ?? throw new Exception("HttpContext is null but is required");
            var method = httpContext.Request.Method;

            // Succeeds when the user is not an OctopusPrincipal, is not a guest, uses a listed
            // method, or hits an action tagged AllowGuestAttribute; otherwise Succeed is never
            // called and the requirement stays unmet.
            if (currentUser == null ||
                !currentUser.IsGuestUser() ||
                requirement.IsMethodAllowed(method) ||
                ControllerMethodAllowsGuest(httpContext))
            {
                context.Succeed(requirement);
            }
        }

        private bool ControllerMethodAllowsGuest(HttpContext context)
        {
            return context
                .GetEndpoint()?.Metadata.GetMetadata<ControllerActionDescriptor>()?.EndpointMetadata.OfType<AllowGuestAttribute>().Any() == true;
        }
    }
}
