/*
 * Answers a request to describe a cloud template. It URL-decodes the template, asks the handler
 * factory for a handler matching the request id, and returns both the parsed type metadata and the
 * parsed values. Failures are reported as domain exceptions.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.CloudTemplates.MessageContracts;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.CloudTemplates;

namespace Octopus.Core.Features.CloudTemplates
{
    public class GetCloudTemplateMetadataRequestHandler : IHandleRequest<GetCloudTemplateMetadataRequest, GetCloudTemplateMetadataResponse>
    {
        private readonly ICloudTemplateHandlerFactory cloudTemplateHandlerFactory;

        public GetCloudTemplateMetadataRequestHandler(ICloudTemplateHandlerFactory cloudTemplateHandlerFactory)
        {
            this.cloudTemplateHandlerFactory = cloudTemplateHandlerFactory;
        }

        public async Task<GetCloudTemplateMetadataResponse> Handle(GetCloudTemplateMetadataRequest request, CancellationToken cancellationToken)
        {
            // Nothing below is awaited, and this no-op await keeps the method in async form for
            // the async interface.
            await Task.CompletedTask;

            // The request is rejected only when both PackageId and FeedId are set. If just one is
            // set, it is ignored and processing continues with the inline template.
            if (!string.IsNullOrEmpty(request.PackageId) && !string.IsNullOrEmpty(request.FeedId))
                throw new ArgumentException("The PackageId and FeedId parameters are not supported.");

            // The template arrives URL-encoded, so "%7B%7D" becomes "{}" and '+' becomes a space.
            // Both the handler lookup and the parsing use this decoded text.
            var unencodedTemplate = HttpUtility.UrlDecode(request.Template);
            var cloudTemplateHandler = cloudTemplateHandlerFactory.GetHandler(request.Id.Value, unencodedTemplate);

            // A null here means no registered handler accepted this provider id and text. This
            // exception is raised outside the try block, so it keeps its own message rather than
            // the "could not be parsed" wrapping.
            if (cloudTemplateHandler is null)
            {
                throw new DomainException(
                    $"The {request.Id} template parser failed for the supplied input. Ensure the template code is well formed.");
            }

            try
            {
                // Types are parsed first, then values, both from the same decoded text. Any
                // exception from either call is rethrown as a DomainException that carries only
                // the original message.
                var metadata = cloudTemplateHandler.ParseTypes(unencodedTemplate);
                var model = cloudTemplateHandler.ParseModel(unencodedTemplate);

                return new GetCloudTemplateMetadataResponse(
                    new CloudTemplateMetadata
                    {
                        Metadata = metadata,
                        Values = model
                    });
            }
            catch (Exception ex)
            {
                throw new DomainException("Template could not be parsed: " + ex.Message);
            }
        }
    }
}
