/*
 * Carries the input for creating a project trigger: a name, the owning project and space, a filter
 * and an action. It is a command answered with CreateProjectTriggerResponse, and it implements
 * IProjectTriggerCommand, which is the shape that the trigger validators read ProjectId, Name and
 * Action from.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class CreateProjectTriggerCommand : ICommand<CreateProjectTriggerCommand, CreateProjectTriggerResponse>, IProjectTriggerCommand, ISpaceScoped
    {
        protected CreateProjectTriggerCommand()
        {
        }

        public CreateProjectTriggerCommand(string name, ProjectId projectId, SpaceId spaceId, TriggerFilterResource filter, TriggerActionResource action)
        {
            Name = name;
            ProjectId = projectId;
            SpaceId = spaceId;
            Filter = filter;
            Action = action;
        }

        [Required]
        public string Name { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public TriggerFilterResource Filter { get; set; }

        [Required]
        public TriggerActionResource Action { get; set; }

        /// <summary>
        /// The constructor does not set IsDisabled or Description, so IsDisabled stays false and
        /// Description stays null unless a caller assigns them.
        /// </summary>
        [Optional]
        public bool IsDisabled { get; set; }

        [Optional]
        public string Description { get; set; }
    }
}
