/*
 * Turns exceptions and errors on SCIM routes into SCIM error bodies served as
 * application/scim+json. OnExceptionAsync maps an MVC exception through ResponseForException to a
 * status code, message and optional SCIM error type. ResultForInvalidModelState does the same for
 * model validation errors. The WriteScimErrorResponse overloads write a response directly for
 * callers outside MVC, which can use ShouldReturnScimErrorResponse to detect SCIM paths.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.AspNetCore.Mvc.Formatters;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Primitives;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Octopus.Core.Features.Scim._2._0.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Persistence.Database;
using Octopus.Core.Features.Scim._2._0;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Web.Api;

namespace CalvaDor.Web.Infrastructure.Scim
{
    public class ScimExceptionFilter : IAsyncExceptionFilter
    {
        public async Task OnExceptionAsync(ExceptionContext context)
        {
            // The work is synchronous; the awaited completed task only fills the async signature.
            await Task.CompletedTask;
            var errorResponse = ResponseForException(context.Exception);

            context.Result = ResultFor(errorResponse);
        }

        public static ObjectResult ResultForInvalidModelState(Error errors)
        {
            return ResultFor(ResponseForInvalidModelState(errors));
        }

        static ObjectResult ResultFor(ScimErrorResponse errorResponse)
        {
            return new ObjectResult(errorResponse)
            {
                StatusCode = (int)errorResponse.StatusCode,
                ContentTypes = new MediaTypeCollection { "application/scim+json" }
            };
        }

        /// <summary>
        /// Unlisted exceptions become 500 with their own message and no SCIM type; the first
        /// matching case wins, and a missing entity replaces its message with a fixed 404 text.
        /// </summary>
        static ScimErrorResponse ResponseForException(Exception exception)
        {
            var message = exception.Message;
            ScimErrorType? scimErrorType = null;
            var statusCode = System.Net.HttpStatusCode.InternalServerError;
            switch (exception)
            {
                case EntityNotFoundException:
                    message = "Resource is not found or it doesn't exist in the current space context. Please contact your administrator for more information.";
                    statusCode = System.Net.HttpStatusCode.NotFound;
                    break;
                case UniqueConstraintViolationException:
                    statusCode = System.Net.HttpStatusCode.Conflict;
                    scimErrorType = ScimErrorType.Uniqueness;
                    break;
                case DomainValidationException validationException:
                    message = validationException.Result.ToString();
                    statusCode = System.Net.HttpStatusCode.BadRequest;
                    scimErrorType = ScimErrorType.InvalidValue;
                    break;
                case ScimException scimException:
                    message = scimException.Message;
                    scimErrorType = scimException.ScimType;
                    statusCode = scimException.StatusCode;
                    break;
            }
            return new ScimErrorResponse(message, statusCode, scimErrorType);
        }

        static ScimErrorResponse ResponseForInvalidModelState(Error errors)
        {
            //We manipulate this message as the website would duplicate by adding an extra . at the end
            var message = errors.ErrorMessage + ".";
            if (errors.Errors != null)
            {
                foreach (var errorList in errors.Errors)
                {
                    message += " " + errorList + ".";
                }
            }

            message = message.Replace("..", ".");

            return new ScimErrorResponse(message, System.Net.HttpStatusCode.BadRequest, ScimErrorType.InvalidValue);
        }

        public static bool ShouldReturnScimErrorResponse(HttpContext context)
        {
            // StartsWithSegments matches whole segments, ignoring case: "/API/Scim/Users" matches,
            // "/api/scimx" does not.
            if (context.Request.Path.StartsWithSegments("/api/scim", StringComparison.OrdinalIgnoreCase)) return true;

            return false;
        }

        public static async Task WriteScimErrorResponse(ErrorFeature error, HttpResponse response, CancellationToken cancellationToken)
        {
            // ErrorFeature carries no SCIM type, so the SCIM type stays null; its int status code
            // is cast to HttpStatusCode.
            await WriteScimErrorResponse(new ScimErrorResponse(error.Error.ErrorMessage, (System.Net.HttpStatusCode)error.StatusCode, null), response, cancellationToken, error.Headers);
        }

        public static async Task WriteScimErrorResponse(ScimErrorResponse error, HttpResponse response, CancellationToken cancellationToken, IHeaderDictionary customHeaders)
        {
            // Status, content type and headers are set before the body is written; custom headers
            // replace any existing values of the same name.
            response.StatusCode = (int)error.StatusCode;
            response.ContentType = "application/scim+json";
            foreach (var (key, value) in customHeaders)
            {
                response.Headers[key] = value;
            }

            // CloseOutput false keeps the response body stream open when the writer is disposed.
            await using var writer = new JsonTextWriter(new HttpResponseStreamWriter(response.Body, Encoding.UTF8))
            {
                CloseOutput = false,
                AutoCompleteOnClose = false,
                Formatting = Formatting.Indented
            };

            var serializer = JsonSerializer.Create();
            serializer.Serialize(writer, error);
            // Flushes the JSON through to the response body before the writer is disposed.
            await writer.FlushAsync(cancellationToken);
        }
    }
}
