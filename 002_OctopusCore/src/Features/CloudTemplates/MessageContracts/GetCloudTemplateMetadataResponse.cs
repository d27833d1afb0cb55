/*
 * Carries the result of parsing a template. The response wraps a holder with the type metadata and
 * the extracted values.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Metadata;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CloudTemplates.MessageContracts
{
    public class CloudTemplateMetadata
    {
        public Metadata? Metadata { get; set; }
        /// <summary>
        /// Values holds whatever the chosen handler's model parser returns, so its shape depends on
        /// the handler. Metadata holds the output of the type parser.
        /// </summary>
        public object? Values { get; set; }
    }
    
        
    [MessageContract]
    public class GetCloudTemplateMetadataResponse
    {
        protected GetCloudTemplateMetadataResponse() { }

        public GetCloudTemplateMetadataResponse(CloudTemplateMetadata metadata)
        {
            this.Metadata = metadata;
        }

        [Required]
        public CloudTemplateMetadata Metadata { get; set; }
    }
}
