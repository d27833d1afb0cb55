/*
 * Turns an exception into a JSON error response, serialised with the default serializer settings.
 * It unpacks the exception from its containers and starts from a 500 that carries the
 * pretty-printed message and help link. Administrators also get the full exception text. A
 * knowledge-base match overrides the message and help fields and keeps the 500. Otherwise,
 * specific exception types map to 404, 400 or 403 and drop the full exception text.
 */
using System;
using Nancy;
using Nancy.Responses;
using Nancy.Serialization.JsonNet;
using Newtonsoft.Json;
using Octopus.Core.Configuration;
using Octopus.Core.Features;
using Octopus.Core.IO;
using Octopus.Core.Model.Certificates;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Serialization;
using CalvaDor.Web.Infrastructure.Api;
using CalvaDor.Web.Infrastructure.Security;
using Octopus.Shared.Diagnostics.KnowledgeBase;
using Octopus.Shared.Util;

namespace CalvaDor.Web.Infrastructure
{
    public class OctopusErrorResponse : JsonResponse
    {
        public OctopusErrorResponse(ErrorResponse.Error model) : base(model, new JsonNetSerializer(JsonSerializer.Create(JsonSerialization.GetDefaultSerializerSettings())))
        {
        }

        public static OctopusErrorResponse FromException(Exception ex)
        {
            var unpackedException = ex.UnpackFromContainers();

            var statusCode = HttpStatusCode.InternalServerError;
            var error = new ErrorResponse.Error
            {
                ErrorMessage = unpackedException.PrettyPrint(),
                HelpLink = unpackedException.HelpLink,
            };

            // Full exception detail is added only when a principal is established and that
            // principal is an administrator.
            if (OctopusPrincipal.IsEstablished && OctopusPrincipal.Current.IsOctopusAdministrator())
            {
                error.FullException = unpackedException.PrettyPrint(true);
            }

            // The knowledge base is asked about the original exception, not the unpacked one. On a
            // match the type checks below are skipped, so the status stays 500 even for a
            // recognised not-found error.
            if (ExceptionKnowledgeBase.TryInterpret(ex, out var knowledgeBaseEntry))
            {
                error.ErrorMessage = knowledgeBaseEntry.Summary;
                error.HelpText = knowledgeBaseEntry.HelpText;
                error.HelpLink = knowledgeBaseEntry.HelpLink;
            }
            else
            {
                // The three type checks are separate ifs; an exception that matches none of them
                // keeps status 500 and any administrator detail.
                if (unpackedException is Nevermore.ResourceNotFoundException)
                {
                    statusCode = HttpStatusCode.NotFound;
                    error.FullException = null;
                }

                if (unpackedException is Nevermore.UniqueConstraintViolationException)
                {
                    statusCode = HttpStatusCode.BadRequest;
                    error.ErrorMessage = "There was a problem with your request.";
                    // The constraint message moves into the Errors list, and the summary becomes
                    // generic.
                    error.Errors = new[] {unpackedException.Message};
                    error.FullException = null;
                }

                if (unpackedException is OctopusSecurityException securityException)
                {
                    statusCode = HttpStatusCode.Forbidden;
                    error.FullException = null;

                    // The security exception's help text is shown only when a principal is
                    // established.
                    if (OctopusPrincipal.IsEstablished)
                    {
                        error.HelpText = securityException.HelpText;
                    }
                }
            }

            return new OctopusErrorResponse(error)
            {
                StatusCode = statusCode
            };
        }
    }
}
