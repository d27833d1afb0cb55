/*
 * Registers routes under /errors that each deliberately end in one kind of failure or unusual
 * reply, so callers can see how the API surfaces it. Some routes throw an exception and leave the
 * result to the pipeline's error handling. Others build an error or text response directly. Every
 * route sits behind the module-wide authentication check set up first in the constructor.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Nancy;
using Nancy.Security;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Settings;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Nancy;

namespace CalvaDor.Web.Api.NancyModules
{
    [ExcludeFromCodeCoverage]
    public class ErrorsNancyModule : NancyModule
    {
        public ErrorsNancyModule()
            : base("/errors")
        {
            // Nancy attaches this as a before-request hook for the whole module, so an anonymous
            // caller gets 401 on every route below before any handler runs.
            this.RequiresAuthentication();

            // Throws instead of returning, so the status the client sees depends on how the
            // pipeline maps this exception; /404-response next to it builds its 404 directly for
            // comparison.
            Get["/404-exception"] = _ => { throw new Nevermore.ResourceNotFoundException(); };

            Get["/404-response"] = _ => { return new NotFoundResponse().WithStatusCode(HttpStatusCode.NotFound); };

            Get["/400"] = _ =>
            {
                // Both messages go into one 400 response rather than two.
                return ErrorResponse.BadRequest("First name is required", "Last name is required");
            };

            Get["/divide-by-zero"] = _ => { throw new DivideByZeroException(); };

            Get["/unauthorized"] = _ =>
            {
                return ErrorResponse.Unauthorized(Request,
                    "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled, please contact your Octopus administrator.",
                    new string[] { } );
            };

            Get["/no-permission"] = _ =>
            {
                // If the current user is not this principal type, the pattern match fails and
                // control falls through to the throw below.
                if (Context.CurrentUser is Octopus.Core.Model.Users.IOctopusPrincipalInternal principal)
                {
                    // The principal is narrowed to the system partition before the check; the
                    // handler returns null only if this call comes back without throwing.
                    principal.LimitToSinglePartition(SystemPartition.Instance).NotAllowed(Permission.AdministerSystem, null);
                    return null;
                }

                throw new OctopusSecurityException(
                    $"You do not have permission to perform this action. Please contact your Octopus administrator. Missing permission: {Permission.ForceFullRedeploymentOfKubernetesTarget}",
                    new string[] { }
                );
            };

            // Sends an HTML body with a text/html content type, whatever format the client
            // expected.
            Get["/server-returns-html-instead-of-json-for-some-reason"] = _ => { return Response.AsText("<html>Hello</html>", "text/html"); };

            // Reads the name from the thread's principal, not from Nancy's Context.CurrentUser, so
            // it shows whatever identity is attached to the handling thread.
            Get["/whoami"] = _ => { return Response.AsText(Thread.CurrentPrincipal.Identity.Name); };
        }
    }
}
