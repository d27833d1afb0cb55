/*
 * Wraps the branch collection returned for a protected-branch preview.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Projects.MessageContracts
{
    [MessageContract]
    public class PreviewProtectedBranchesResponse
    {
        /// <summary>
        /// This is the only constructor, so the branch collection is always supplied when the
        /// response is created.
        /// </summary>
        public PreviewProtectedBranchesResponse(ResourceCollection<GitBranchResource> branches)
        {
            Branches = branches;
        }
        [Required]
        public ResourceCollection<GitBranchResource> Branches { get; set; }
    }
}
