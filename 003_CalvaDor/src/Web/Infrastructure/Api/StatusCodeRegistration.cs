/*
 * Describes a response that is only a status code, with its description taken from the code
 * itself. It builds responses that force that status onto an empty, caller-built, text or CSV
 * body.
 */
using System.Collections;
using Nancy;
using Nancy.Binding;
using CalvaDor.Web.Controllers;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class StatusCodeRegistration : BaseResponseRegistration
    {
        public StatusCodeRegistration(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            Description = statusCode.GetDescription();
        }

        public IResponseProvider Response()
        {
            // Nancy converts an HttpStatusCode implicitly into an empty Response with that status.
            return new WrappedResponse(StatusCode);
        }

        public IResponseProvider Response(Response response)
        {
            // WithStatusCode overrides whatever status the caller's Response carried, so the
            // registered code always wins.
            return new WrappedResponse(response.WithStatusCode(StatusCode));
        }

        public IResponseProvider ResponseAsText(IResponderContext context, string content)
        {
            return new WrappedResponse(context.Response.AsText(content).WithStatusCode(StatusCode));
        }

        public IResponseProvider ResponseAsText(IResponderContext context, string content, string contentType)
        {
            return new WrappedResponse(context.Response.AsText(content, contentType).WithStatusCode(StatusCode));
        }

        public IResponseProvider ResponseAsCsv(IResponderContext context, IEnumerable records)
        {
            return new WrappedResponse(context.Response.AsCsv(records).WithStatusCode(StatusCode));
        }
    }
}
