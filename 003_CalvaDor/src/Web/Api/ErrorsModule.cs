/*
 * Maps GET routes under /errors. Most of them each produce one specific failure: a thrown
 * not-found or divide-by-zero exception, a built 404, 400 or 401 response, a permission denial, or
 * an HTML body served as text. The last route echoes the current principal's name.
 */
using System;
using System.Threading;
using Nancy;
using Octopus.Client.Model;
using Octopus.Core.Persistence;
using CalvaDor.Web.Infrastructure;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api
{
    public class ErrorsModule : OctopusNancyModule
    {
        public ErrorsModule() : base("/errors")
        {
            // Unlike /404-response below, the status code here comes from however the pipeline
            // turns this exception into a response.
            Get["/404-exception"] = _ => { throw new ResourceNotFoundException(); };

            Get["/404-response"] = _ => new Nancy.NotFoundResponse().WithStatusCode(Nancy.HttpStatusCode.NotFound);

            Get["/400"] = _ => ErrorResponse.BadRequest("First name is required", "Last name is required");

            Get["/divide-by-zero"] = _ => { throw new DivideByZeroException(); };

            Get["/unauthorized"] = _ => ErrorResponse.FromMessage(Nancy.HttpStatusCode.Unauthorized, "Please provide a valid API key");

            Get["/no-permission"] = _ =>
            {
                OctopusPrincipal.NotAllowed(Permission.EnvironmentView, null);
                return null;
            };

            Get["/server-returns-html-instead-of-json-for-some-reason"] =
                _ => Response.AsText("<html>Hello</html>", "text/html");

            Get["/whoami"] = _ => Response.AsText(Thread.CurrentPrincipal.Identity.Name);
        }
    }
}
