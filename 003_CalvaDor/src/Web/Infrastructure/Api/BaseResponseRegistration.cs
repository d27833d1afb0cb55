/*
 * Base for response registrations: it holds the status code, description, resource type and
 * content types that describe an endpoint's response, plus a nested wrapper that turns a Nancy
 * Response into an IResponseProvider.
 */
using Nancy;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class BaseResponseRegistration
    {
        public HttpStatusCode StatusCode { get; protected set; }
        public string Description { get; protected set; }
        public System.Type Type { get; protected set; }
        public string[] ContentTypes { get; protected set; }

        protected class WrappedResponse : IResponseProvider
        {
            public WrappedResponse(Response response)
            {
                Response = response;
            }
            public Response Response { get; }
        }
    }
}
