/*
 * Base controller that resolves the current principal from the request's user and offers helpers
 * that build JsonNetResult replies with fixed status codes and bodies.
 */
using System.Collections;
using System.Linq;
using System.Web.Mvc;
using Octopus.Portal.Application.Authentication;
using Octopus.Portal.Models;

namespace Octopus.Portal.Application
{
    public abstract class OctopusController : Controller
    {
        IOctopusPrincipal octopusPrincipal;

        public IOctopusPrincipal OctopusPrincipal
        {
            get
            {
                // The principal is kept once found; a user that is not an OctopusPrincipal leaves
                // it null, so the lookup is retried on the next read.
                if (octopusPrincipal == null && HttpContext != null)
                {
                    octopusPrincipal = HttpContext.User as OctopusPrincipal;
                }
                return octopusPrincipal;
            }
            set { octopusPrincipal = value; }
        }

        public JsonNetResult JsonNet(object resource)
        {
            return new JsonNetResult(200, "OK", null, resource);
        }

        public JsonNetResult JsonNet(IEnumerable resources)
        {
            // Null items are dropped by OfType, and the list makes the serializer write a plain
            // array.
            return new JsonNetResult(200, "OK", null, resources.OfType<object>().ToList());
        }

        public JsonNetResult JsonNetSuccess()
        {
            return new JsonNetResult(200, "OK", null, null);
        }

        public JsonNetResult JsonNetSuccess(IResource result)
        {
            return new JsonNetResult(200, "OK", null, result);
        }

        public JsonNetResult JsonNetDeleted()
        {
            return new JsonNetResult(200, "OK", null, new {Deleted = true});
        }

        public JsonNetResult JsonNetCreated(IResource resource)
        {
            // The resource's Self link becomes the redirect location, so the reply points at the
            // new resource.
            return new JsonNetResult(201, "Created", resource.Links.Self, resource);
        }

        public JsonNetResult JsonNetAccepted(IResource resource)
        {
            return new JsonNetResult(202, "Accepted", resource.Links.Self, resource);
        }

        public JsonNetResult JsonNetError(string[] errors)
        {
            return new JsonNetResult(400, "Bad request", null, new {Errors = errors});
        }

        public JsonNetResult JsonNetNotFound(string resourceName = null)
        {
            // The reply has no body; a resource name "Project" gives "Resource not found:
            // Project".
            return new JsonNetResult(404, "Resource not found" + (resourceName == null ? "" : ": " + resourceName), null, null);
        }

        public JsonNetResult JsonNetError()
        {
            // Takes only the first error per key and its message alone, with no fallback to
            // exception text as in JsonErrorsAttribute.
            var errors = ModelState.Select(x => x.Value.Errors.FirstOrDefault()).Where(x => x != null).Select(x => x.ErrorMessage).ToArray();

            return new JsonNetResult(400, "Bad request", null, new {Errors = errors});
        }
    }
}
