/*
 * Describes a bad-request response for an API endpoint and builds the matching error body. The
 * constructors fix StatusCode and Description, and each Response overload wraps an ErrorResponse
 * in an IResponseProvider.
 */
using FluentValidation.Results;
using Nancy;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class BadRequestRegistration : BaseResponseRegistration
    {
        public BadRequestRegistration(string description)
            : this(HttpStatusCode.BadRequest, description)
        {
        }

        public BadRequestRegistration(HttpStatusCode statusCode, string description)
        {
            StatusCode = statusCode;
            Description = description;
        }

        public IResponseProvider Response()
        {
            return new WrappedResponse(ErrorResponse.BadRequest(StatusCode, Description));
        }
        
        public IResponseProvider Response(object details)
        {
            // This BadRequest overload takes no status, so StatusCode is copied onto the result
            // afterwards; a registration made with another code, such as 409, still returns that
            // code.
            var error = ErrorResponse.BadRequest(details);
            error.StatusCode = StatusCode;
            return new WrappedResponse(error);
        }

        public IResponseProvider Response(params string[] errors)
        {
            return new WrappedResponse(ErrorResponse.BadRequest(StatusCode, errors));
        }

        public IResponseProvider Response(ValidationResult validationResult)
        {
            return new WrappedResponse(ErrorResponse.BadRequest(validationResult));
        }
    }
}
