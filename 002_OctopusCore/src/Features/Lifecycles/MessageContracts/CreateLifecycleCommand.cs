/*
 * Message contract for creating a lifecycle in a space, paired with CreateLifecycleResponse as its
 * result. Name and SpaceId are required; the description, phases, retention policies and slug are
 * optional.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Lifecycles.MessageContracts
{
    [MessageContract]
    public class CreateLifecycleCommand : ICommand<CreateLifecycleCommand, CreateLifecycleResponse>, ISpaceScoped
    {
        public CreateLifecycleCommand(string name, SpaceId spaceId)
        {
            Name = name;
            SpaceId = spaceId;
        }

        protected CreateLifecycleCommand()
        {
        }

        [Required] public string Name { get; set; }
        [Required] public SpaceId SpaceId { get; set; }

        [Optional]
        public string Description { get; set; }

        /// <summary>
        /// Defaults to an empty list, so a command built by either constructor has no phases rather
        /// than null.
        /// </summary>
        [Optional]
        public IList<PhaseResource> Phases { get; set; } = new List<PhaseResource>();

        [Optional]
        public RetentionPeriod ReleaseRetentionPolicy { get; set; }

        [Optional]
        public RetentionPeriod TentacleRetentionPolicy { get; set; }

        [Optional]
        [Slug]
        public string Slug { get; set; }
    }
}
