/*
 * Request contract for listing git tags of a named git dependency on a named action, read at a
 * specific git ref. It matches the database variant except for the required `GitRef`. It is bound
 * to its response through `IRequest`. The release, runbook, snapshot and channel ids are optional,
 * and paging uses nullable `Skip` and `Take` under `IOptionalPaginationRequest`.
 */
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.Bff.MessageContracts
{
    [MessageContract]
    public class GetTagsForGitDependencyBffInGitRequest : IRequest<GetTagsForGitDependencyBffInGitRequest, GetTagsForGitDependencyBffInGitResponse>,
                                                           IGetGitResourcesForGitDependencyRequest,
                                                           IOptionalPaginationRequest
        {
        /// <summary>
        /// Leaves the required properties, `GitRef` included, at their null placeholders until they
        /// are assigned.
        /// </summary>
        protected GetTagsForGitDependencyBffInGitRequest()
        {
        }

        /// <summary>
        /// Requires a git ref in addition to the space, project, action and dependency names; the
        /// optional fields stay null.
        /// </summary>
        public GetTagsForGitDependencyBffInGitRequest(SpaceId spaceId, ProjectId projectId, GitUnknownRef gitRef, string actionName, string gitDependencyName)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            GitRef = gitRef;
            ActionName = actionName;
            GitDependencyName = gitDependencyName;
        }

        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        /// <summary>
        /// The only field this request has that the database variant lacks.
        /// </summary>
        [Required]
        public GitUnknownRef GitRef { get; set; } = null!;
        
        [Required]
        public string ActionName { get; set; } = null!;

        [Required]
        public string GitDependencyName { get; set; } = null!;

        [Optional] 
        public ReleaseId? ReleaseId { get; set; }

        [Optional] 
        public RunbookId? RunbookId { get; set; }

        [Optional] 
        public RunbookSnapshotId? RunbookSnapshotId { get; set; }

        [Optional] 
        public ChannelId? ChannelId { get; set; }

        [Description("A partial or complete name to search on. This will perform a \"contains\" style match against the supplied name or name-fragment")]
        [Optional]
        public string? SearchByName { get; set; }
        
        /// <summary>
        /// Nullable paging values: when they are null, no skip or take was given, which differs
        /// from an explicit 0.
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
