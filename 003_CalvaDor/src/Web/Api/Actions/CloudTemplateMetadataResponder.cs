/*
 * Returns parsed metadata and current values for a cloud template whose format is named by id. The
 * template text comes from a package when both packageId and feedId query values are present, and
 * otherwise from a URL-encoded request body. The first injected parser that accepts the format and
 * text turns it into a type description and a value model. A missing body, no matching parser or a
 * parser exception each become a 400 response rather than an error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nancy;
using Nancy.Helpers;
using Octopus.Core.Resources;
using Octopus.CoreUtilities;
using Octopus.Diagnostics;
using Octopus.Extensibility.Actions.CloudTemplates;
using CalvaDor.Extensibility.Metadata;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Actions
{
    public partial class CloudTemplateMetadataResponder : CustomActionWithIdResponder<CloudTemplateMetadataResponder>
    {
        static readonly OctopusJsonRegistration<CloudTemplateMetadata> ResultRegistration =
            RegisterReturnedResponse<CloudTemplateMetadata>(HttpStatusCode.OK);

        /// <summary>
        /// GetHandler picks from these on every request, so their enumeration order decides which
        /// parser wins when several match.
        /// </summary>
        private readonly IEnumerable<ICanParseCloudTemplate> templateHandlers;
        private readonly ILog log;

        public CloudTemplateMetadataResponder(IEnumerable<ICanParseCloudTemplate> templateHandlers, ILog log)
        {
            this.templateHandlers = templateHandlers;
            this.log = log;
        }
        
        protected override Permission ActionLevelPermission => Permission.None;

        protected override IResponseProvider ExecuteRegistered(string id)
        {
            string template = string.Empty;
            string packageId = Request.Query.packageId.HasValue ? (string)Request.Query.packageId.Value : null;
            string feedId = Request.Query.feedId.HasValue ? (string)Request.Query.feedId.Value : null;

            // Both query values must be non-empty; supplying only one falls through to reading the
            // template from the body.
            if (!string.IsNullOrEmpty(packageId) && !string.IsNullOrEmpty(feedId))
            {
                template = GetTemplateFromPackage(packageId);
            }
            else
            {
                var templateAsString = BindAndValidate<CloudTemplateResource>();
                if (templateAsString.None())
                    return RegisterBadRequest("No request body was supplied")
                        .Response();

                // The body carries the template URL-encoded, so it is decoded before parsing; a
                // literal "+" in the raw text would decode to a space.
                template = HttpUtility.UrlDecode(templateAsString.Value.Template);
            }

            var handler = GetHandler(id, template);

            if (handler == null)
                return RegisterBadRequest("The " + id + " template parser failed for the supplied input. Ensure the template code is well formed.")
                    .Response();

            // ParseTypes and ParseModel both run on the same text, and a throw from either is
            // reported with its message as a 400 instead of propagating.
            try
            {
                Metadata metadata = handler.ParseTypes(template);
                object values = handler.ParseModel(template);

                var value = new CloudTemplateMetadata
                {
                    Metadata = metadata,
                    Values = values
                };
                return ResultRegistration.ReturnOctopusJson(this, value);
            }
            catch (Exception ex)
            {
                return
                    RegisterBadRequest("Template could not be parsed: " + ex.Message).Response();
            }
        }

        private ICanParseCloudTemplate GetHandler(string id, string template)
        {
            // ToList runs CanHandleTemplate once per handler, so the count check, the log message
            // and First all see the same matches.
            var handler = templateHandlers.Where(x => x.CanHandleTemplate(id, template)).ToList();

            if (handler.Count > 1)
            {
                log.Info("Found multiple handlers for " + id + " template format, only using " + handler.First().GetType().Name);
            }

            // Returning null lets the caller answer with a bad request that names the format id.
            if (!handler.Any())
                return null;

            return handler.First();
        }
    }
}
