/*
 * Message contract for creating a project group in a space: SpaceId and a valid Name are required,
 * while Description and Slug are optional.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Validation;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectGroups.MessageContracts
{
    [MessageContract]
    public class CreateProjectGroupCommand : ICommand<CreateProjectGroupCommand, CreateProjectGroupResponse>, ISpaceScoped
    {
        /// <summary>
        /// The protected parameterless constructor leaves every property unset; outside code uses
        /// the public constructor, which sets only SpaceId and Name.
        /// </summary>
        protected CreateProjectGroupCommand()
        {
        }

        public CreateProjectGroupCommand(
            SpaceId spaceId,
            string name)
        {
            SpaceId = spaceId;
            Name = name;
        }

        [Required] public SpaceId SpaceId { get; set; }

        [Required]
        [MustBeAValidName]
        public string Name { get; set; }

        [Optional] public string Description { get; set; }

        [Optional] public string Slug { get; set; }
    }
}
