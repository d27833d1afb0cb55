/*
 * Replaces ASP.NET Core's automatic invalid-model-state response with an Error that carries every
 * message plus per-field details. It is sent as a SCIM error when the request calls for one and as
 * 400 Bad Request otherwise.
 */
using System.Linq;
using FluentValidation.Results;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.Extensions.DependencyInjection;
using CalvaDor.Extensibility.Web.Api;
using CalvaDor.Web.Infrastructure.Scim;

namespace CalvaDor.Web.Infrastructure.Api
{
    public static class OctopusErrorExtensionMethods
    {
        public static IMvcBuilder AddOctopusErrorResponses(this IMvcBuilder builder)
        {
            return builder.ConfigureApiBehaviorOptions(options =>
            {
                options.InvalidModelStateResponseFactory = context =>
                {
                    var error = ErrorForInvalidModelState(context.ModelState);

                    if (ScimExceptionFilter.ShouldReturnScimErrorResponse(context.HttpContext))
                    {
                        return ScimExceptionFilter.ResultForInvalidModelState(error);
                    }

                    return new BadRequestObjectResult(error);
                };
            });
        }

        public static Error ErrorForInvalidModelState(ModelStateDictionary modelState)
        {
            // Errors lists the messages from every entry, in dictionary order, whatever that
            // entry's validation state.
            var errorModel = modelState.Values
                .SelectMany(value => value.Errors.Select(error => error.ErrorMessage)).ToArray();

            // Details keeps only Invalid entries and joins each key's messages with spaces, so key
            // Name with Required and Too short gives "Required Too short".
            var errors = modelState.Where(entry => entry.Value?.ValidationState == ModelValidationState.Invalid)
                .ToDictionary(entry => entry.Key,
                    entry => string.Join(" ", entry.Value.Errors.Select(error => error.ErrorMessage)));

            return new Error("There was a problem with your request.")
            {
                Errors = errorModel,
                Details = errors
            };
        }
    }
}
