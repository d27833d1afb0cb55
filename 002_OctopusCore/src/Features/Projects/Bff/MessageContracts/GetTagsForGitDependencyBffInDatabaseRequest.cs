/*
 * Request contract for listing git tags of a named git dependency on a named action in a project;
 * unlike the git-ref variant, it carries no git ref. It is bound to its response type through
 * `IRequest`. The optional release, runbook, runbook snapshot and channel ids add context, and
 * `SearchByName` narrows results by name. Paging is optional through `IOptionalPaginationRequest`,
 * with nullable `Skip` and `Take`.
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

namespace Octopus.Core.Features.Projects.Bff.MessageContracts
{
    [MessageContract]
    public class GetTagsForGitDependencyBffInDatabaseRequest : IRequest<GetTagsForGitDependencyBffInDatabaseRequest, GetTagsForGitDependencyBffInDatabaseResponse>,
                                                              IGetGitResourcesForGitDependencyRequest,
                                                              IOptionalPaginationRequest
    {
        /// <summary>
        /// Leaves every required property at its null placeholder until it is assigned.
        /// </summary>
        protected GetTagsForGitDependencyBffInDatabaseRequest()
        {
        }

        /// <summary>
        /// Sets the four required values; the optional ids, the search text and the paging values
        /// stay null.
        /// </summary>
        public GetTagsForGitDependencyBffInDatabaseRequest(SpaceId spaceId, ProjectId projectId, string actionName, string gitDependencyName)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            ActionName = actionName;
            GitDependencyName = gitDependencyName;
        }

        /// <summary>
        /// The `null!` initializer satisfies the nullable checker, but the value is still null
        /// until it is assigned.
        /// </summary>
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        [Required]
        public string ActionName { get; set; } = null!;

        [Required]
        public string GitDependencyName { get; set; } = null!;

        /// <summary>
        /// The release, runbook, snapshot and channel ids are all nullable and optional, so any
        /// combination of them may be absent.
        /// </summary>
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
        /// Nullable, so an omitted value can be told apart from an explicit 0.
        /// </summary>
        [PaginationSkipValidator]
        [PaginationSkipDescription]
        [Optional]
        public int? Skip { get; set; }

        /// <summary>
        /// Nullable like `Skip`, so leaving it out differs from asking for zero items.
        /// </summary>
        [PaginationTakeValidator]
        [PaginationTakeDescription]
        [Optional]
        public int? Take { get; set; }
    }
}
