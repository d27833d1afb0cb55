/*
 * Command message asking for a defect to be recorded against a release in a space, answered by
 * CreateReleaseDefectResponse. Space, release and description are required, and the public
 * constructor sets all three.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Releases.MessageContracts
{
    [MessageContract]
    public class CreateReleaseDefectCommand : ICommand<CreateReleaseDefectCommand, CreateReleaseDefectResponse>
    {
        protected CreateReleaseDefectCommand()
        {
        }

        public CreateReleaseDefectCommand(SpaceId spaceId, ReleaseId releaseId, string description)
        {
            SpaceId = spaceId;
            ReleaseId = releaseId;
            Description = description;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ReleaseId ReleaseId { get; set; }

        [Required]
        public string Description { get; set; }

        /// <summary>
        /// The constructor leaves this unset, so it stays null unless a caller assigns it.
        /// </summary>
        [Optional]
        public string Status { get; set; }
    }
}
