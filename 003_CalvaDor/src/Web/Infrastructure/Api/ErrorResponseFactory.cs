/*
 * Thin adapter that exposes the static ErrorResponse bad-request builders behind an instance
 * interface, so ApiActionResponseCreator can take it through its constructor. Each overload
 * forwards its arguments unchanged.
 */
using Nancy;
using Nancy.Validation;
using CalvaDor.Extensibility.HostServices.Web;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class ErrorResponseFactory : IErrorResponseFactory
    {
        public Response BadRequest(ModelValidationResult modelValidationResult)
        {
            return ErrorResponse.BadRequest(modelValidationResult);
        }

        public Response BadRequest(params string[] errors)
        {
            return ErrorResponse.BadRequest(errors);
        }

        public Response BadRequest(HttpStatusCode statusCode, params string[] errors)
        {
            return ErrorResponse.BadRequest(statusCode, errors);
        }
    }
}
