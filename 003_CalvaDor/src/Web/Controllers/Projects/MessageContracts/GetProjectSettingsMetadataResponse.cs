/*
 * Holds the reply for settings metadata: a required list of entries, each pairing an extension id
 * string with a Metadata value. The public constructors set every property, while the protected
 * one leaves the list null until it is assigned.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.Extensibility.Metadata;
using CalvaDor.MessageContracts;

namespace CalvaDor.Web.Controllers.Projects.MessageContracts
{
    [MessageContract]
    public class GetProjectSettingsMetadataResponse
    {
        public GetProjectSettingsMetadataResponse(List<ProjectSettingsMetadata> projectSettingsMetadata)
        {
            ProjectSettingsMetadata = projectSettingsMetadata;
        }
        
        protected GetProjectSettingsMetadataResponse() { }
        
        [Required]
        public List<ProjectSettingsMetadata> ProjectSettingsMetadata { get; set; } = default!;
    }

    public class ProjectSettingsMetadata
    {
        public ProjectSettingsMetadata(string extensionId, Metadata metadata)
        {
            ExtensionId = extensionId;
            Metadata = metadata;
        }
        
        public string ExtensionId { get; set; } = default!;
        public Metadata Metadata { get; set; } = default!;
    }
}
