/*
 * Requests the triggers of one project in a space and is answered with
 * GetProjectTriggersForProjectResponse. Besides the required space and project, it accepts
 * optional filters: runbook ids, runbook tags, action type, action category and a partial name. It
 * also takes optional Skip and Take values for paging, through IOptionalPaginationRequest.
 */
using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources.Triggers;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.ProjectTriggers.MessageContracts
{
    [MessageContract]
    public class GetProjectTriggersForProjectRequest : IRequest<GetProjectTriggersForProjectRequest, GetProjectTriggersForProjectResponse>,
        IOptionalPaginationRequest, ISpaceScoped
    {
        /// <summary>
        /// Runbooks and RunbookTags start as empty arrays rather than null, even when the protected
        /// constructor is used.
        /// </summary>
        [Optional]
        public RunbookId[] Runbooks { get; set; } = Array.Empty<RunbookId>();

        [Optional]
        public TagCanonicalIdOrName[] RunbookTags { get; set; } = Array.Empty<TagCanonicalIdOrName>();

        protected GetProjectTriggersForProjectRequest()
        {
        }

        public GetProjectTriggersForProjectRequest(SpaceId spaceId, ProjectId projectId)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
        }

        [Required]
        public SpaceId SpaceId { get; set; }

        [Required]
        public ProjectId ProjectId { get; set; }

        /// <summary>
        /// A null TriggerActionType or TriggerActionCategory means that filter was not supplied.
        /// </summary>
        [Optional]
        public TriggerActionType? TriggerActionType { get; set; }

        [Optional]
        public TriggerActionCategory? TriggerActionCategory { get; set; }

        [Description("A partial or complete name to search on. This will perform a \"contains\" style match against the supplied name or name-fragment")]
        [Optional]
        public string? PartialName { get; set; }

        /// <summary>
        /// Skip and Take are nullable; the pagination validator attributes on them govern their
        /// allowed values.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
