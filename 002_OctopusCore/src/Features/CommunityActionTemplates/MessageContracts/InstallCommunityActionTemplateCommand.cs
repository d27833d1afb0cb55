/*
 * Command to install a community action template as an action template. It takes the required
 * typed community template id and an optional target space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CommunityActionTemplateId = Octopus.Core.Model.Projects.CommunityActionTemplateId;

namespace Octopus.Core.Features.CommunityActionTemplates.MessageContracts
{
    [MessageContract]
    public class InstallCommunityActionTemplateCommand : ICommand<InstallCommunityActionTemplateCommand, InstallCommunityActionTemplateResponse>
    {
        protected InstallCommunityActionTemplateCommand() { }
        public InstallCommunityActionTemplateCommand(CommunityActionTemplateId id)
        {
            Id = id;
        }

        [Required]
        public CommunityActionTemplateId Id { get; set; }
        /// <summary>
        /// Optional target space. Nothing in this contract fills it in when it is absent.
        /// </summary>
        [Optional]
        public SpaceId ActionTemplateSpaceId { get; set; }
    }
}
