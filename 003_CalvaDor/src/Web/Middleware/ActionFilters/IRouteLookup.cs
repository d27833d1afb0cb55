/*
 * Returns the Git route for an MVC action descriptor, or null.
 */
using Microsoft.AspNetCore.Mvc.Abstractions;

namespace CalvaDor.Web.Middleware.ActionFilters
{
    public interface IRouteLookup
    {
        string? GitRouteForAction(ActionDescriptor contextActionDescriptor);
    }
}
