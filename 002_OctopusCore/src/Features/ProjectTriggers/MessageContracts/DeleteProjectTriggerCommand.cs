/*
 * Asks for a project trigger to be deleted by its Id within a space, with
 * DeleteProjectTriggerResponse as the reply. Unlike the create command, it does not implement
 * IProjectTriggerCommand, so the trigger validators do not accept it.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.ProjectTriggers;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class DeleteProjectTriggerCommand : ICommand<DeleteProjectTriggerCommand, DeleteProjectTriggerResponse>, ISpaceScoped
    {
        protected DeleteProjectTriggerCommand()
        {
        }

        public DeleteProjectTriggerCommand(ProjectTriggerId id, SpaceId spaceId)
        {
            Id = id;
            SpaceId = spaceId;
        }

        [Required]
        public ProjectTriggerId Id { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        /// <summary>
        /// ProjectId is optional and nullable, and the constructor leaves it unset.
        /// </summary>
        [Optional]
        public ProjectId? ProjectId { get; set; }
    }
}
