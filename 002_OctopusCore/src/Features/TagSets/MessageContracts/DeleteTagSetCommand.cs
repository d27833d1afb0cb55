/*
 * Asks for one tag set to be deleted, identified by both its space and its id, and expects a
 * DeleteTagSetResponse; the public constructor sets both required values together.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.TagSets.MessageContracts
{
    [MessageContract]
    public class DeleteTagSetCommand : ICommand<DeleteTagSetCommand, DeleteTagSetResponse>, ISpaceScoped
    {
        protected DeleteTagSetCommand()
        {
        }

        public DeleteTagSetCommand(SpaceId spaceId, TagSetId id)
        {
            this.SpaceId = spaceId;
            this.Id = id;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public TagSetId Id { get; set; }
    }
}
