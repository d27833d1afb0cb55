/*
 * Carries an uploaded file for a project import into a space. Handling it yields an
 * UploadImportFileResponse that names the file.
 */
#nullable enable
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class UploadImportFileCommand : ICommand<UploadImportFileCommand, UploadImportFileResponse>,
                                           ISpaceScoped
    {
        /// <summary>
        /// Constructor for deserialization. SpaceId and File stay null until set.
        /// </summary>
        protected UploadImportFileCommand() { }

        public UploadImportFileCommand(SpaceId spaceId, FileUploadRequest file)
        {
            SpaceId = spaceId;
            File = file;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public FileUploadRequest File { get; set; } = null!;
    }
}
