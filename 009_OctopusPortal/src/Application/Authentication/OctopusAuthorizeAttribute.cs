/*
 * Gates MVC actions on the signed-in user being an OctopusPrincipal and, optionally, an Octopus
 * administrator. Requests with a JSON content type get a 401 JsonNetResult, and other requests get
 * a login redirect or the NotPermissioned view. After the action runs, an OctopusSecurityException
 * it threw becomes the NotPermissioned view instead of an error.
 */
using System;
using System.Web.Mvc;

namespace Octopus.Portal.Application.Authentication
{
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Class, Inherited = true, AllowMultiple = true)]
    public class OctopusAuthorizeAttribute : FilterAttribute, IAuthorizationFilter, IActionFilter
    {
        public void OnAuthorization(AuthorizationContext filterContext)
        {
            // A principal of any other type is treated the same as no user.
            var user = filterContext.HttpContext.User as OctopusPrincipal;
            if (user == null)
            {
                // Only the media type before the first ';' is compared, so "application/json;
                // charset=utf-8" still counts as JSON.
                if ((filterContext.HttpContext.Request.ContentType ?? "").Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    filterContext.Result = new JsonNetResult((int)System.Net.HttpStatusCode.Unauthorized, "Please include an API key", null, null);
                }
                else
                {
                    // The login link always carries an empty returnUrl, so Login sends the user to
                    // the site root after signing in.
                    filterContext.Result = new RedirectResult(new UrlHelper(filterContext.RequestContext).Action("Login", "Accounts", new {returnUrl = ""}));
                }
            }

            // This check runs only for a signed-in principal, so it never overrides the
            // unauthenticated result set above.
            if (user != null && RestrictToAdministratorsOnly && !user.IsOctopusAdministrator())
            {
                if ((filterContext.HttpContext.Request.ContentType ?? "").Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase))
                {
                    filterContext.Result = new JsonNetResult((int)System.Net.HttpStatusCode.Unauthorized, "Only administrators can perform this action", null, null);
                }
                else
                {
                    filterContext.Result = new ViewResult {ViewName = "NotPermissioned"};
                }
            }
        }

        public void OnActionExecuting(ActionExecutingContext filterContext)
        {
        }

        // Handle situations where we couldn't authorize the user inline, often because we require access
        // to the database when the code of the action is executed
        public void OnActionExecuted(ActionExecutedContext filterContext)
        {
            if (filterContext.Exception is OctopusSecurityException)
            {
                filterContext.Result = new ViewResult {ViewName = "NotPermissioned"};
                // Marking the exception handled stops it from propagating past the NotPermissioned
                // view.
                filterContext.ExceptionHandled = true;
            }
        }

        /// <summary>
        /// Defaults to false, so a plain [OctopusAuthorize] only requires a signed-in principal.
        /// </summary>
        public bool RestrictToAdministratorsOnly { get; set; }
    }
}
