/*
 * Carries a bulk request to update the actions that use an action template within one space. It
 * names the template, its version and the processes and actions to change, and it expects a
 * BulkUpdateActionTemplateActionsResponse. Default property values and overrides are optional
 * dictionaries.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class BulkUpdateActionTemplateActionsCommand : ICommand<BulkUpdateActionTemplateActionsCommand, BulkUpdateActionTemplateActionsResponse>, ISpaceScoped
    {
        /// <summary>
        /// This constructor is protected, so outside code must use the public constructor. It
        /// leaves every required property unset.
        /// </summary>
        protected BulkUpdateActionTemplateActionsCommand()
        {
        }

        public BulkUpdateActionTemplateActionsCommand(ActionTemplateId? id, SpaceId spaceId, int version, ActionsUpdateProcessResource[] actionsToUpdate)
        {
            Id = id;
            SpaceId = spaceId;
            Version = version;
            ActionsToUpdate = actionsToUpdate;
        }
        
        [Required]
        public SpaceId SpaceId { get; set; }
        [Required]
        public ActionTemplateId? Id { get; set; }
        [Required]
        public int Version { get; set; }
        /// <summary>
        /// Starts as an empty dictionary, so this property is empty rather than null unless a
        /// caller assigns null. The same holds for Overrides below.
        /// </summary>
        [Optional]
        public IDictionary<string, PropertyValueResource> DefaultPropertyValues { get; set; } = new Dictionary<String, PropertyValueResource>();
        [Optional]
        public IDictionary<string, PropertyValueResource> Overrides { get; set; } = new Dictionary<String, PropertyValueResource>();
        /// <summary>
        /// Each entry names one process and the action ids within it that the update should touch.
        /// </summary>
        [Required]
        public ActionsUpdateProcessResource[] ActionsToUpdate { get; set; }
    }
}
