/*
 * Describes a JSON response for resources of type TResource. The description is the type's schema
 * friendly id followed by " resource returned", and ReturnOctopusJson serialises the resource with
 * the registered status code.
 */
using Nancy;
using CalvaDor.Web.Controllers;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class OctopusJsonRegistration<TResource> : BaseResponseRegistration
    {
        public OctopusJsonRegistration(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            Description = SchemaRegistry.FriendlyId(typeof(TResource)) + " resource returned";
            Type = typeof(TResource);
        }

        public IResponseProvider ReturnOctopusJson(IResponderContext context, TResource resource)
        {
            return new WrappedResponse(context.Response.AsOctopusJson(resource, StatusCode));
        }
    }
}
