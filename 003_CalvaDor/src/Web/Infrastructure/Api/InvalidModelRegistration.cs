/*
 * Describes a 400 response for a model that failed Nancy validation; Response turns the
 * ModelValidationResult into a bad-request error body, and Description is not used when building
 * it.
 */
using Nancy;
using Nancy.Validation;
using CalvaDor.Web.Controllers;

namespace CalvaDor.Web.Infrastructure.Api
{
    public class InvalidModelRegistration : BaseResponseRegistration
    {
        public InvalidModelRegistration(string description)
        {
            StatusCode = HttpStatusCode.BadRequest;
            Description = description;
        }

        public IResponseProvider Response(ModelValidationResult modelValidationResult)
        {
            return new WrappedResponse(ErrorResponse.BadRequest(modelValidationResult));
        }
    }
}
