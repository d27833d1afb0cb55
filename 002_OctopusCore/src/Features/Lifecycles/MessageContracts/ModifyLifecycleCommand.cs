/*
 * Command message for changing an existing lifecycle in a space, answered by
 * ModifyLifecycleResponse. It carries the id, name and space as required values, and the slug,
 * description, phases and two retention periods as optional ones.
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
    public class ModifyLifecycleCommand : ICommand<ModifyLifecycleCommand, ModifyLifecycleResponse>, ISpaceScoped
    {
        public ModifyLifecycleCommand(LifecycleId id, string name, SpaceId spaceId)
        {
            Id = id;
            Name = name;
            SpaceId = spaceId;
        }

        protected ModifyLifecycleCommand() { }

        [Required]
        public LifecycleId Id { get; set; }

        [Required]
        public string Name { get; set; }

        [Optional]
        public string? Slug { get; set; }

        [Optional]
        public string? Description { get; set; }

        /// <summary>
        /// Phases defaults to an empty list, so leaving it out yields no phases rather than null.
        /// </summary>
        [Optional]
        public IList<PhaseResource> Phases { get; set; } = new List<PhaseResource>();
        
        /// <summary>
        /// Retention periods stay null when left out. When set, ToReleaseRetentionPolicy and
        /// ToTentacleRetentionPolicy can turn them into domain policies.
        /// </summary>
        [Optional]
        public RetentionPeriod? ReleaseRetentionPolicy { get; set; }

        [Optional]
        public RetentionPeriod? TentacleRetentionPolicy { get; set; }
        
        [Required]
        public SpaceId SpaceId { get; set; }
    }
}
