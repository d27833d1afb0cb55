/*
 * Command contract naming an action template, its space and a version, answered with
 * UpdateActionTemplateActionsResponse. ActionsToUpdate lists the target actions grouped by
 * process. The command may also carry default property values and overrides.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class UpdateActionTemplateActionsCommand : ICommand<UpdateActionTemplateActionsCommand, UpdateActionTemplateActionsResponse>
    {
        /// <summary>
        /// Both dictionaries default to empty, so a command without defaults or overrides still
        /// holds non-null maps.
        /// </summary>
        [Optional]
        public IDictionary<string, PropertyValueResource> DefaultPropertyValues { get; set; } = new Dictionary<string, PropertyValueResource>();
        
        [Optional]
        public IDictionary<string, PropertyValueResource> Overrides { get; set; } = new Dictionary<string, PropertyValueResource>();

        /// <summary>
        /// Marked obsolete in favour of ActionsToUpdate. It maps process ids to action ids without
        /// the process type, git ref or project that ActionsUpdateProcessResource carries.
        /// </summary>
        [Optional]
        [Obsolete("UseActionsToUpdate instead")]
        public IDictionary<string, string[]> ActionIdsByProcessId { get; set; } = new Dictionary<string, string[]>();

        /// <summary>
        /// Required, yet defaulted to an empty array. Required only rejects null for arrays, so an
        /// empty array passes; the constructor replaces it with the caller's array.
        /// </summary>
        [Required]
        public ActionsUpdateProcessResource[] ActionsToUpdate { get; set; } = Array.Empty<ActionsUpdateProcessResource>();
        
        protected UpdateActionTemplateActionsCommand()
        {
        }

        /// <summary>
        /// The parameter order is id, space, version, unlike the other contracts here, which take
        /// the space first.
        /// </summary>
        public UpdateActionTemplateActionsCommand(ActionTemplateId id, SpaceId spaceId, int version, ActionsUpdateProcessResource[] actionsToUpdate)
        {
            Id = id;
            SpaceId = spaceId;
            Version = version;
            ActionsToUpdate = actionsToUpdate;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        
        [Required]
        public ActionTemplateId Id { get; set; }
        
        [Required]
        public int Version { get; set; }
    }
}
