/*
 * Command to refresh an installed action template from its community template. It identifies the
 * template by its typed id and optionally names the space that holds it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CommunityActionTemplateId = Octopus.Core.Model.Projects.CommunityActionTemplateId;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class UpdateCommunityActionTemplateInstallationCommand : ICommand<UpdateCommunityActionTemplateInstallationCommand, UpdateCommunityActionTemplateInstallationResponse>
    {
        protected UpdateCommunityActionTemplateInstallationCommand() { }
        public UpdateCommunityActionTemplateInstallationCommand(CommunityActionTemplateId id)
        {
            Id = id;
        }

        [Required]
        public CommunityActionTemplateId Id { get; set; }
        /// <summary>
        /// When null, the shown handler searches the default space instead of a specific one.
        /// </summary>
        [Optional]
        public SpaceId ActionTemplateSpaceId { get; set; }
    }
}
