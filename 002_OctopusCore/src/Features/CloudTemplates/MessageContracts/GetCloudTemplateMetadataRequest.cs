/*
 * Message asking for the metadata of a template: the template text plus the id that selects the
 * parsing handler. It also has optional package and feed fields.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CloudTemplates.MessageContracts
{
    [MessageContract]
    public class GetCloudTemplateMetadataRequest : IRequest<GetCloudTemplateMetadataRequest, GetCloudTemplateMetadataResponse>
    {
        protected GetCloudTemplateMetadataRequest() { }
        public GetCloudTemplateMetadataRequest(string template, CloudTemplateId id)
        {
            this.Template = template;
            this.Id = id;
        }

        /// <summary>
        /// The handler URL-decodes this value before use, so it is expected in encoded form.
        /// </summary>
        [Required]
        public string Template { get; set; }

        [Required]
        public CloudTemplateId Id { get; set; }

        /// <summary>
        /// The shown handler rejects a request only when PackageId and FeedId are both set.
        /// </summary>
        [Optional]
        public string? PackageId { get; set; }

        [Optional]
        public string? FeedId { get; set; }
    }
}
