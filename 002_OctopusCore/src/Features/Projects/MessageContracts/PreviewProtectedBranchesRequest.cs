/*
 * Describes a request to preview the protected branches of a project's Git repository. It takes a
 * default branch, a flag saying whether that branch is protected, and a list of branch name
 * patterns. The optional Skip and Take values let the returned branch list be paged.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Model.Projects;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class PreviewProtectedBranchesRequest : IRequest<PreviewProtectedBranchesRequest, PreviewProtectedBranchesResponse>,
                                                   IOptionalPaginationRequest
    {
        [Required]
        public SpaceId SpaceId { get; set; } = null!;

        [Required]
        public ProjectId ProjectId { get; set; } = null!;

        [Required]
        public GitBranch DefaultBranch { get; set; } = null!;

        /// <summary>
        /// Required on a non-nullable bool never fails, because a bool cannot be null, so false is
        /// always accepted.
        /// </summary>
        [Required]
        public bool ProtectedDefaultBranch { get; set; }

        /// <summary>
        /// Starts as an empty list, and Required only rejects null, so a request with no patterns
        /// still passes validation.
        /// </summary>
        [Required]
        public List<BranchNamePattern> ProtectedBranchNamePatterns { get; set; } = new();

        /// <summary>
        /// Constructor for deserialization. SpaceId, ProjectId and DefaultBranch stay null until
        /// set.
        /// </summary>
        protected PreviewProtectedBranchesRequest() { }

        public PreviewProtectedBranchesRequest(SpaceId spaceId,
                                               ProjectId projectId,
                                               GitBranch defaultBranch,
                                               bool protectedDefaultBranch,
                                               List<BranchNamePattern> protectedBranchNamePatterns)
        {
            SpaceId = spaceId;
            ProjectId = projectId;
            DefaultBranch = defaultBranch;
            ProtectedDefaultBranch = protectedDefaultBranch;
            // The caller's list is stored by reference, not copied, so later changes to it show
            // through.
            ProtectedBranchNamePatterns = protectedBranchNamePatterns;
        }

        /// <summary>
        /// Both paging values are nullable and optional. Their allowed ranges come from the
        /// pagination validator attributes, not from this class.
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
