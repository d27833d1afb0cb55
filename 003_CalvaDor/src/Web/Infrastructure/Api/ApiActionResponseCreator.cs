/*
 * Turns API handler outcomes into Nancy responses. The bad-request variants pass straight through
 * to the injected error response factory. Plain status codes become empty responses, and models go
 * out through the formatter's JSON extension. Unauthorized replies carry a fixed login or API-key
 * message plus any errors the caller supplies.
 */
using Nancy;
using Nancy.Validation;
using CalvaDor.Extensibility.Extensions.Infrastructure.Web.Api;
using CalvaDor.Extensibility.HostServices.Web;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ApiActionResponseCreator : IApiActionResponseCreator
    {
        readonly IErrorResponseFactory errorResponseFactory;
        public ApiActionResponseCreator(IErrorResponseFactory errorResponseFactory)
        {
            this.errorResponseFactory = errorResponseFactory;
        }
        
        public Response BadRequest(ModelValidationResult modelValidationResult)
        {
            return errorResponseFactory.BadRequest(modelValidationResult);
        }

        public Response BadRequest(params string[] errors)
        {
            return errorResponseFactory.BadRequest(errors);
        }

        public Response BadRequest(HttpStatusCode statusCode, params string[] errors)
        {
            return errorResponseFactory.BadRequest(statusCode, errors);
        }

        public Response AsStatusCode(HttpStatusCode statusCode)
        {
            return new Response {StatusCode = statusCode};
        }
        
        /// <summary>
        /// Wraps the synchronous result in an already-completed task, so async handlers can return
        /// a bare status code without awaiting anything.
        /// </summary>
        public System.Threading.Tasks.Task<Response> AsStatusCodeAsync(HttpStatusCode statusCode)
        {
            return System.Threading.Tasks.Task.FromResult(AsStatusCode(statusCode));
        }

        public Response AsOctopusJson<TModel>(IResponseFormatter formatter, TModel model, HttpStatusCode statusCode = HttpStatusCode.OK)
        {
            return formatter.AsOctopusJson(model, statusCode);
        }
        
        /// <summary>
        /// Unlike the bad-request methods, this builds its response through the static
        /// ErrorResponse helper rather than the injected factory.
        /// </summary>
        public Response Unauthorized(Request request, params string[] errors)
        {
            return ErrorResponse.Unauthorized(request, "You must be logged in to request this resource or provide a valid API key. Your account may have been disabled, please contact your Octopus administrator.", errors);
        }
    }
}
