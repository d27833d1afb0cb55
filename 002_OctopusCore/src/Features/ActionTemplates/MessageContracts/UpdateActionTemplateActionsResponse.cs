/*
 * Response contract for updating actions to a template version: an overall Outcome, an array of
 * result resources, and optional validation failure messages. It also defines
 * ActionsUpdateProcessResource, the per-process target that UpdateActionTemplateActionsCommand
 * lists in ActionsToUpdate.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.ActionTemplates.MessageContracts
{
    [MessageContract]
    public class UpdateActionTemplateActionsResponse
    {
        [Required]
        public ActionTemplateActionsUpdateOutcome Outcome { get; set; }
        
        [Required]
        public ActionUpdateResultResource[] Results { get; set; } = Array.Empty<ActionUpdateResultResource>();

        /// <summary>
        /// The public constructor does not set this, so it stays an empty array unless assigned.
        /// </summary>
        [Optional]
        public string[] ValidationFailures { get; set; } = Array.Empty<string>();

        protected UpdateActionTemplateActionsResponse()
        {
        }

        /// <summary>
        /// Takes only outcome and results; validation failures are assigned separately.
        /// </summary>
        public UpdateActionTemplateActionsResponse(ActionTemplateActionsUpdateOutcome outcome, ActionUpdateResultResource[] results)
        {
            Outcome = outcome;
            Results = results;
        }
    }

    /// <summary>
    /// Names one process by type and id and lists the action ids to update within it. It has no
    /// parameterless constructor, unlike the message contracts.
    /// </summary>
    public class ActionsUpdateProcessResource
    {
        public ActionsUpdateProcessResource(ProcessType processType, string processId, string[] actionIds, string? gitRef = null, string? projectId = null)
        {
            ProcessType = processType;
            ProcessId = processId;
            ActionIds = actionIds;
            GitRef = gitRef;
            ProjectId = projectId;
        }
        [Required]
        public ProcessType ProcessType { get; set; }
        
        [Required]
        public string ProcessId { get; set; }
        
        [Required]
        public string[] ActionIds { get; set; }
        
        /// <summary>
        /// GitRef and ProjectId are null when omitted from the constructor.
        /// </summary>
        [Optional]
        public string? GitRef { get; set; }
        
        [Optional]
        public string? ProjectId { get; set; }
    }
}
