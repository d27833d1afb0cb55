/*
 * Returns the ProjectImportFile produced by an import file upload.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class UploadImportFileResponse
    {
        /// <summary>
        /// Constructor for deserialization. ProjectImportFile stays null until set.
        /// </summary>
        protected UploadImportFileResponse() { }

        public UploadImportFileResponse(ProjectImportFile projectImportFile)
        {
            ProjectImportFile = projectImportFile;
        }

        [Required]
        public ProjectImportFile ProjectImportFile { get; set; } = null!;
    }
}
